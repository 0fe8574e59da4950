/*
 * Exposes the application's binding points to network clients: a client can list every available
 * point, set a target value or send MIDI to a MIDI target, read a source value once, or subscribe
 * to changes. Binding classes are gathered from application-wide objects and background rack
 * objects. Each request carries a dotted name that ParseBindingPointName splits into class and
 * point, and the supplied indices must match the class's index count before the class is
 * instantiated. Subscriptions are BindingListener objects kept in _listeners under an increasing
 * id, and each forwards engine callbacks to the client as "invoked" events until unwatch or
 * OnClose calls Stop on it.
 */
using Obvolio.Core;
using Obvolio.Racks;
using Ease;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Topten.JsonKit;

namespace Obvolio.Network
{
    class BindingsEndPointHandler : EndPointHandler
    {
        /// <summary>
        /// Active subscriptions created by watch; unwatch stops and removes one, OnClose stops and
        /// clears them all.
        /// </summary>
        List<BindingListener> _listeners = new List<BindingListener>();
        /// <summary>
        /// Next listener id; starts at 1 and is incremented by both query and watch, so the ids
        /// watch returns are unique for this handler but not necessarily consecutive.
        /// </summary>
        int _nextListenerId = 1;

        public BindingsEndPointHandler()
        {
        }

        public override void OnOpen()
        {
            base.OnOpen();
        }

        public override void OnClose()
        {
            // Each listener is stopped first so its hook entry and registrations are removed from
            // the engine before the list is emptied.
            foreach (var l in _listeners)
            {
                l.Stop();
            }
            _listeners.Clear();
            base.OnClose();
        }


        /// <summary>
        /// Lazily yields binding classes anew on every enumeration, so callers see the current
        /// state. Application-wide classes come first, then the bindables of every object in the
        /// background rack, or none from the rack when there is no background rack. Virtual so a
        /// derived handler can supply a different set.
        /// </summary>
        public virtual IEnumerable<IBindingClass> GetBindableObjects()
        {
            // Get application shared objects
            foreach (var bindingClass in ObvolioApp.Instance.GetBindingObjects())
                yield return bindingClass;

            // Get background rack objects
            var bg = ObvolioApp.Instance.BackgroundRack;
            if (bg != null)
            {
                foreach (var o in bg.Objects)
                {
                    foreach (var bindingClass in o.GetBindableObjects(false))
                        yield return bindingClass;
                }
            }
        }


        /// <summary>
        /// Returns the first class with exactly this name that can serve the requested role. A
        /// class that is both source and target always matches; otherwise IsSource must equal
        /// isSource. invoke asks with false (a target), query and watch with true. Returns null
        /// when nothing matches.
        /// </summary>
        public IBindingClass FindBindingClass(string name, bool isSource)
        {
            return GetBindableObjects()
                .FirstOrDefault(x => x.Name == name && ((x.IsSource && x.IsTarget) || x.IsSource == isSource));
        }

        /// <summary>
        /// Yields one display name per index of the class, in index order, for the listing.
        /// </summary>
        IEnumerable<string> GetBindingClassIndiciesNames(IBindingClass bindingClass)
        {
            for (int i = 0; i < bindingClass.GetIndexCount(); i++)
            {
                yield return bindingClass.GetIndexDisplayName(i);
            }
        }

        /// <summary>
        /// Builds the listing served by /availableBindingPoints. Each class is instantiated with an
        /// array of nulls as long as its index count, only to inspect what kind of bindable it is
        /// and which points it offers.
        /// </summary>
        IEnumerable<Object> RenderBindingPointInfo()
        {
            foreach (var bindingClass in GetBindableObjects())
            {
                var instance = bindingClass.CreateInstance(new object[bindingClass.GetIndexCount()]);

                // A MIDI target is reported as a single point of kind "midi". Its internal class
                // name is rewritten for clients, e.g. "OutputPortProvider.OutputPort.midiTarget.X"
                // becomes "midiOutputPort.X", the form ParseBindingPointName maps back.
                if (instance is IBindableMidiTarget)
                {
                    yield return new 
                    {
                        bindingPointName = Regex.Replace(bindingClass.Name, @"^OutputPortProvider.OutputPort.midiTarget.(.*)$", "midiOutputPort.$1", RegexOptions.Singleline),
                        displayName = bindingClass.DisplayName,
                        isSource = false,
                        isTrigger = false,
                        indicies = GetBindingClassIndiciesNames(bindingClass).ToArray(),
                        kind = "midi",
                        parameterKind = "none"
                    };
                }
                else if (instance is IBindableMidiSource)
                {
                    // MIDI sources get the input-port rewrite, e.g.
                    // "InputPortProvider.InputPort.midiSource.X" becomes "midiInputPort.X"; the
                    // output-port pattern is then applied to that result as well.
                    string bindingPointName = Regex.Replace(bindingClass.Name, @"^InputPortProvider.InputPort.midiSource.(.*)$", "midiInputPort.$1", RegexOptions.Singleline);
                    bindingPointName = Regex.Replace(bindingPointName, @"^OutputPortProvider.OutputPort.midiTarget.(.*)$", "midiOutputPort.$1", RegexOptions.Singleline);

                    yield return new
                    {
                        bindingPointName,
                        displayName = bindingClass.DisplayName,
                        isSource = true,
                        isTrigger = false,
                        indicies = GetBindingClassIndiciesNames(bindingClass).ToArray(),
                        kind = "midi",
                        parameterKind = "none"
                    };
                }
                else
                {

                    // Two passes: i == 0 lists target points (isSource false) and i == 1 lists
                    // source points, so a class offering both roles appears once per role. Each
                    // client name is the class name and the point's UniqueName joined with a dot.
                    for (int i = 0; i < 2; i++)
                    {
                        foreach (var bp in instance.GetBindingPoints(i == 1, i != 1))
                        {
                            yield return new
                            {
                                bindingPointName = bindingClass.Name + "." + bp.UniqueName,
                                displayName = bindingClass.DisplayName + " - " + bp.DisplayName,
                                isSource = i == 1,
                                isTrigger = bp.IsTrigger,
                                indicies = GetBindingClassIndiciesNames(bindingClass).ToArray(),
                                kind = fixCase(bp.Kind.ToString()),
                                parameterKind = fixCase(bp.ParameterKind.ToString())
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lower-cases the first character of an enum name for JSON, e.g. "ListItem" becomes
        /// "listItem". Requires a non-empty string, since Substring(0, 1) throws on an empty one.
        /// </summary>
        string fixCase(string str)
        {
            return str.Substring(0, 1).ToLowerInvariant() + str.Substring(1);
        }

        [HttpGet]
        [HttpRoute("/")]
        object get()
        {
            return null;
        }

        [HttpGet]
        [HttpRoute("/availableBindingPoints")]
        object list()
        {
            // ToArray runs the lazy enumeration now, so the response reflects the bindable objects
            // present at request time.
            return RenderBindingPointInfo().ToArray();
        }




        /// <summary>
        /// Throwing wrapper used for indices. A successful conversion can still return null, which
        /// callers count as zero indices.
        /// </summary>
        object[] ConvertToObjectArray(object value)
        {
            object[] result;
            if (!TryConvertToObjectArray(value, out result))
                throw new InvalidOperationException("Failed to convert value to integer array");
            return result;
        }

        /// <summary>
        /// Accepts indices as null, a JSON string, a parsed JSON list, or an int or string array.
        /// Null and blank strings succeed with a null result. A string without a leading bracket is
        /// wrapped, so "3" parses as [3] and "1,2" as [1,2]. Any other type, or a parse failure,
        /// returns false.
        /// </summary>
        bool TryConvertToObjectArray(object value, out object[] result)
        {
            if (value == null)
            {
                result = null;
                return true;
            }

            if (value is string)
            {
                var text = (value as string).Trim();

                try
                {
                    if (string.IsNullOrWhiteSpace(value as string))
                    {
                        result = null;
                        return true;
                    }

                    if (!text.StartsWith("["))
                        text = "[" + text + "]";

                    result = Json.Parse<object[]>(text);
                    for (int i = 0; i < result.Length; i++)
                    {
                        // The JSON parser yields whole numbers as long or ulong; they are narrowed
                        // to Int32. A number outside the int range throws inside the try, so the
                        // whole conversion returns false.
                        if (result[i] is long || result[i] is ulong)
                        {
                            result[i] = Convert.ChangeType(result[i], typeof(Int32));
                        }
                    }
                    return true;
                }
                catch
                {
                    result = null;
                    return false;
                }
            }

            if (value is List<object>)
            {
                try
                {
                    // Convert the list
                    List<object> list = value as List<object>;
                    // ToArray makes a new array, so the narrowing below leaves the caller's list
                    // unchanged.
                    result = list.ToArray();
                    
                    // Convert long and ulong values produced by the Json parser to int
                    for (int i = 0; i < result.Length; i++)
                    {
                        if (result[i] is long || result[i] is ulong)
                        {
                            result[i] = Convert.ChangeType(result[i], typeof(Int32));
                        }
                    }

                    return true;
                }
                catch
                {
                    result = null;
                    return false;
                }
            }

            if (value is int[])
            {
                // Each element is boxed so the result has the same object[] shape as the parsed
                // cases.
                result = (value as int[]).Select(x => (object)x).ToArray();
                return true;
            }

            if (value is string[])
            {
                result = (value as string[]).Select(x => (object)x).ToArray();
                return true;
            }

            result = null;
            return false;
        }

        byte[] ConvertToByteArray(object value)
        {
            byte[] result;
            if (!TryConvertToByteArray(value, out result))
                throw new InvalidOperationException("Failed to convert value to byte array");
            return result;
        }

        /// <summary>
        /// Same input rules as TryConvertToObjectArray, but for MIDI data bytes. Null or blank
        /// succeeds with a null result, and a bare list such as "1, 2, 3" is wrapped in brackets
        /// before parsing. Static and public, so it can be called without a handler instance.
        /// </summary>
        public static bool TryConvertToByteArray(object value, out byte[] result)
        {
            if (value == null)
            {
                result = null;
                return true;
            }

            if (value is string)
            {
                var text = (value as string).Trim();

                try
                {
                    if (string.IsNullOrWhiteSpace(value as string))
                    {
                        result = null;
                        return true;
                    }

                    if (!text.StartsWith("["))
                        text = "[" + text + "]";

                    result = Json.Parse<byte[]>(text);
                    return true;
                }
                catch
                {
                    result = null;
                    return false;
                }
            }

            if (value is List<object>)
            {
                try
                {
                    // Convert.ToByte throws for elements outside 0..255 or not convertible; the
                    // catch turns that into false.
                    result = (value as List<object>).Select(x => Convert.ToByte(x)).ToArray();
                    return true;
                }
                catch
                {
                    result = null;
                    return false;
                }
            }

            if (value is byte[])
            {
                // A byte array is returned as the same instance, not copied.
                result = (byte[])value;
                return true;
            }

            result = null;
            return false;
        }


        /// <summary>
        /// Reverses the names produced by RenderBindingPointInfo. MIDI names map to the internal
        /// port class with a null point name; "midiOutputPort." is 15 characters and
        /// "midiInputPort." is 14, so the Substring calls keep only the port part. Any other name
        /// is split at its second dot, so "A.B.c.d" gives class "A.B" and point "c.d". A name with
        /// fewer than two dots throws.
        /// </summary>
        void ParseBindingPointName(string name, out string bindingPointClass, out string bindingPointName)
        {
            if (name.StartsWith("midiOutputPort."))
            {
                bindingPointClass = "OutputPortProvider.OutputPort.midiTarget." + name.Substring(15);
                bindingPointName = null;
                return;
            }

            if (name.StartsWith("midiInputPort."))
            {
                bindingPointClass = "InputPortProvider.InputPort.midiSource." + name.Substring(14);
                bindingPointName = null;
                return;
            }

            int i = name.IndexOf('.');
            if (i >= 0)
            {
                // Skip namespace
                i = name.IndexOf('.', i + 1);
            }

            if (i < 0)
                throw new InvalidOperationException("Unknown binding name: '" + name + "'");
            else
            {
                bindingPointClass = name.Substring(0, i);
                bindingPointName = name.Substring(i + 1);
            }
        }

        /// <summary>
        /// Sets a target binding point or sends MIDI to a MIDI target. The steps run in order:
        /// parse the name, find a target-capable class, check the index count, create the instance,
        /// then either inject MIDI or validate the parameter and convert the value for the point's
        /// kind. Every failure is thrown as an exception; nothing is returned.
        /// </summary>
        [HttpPost]
        [HttpRoute("/invoke")]
        void invoke(string name, object indicies = null, object value = null, object parameter = null)
        {
            string bindingPointClass;
            string bindingPointName;
            ParseBindingPointName(name, out bindingPointClass, out bindingPointName);


            // Find the binding point class
            var bc = FindBindingClass(bindingPointClass, false);
            if (bc == null)
                throw new InvalidOperationException("Unknown binding name: '" + name + "'");

            // Convert indicies
            // (We'll allow zero indicies to be defaulted to null)
            var indiciesArray = ConvertToObjectArray(indicies);
            // A class that needs no indices is satisfied by null, a blank string or an empty list,
            // since each gives a supplied count of 0.
            var requiredIndicies = bc.GetIndexCount();
            var suppliedIndicies = indiciesArray == null ? 0 : indiciesArray.Length;
            if (requiredIndicies != suppliedIndicies)
                throw new InvalidOperationException(string.Format("Index count mismatch (expected {0}, received {1}", requiredIndicies, suppliedIndicies));


            // Create an instance of binding interface
            var bindable = bc.CreateInstance(indiciesArray);

            // Special case for a MIDI target, the only non-value binding point
            var btmt = bindable as IBindableMidiTarget;
            // A MIDI target takes either raw data, sent as a single sysex event, or a controller
            // event packet.
            if (btmt != null)
            {
                // Is value bytes?
                byte[] bytes;
                // Null and blank values also succeed here with a null array, which counts as
                // empty data below.
                if (TryConvertToByteArray(value, out bytes))
                {
                    // Ignore empty data
                    if (bytes == null || bytes.Length == 0)
                        return;

                    // Send
                    var me = Core.MidiEvent.MakeSysex(bytes, 0);
                    ObvolioApp.Instance.Environment.MidiInjector.Inject(btmt.GetMidiTarget(), false, me);
                }
                else
                {
                    try
                    {
                        // Convert to controller event packet
                        MidiControllerEventPacket packet;
                        // A string is parsed as JSON text; anything else, such as an
                        // already-parsed object, is reparsed through the JSON library into the
                        // packet type.
                        if (value is string)
                        {
                            packet = Json.Parse<MidiControllerEventPacket>(value as string);
                        }
                        else
                        {
                            packet = Json.Reparse<MidiControllerEventPacket>(value);
                        }

                        // Inject into engine
                        ObvolioApp.Instance.Environment.MidiInjector.Inject(btmt.GetMidiTarget(), false,
                            packet.channel, packet.kind, packet.controller, packet.value, 0);
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged together with the supplied value, then rethrown as
                        // InvalidOperationException carrying the original message.
                        Log.Exception(string.Format("Unable to convert supplied value to MIDI '{0}'", value), ex);
                        throw new InvalidOperationException("Unable to convert supplied value to MIDI (" + ex.Message + ")");
                    }
                }
                // MIDI targets stop here and never reach the point lookup below, which would get a
                // null point name for them.
                return;
            }


            // Find the target binding point and its type
            var bp = bindable.FindBindingPoint(true, bindingPointName);
            // A missing target point comes back with Kind None, so that is checked here rather
            // than null.
            if (bp.Kind == BindingPointKind.None)
                throw new InvalidOperationException("The binding point class '" + bindingPointClass + "' doesn't have a target binding point '" + bindingPointName + "'");


            // Check parameters
            if (parameter is string && string.IsNullOrWhiteSpace(parameter as string))
                parameter = null;
            // Blank strings count as absent, so an empty field behaves like an omitted one; for a
            // Toggle this means the value flips.
            if (value is string && string.IsNullOrWhiteSpace(value as string))
                value = null;

            // Sanity check parameters
            var rawParam = 0;
            // rawParam stays 0 unless the point takes a Controller or Parameter argument; it is
            // passed to every SetBindableValue call below.
            switch (bp.ParameterKind)
            {
                case BindingPointParameterKind.None:
                    if (parameter != null)
                        throw new InvalidOperationException("Invalid parameter value - expected " + fixCase(bp.ParameterKind.ToString()));
                    break;

                case BindingPointParameterKind.Keystroke:
                    throw new NotImplementedException("Keystroke targets not implemented");

                case BindingPointParameterKind.TransportTarget:
                case BindingPointParameterKind.Tempo:
                    throw new NotImplementedException("Transport targets not implemented");

                case BindingPointParameterKind.Enum:
                    // Only checks that a non-empty parameter was supplied; the string itself is
                    // not put into rawParam.
                    if (String.IsNullOrEmpty(parameter == null ? null : parameter.ToString()))
                        throw new InvalidOperationException("A string parameter value is required");
                    break;

                case BindingPointParameterKind.Controller:
                case BindingPointParameterKind.Parameter:
                    try
                    {
                        // Convert.ToInt32 turns null into 0 and accepts numeric strings such as
                        // "7"; any conversion failure becomes an InvalidOperationException.
                        rawParam = Convert.ToInt32(parameter);
                    }
                    catch
                    {
                        throw new InvalidOperationException("An integer parameter value is required");
                    }
                    break;
            }

            // Attempt to set value
            var bpi = bindable as IBindableValue;
            // Each kind converts value in its own way. The timestamp passed along is
            // CoreEngine.SystemTimeMS at the moment of the call.
            switch (bp.Kind)
            {
                case BindingPointKind.Command:
                    {
                        // A command ignores value and is always fired with 1.0.
                        bpi.SetBindableValue(bp.Id, 1.0f, CoreEngine.SystemTimeMS(), rawParam);
                        break;
                    }

                case BindingPointKind.Toggle:
                    {
                        bool boolValue;
                        // With no value the toggle flips: a current value below 0.5, such as 0.0,
                        // sets true, and 0.7 sets false. Otherwise Convert.ToBoolean decides, so
                        // "true" or any non-zero number gives true.
                        if (value == null)
                        {
                            boolValue = bpi.GetBindableValue(bp.Id) < 0.5f
                                ? true 
                                : false;
                        }
                        else
                        {
                            try
                            {
                                boolValue = Convert.ToBoolean(value);
                            }
                            catch
                            {
                                throw new InvalidOperationException("Couldn't convert value to boolean");
                            }
                        }

                        bpi.SetBindableValue(bp.Id, boolValue ? 1.0f : 0.0f, CoreEngine.SystemTimeMS(), rawParam);
                        break;
                    }

                case BindingPointKind.Percent:
                case BindingPointKind.Real:
                    {
                        float floatValue;
                        try
                        {
                            // Convert.ToSingle turns null into 0, so an omitted value sets the
                            // point to 0.0.
                            floatValue = Convert.ToSingle(value);
                        }
                        catch
                        {
                            throw new InvalidOperationException("Couldn't convert value to float");
                        }

                        bpi.SetBindableValue(bp.Id, floatValue, CoreEngine.SystemTimeMS(), rawParam);
                        break;
                    }

                case BindingPointKind.Integer:
                case BindingPointKind.Program:
                case BindingPointKind.ListItem:
                case BindingPointKind.ListShow:
                case BindingPointKind.ListShowIndex:
                case BindingPointKind.HasScript:
                    {
                        int intValue;
                        try
                        {
                            // Integer-like kinds are sent as whole numbers: null converts to 0 and
                            // "12" to 12.
                            intValue = Convert.ToInt32(value);
                        }
                        catch
                        {
                            throw new InvalidOperationException("Couldn't convert value to float");
                        }

                        bpi.SetBindableValue(bp.Id, intValue, CoreEngine.SystemTimeMS(), rawParam);
                        break;
                    }

                case BindingPointKind.String:
                case BindingPointKind.Image:
                    {
                        throw new InvalidOperationException("Unsupported binding point kind: $" + bp.Kind.ToString());
                    }
            }

        }

        /// <summary>
        /// Returns a one-off snapshot of a source point's value without subscribing. It repeats
        /// invoke's lookup and index check using a source-capable class. It then refuses MIDI
        /// sources, points that need a parameter, missing points (Kind None) and commands.
        /// </summary>
        [HttpPost]
        [HttpRoute("/query")]
        object query(string name, object indicies = null)
        {
            string bindingPointClass;
            string bindingPointName;
            ParseBindingPointName(name, out bindingPointClass, out bindingPointName);

            // Find the binding point class
            var bc = FindBindingClass(bindingPointClass, true);
            if (bc == null)
                throw new InvalidOperationException("Unknown binding name: '" + name + "'");

            // Convert indicies
            // (We'll allow zero indicies to be defaulted to null)
            var indiciesArray = ConvertToObjectArray(indicies);
            var requiredIndicies = bc.GetIndexCount();
            var suppliedIndicies = indiciesArray == null ? 0 : indiciesArray.Length;
            if (requiredIndicies != suppliedIndicies)
                throw new InvalidOperationException(string.Format("Index count mismatch (expected {0}, received {1}", requiredIndicies, suppliedIndicies));

            // Create an instance of binding interface
            var bindable = bc.CreateInstance(indiciesArray);

            var listener = new BindingListener(this, _nextListenerId++);
            listener._eventSource = bindable;

            // Sources can't be MidiSources           
            if (bindable is IBindableMidiSource)
                throw new InvalidOperationException("Can't query MIDI binding sources");

            // Find the source binding point and its type
            var bp = bindable.FindBindingPoint(false, bindingPointName);

            if (bp.ParameterKind != BindingPointParameterKind.None)
                throw new InvalidOperationException("Can't query binding point sources that require with parameters");

            switch (bp.Kind)
            {
                case BindingPointKind.None:
                    throw new InvalidOperationException("The binding point class '" + bindingPointClass + "' doesn't have a source binding point '" + bindingPointName + "'");

                case BindingPointKind.Command:
                    throw new InvalidOperationException("Can't query binding point sources of kind 'command'");
            }

            // Get a snap-shot of the value
            return new
            {
                value = ValueFromBindingSource(bindable, bp)
            };
        }

        /// <summary>
        /// Reads a source value and shapes it for JSON according to the point's kind. Toggles
        /// become a bool, true only above 0.5, so exactly 0.5 reads as false. Percent and real
        /// values stay floats, and integer-like kinds are truncated by the cast, so 2.9 becomes 2.
        /// String and image values are read through IBindableObjectValue. Any other kind gives
        /// null. Used by query, watch and the listener callbacks.
        /// </summary>
        static object ValueFromBindingSource(IBindable bpi, BindingPoint bp)
        {
            switch (bp.Kind)
            {
                case BindingPointKind.Toggle:
                    return ((IBindableValue)bpi).GetBindableValue(bp.Id) > 0.5f;

                case BindingPointKind.Percent:
                case BindingPointKind.Real:
                    return ((IBindableValue)bpi).GetBindableValue(bp.Id);

                case BindingPointKind.Integer:
                case BindingPointKind.Program:
                case BindingPointKind.ListItem:
                case BindingPointKind.ListShow:
                case BindingPointKind.ListShowIndex:
                case BindingPointKind.HasScript:
                    return (int)((IBindableValue)bpi).GetBindableValue(bp.Id);

                case BindingPointKind.String:
                case BindingPointKind.Image:
                    return ((IBindableObjectValue)bpi).GetBindableObjectValue(bp.Id);
            }
            return null;
        }

        /// <summary>
        /// Subscribes the socket client to a source point or MIDI source. It returns the listener
        /// id and, for value points, the current value. Lookup and index checks match query. The
        /// listener joins _listeners only after registration has succeeded, so an exception on the
        /// way leaves nothing stored there.
        /// </summary>
        [HttpPost]
        [HttpRoute("/watch")]
        object watch(string name, object indicies = null, object condition = null)
        {
            // Watches deliver their results later as "invoked" events, so only socket connections
            // may create them; unwatch makes the same check.
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            string bindingPointClass;
            string bindingPointName;
            ParseBindingPointName(name, out bindingPointClass, out bindingPointName);

            // Find the binding point class
            var bc = FindBindingClass(bindingPointClass, true);
            if (bc == null)
                throw new InvalidOperationException("Unknown binding name: '" + name + "'");

            // Convert indicies
            // (We'll allow zero indicies to be defaulted to null)
            var indiciesArray = ConvertToObjectArray(indicies);
            var requiredIndicies = bc.GetIndexCount();
            var suppliedIndicies = indiciesArray == null ? 0 : indiciesArray.Length;
            if (requiredIndicies != suppliedIndicies)
                throw new InvalidOperationException(string.Format("Index count mismatch (expected {0}, received {1}", requiredIndicies, suppliedIndicies));

            // Create an instance of binding interface
            var bindable = bc.CreateInstance(indiciesArray);

            // Create an event listener for value changes or events
            var listener = new BindingListener(this, _nextListenerId++);
            listener._eventSource = bindable;

            object rtnval = null;

            // MIDI
            var bms = bindable as IBindableMidiSource;
            if (bms!=null)
            {
                MidiControllerEventPacket packet;
                // The condition selects which controller events to hook: kind, controller,
                // channel, routing mode and two sort orders. It is given either as JSON text or as
                // an already-parsed object.
                if (condition is string)
                {
                    packet = Json.Parse<MidiControllerEventPacket>(condition as string);
                }
                else
                {
                    packet = Json.Reparse<MidiControllerEventPacket>(condition);
                }

                listener._hookEntry = new MidiControllerHookEntry();
                listener._hookEntry.Kind = packet.kind;
                listener._hookEntry.Controller = packet.controller;
                listener._hookEntry.Channel = packet.channel;
                listener._hookEntry.RoutingMode = packet.routingMode;
                listener._hookEntry.SortOrder1 = packet.sortOrder1;
                listener._hookEntry.SortOrder2 = packet.sortOrder2;
                // Matching controller events call back into this listener, which forwards them to
                // the client.
                listener._hookEntry.Callback = listener.MidiControllerHookCallback;

                // Added to the source's hook list; Stop later removes it again through the entry's
                // Owner.
                bms.GetMidiControllerHook().Entries.Add(listener._hookEntry);
            }
            else
            {

                // Find the source binding point and its type
                listener._bp = bindable.FindBindingPoint(false, bindingPointName);
                if (listener._bp.Kind == BindingPointKind.None)
                    throw new InvalidOperationException("The binding point class '" + bindingPointClass + "' doesn't have a source binding point '" + bindingPointName + "'");

                // Keystroke, tempo and transport points, and event points, register with the event
                // source, with condition passed as a string; a non-string condition makes the cast
                // throw. All other points register for value changes and return their current
                // value as the starting state.
                if (listener._bp.ParameterKind == BindingPointParameterKind.Keystroke ||
                    listener._bp.ParameterKind == BindingPointParameterKind.Tempo ||
                    listener._bp.ParameterKind == BindingPointParameterKind.TransportTarget || listener._bp.IsEvent)
                {
                    (bindable as IBindableEventSource).Register(listener._bp.Id, -1, (string)condition, listener);
                }
                else
                {
                    (bindable as IBindableValueChangeSource).ValueChangeSource.Register(listener._bp.Id, listener);

                    // Return a the current value
                    rtnval = ValueFromBindingSource(bindable, listener._bp);
                }
            }

            // Store
            _listeners.Add(listener);

            // Return listener handle
            return new
            {
                id = listener._id,
                value = rtnval,
            };
        }

        /// <summary>
        /// Links one watch to its bindable and to the handler that created it. The engine calls the
        /// OnInvokeBinding overloads or the MIDI hook callback. Each one fires an "invoked" event
        /// tagged with _id, so the client can tell its watches apart.
        /// </summary>
        class BindingListener : IBindableEventListener
        {
            BindingsEndPointHandler _owner;
            public int _id;
            public BindingPoint _bp;
            public IBindable _eventSource;
            public MidiControllerHookEntry _hookEntry;

            public BindingListener(BindingsEndPointHandler owner, int id)
            {
                _owner = owner;
                _id = id;
            }

            /// <summary>
            /// Undoes whatever watch registered. It removes the MIDI hook entry and revokes
            /// value-change and event registrations according to the interfaces the source
            /// implements. It then drops its references.
            /// </summary>
            public void Stop()
            {
                if (_hookEntry!=null)
                {
                    _hookEntry.Owner.Entries.Remove(_hookEntry);
                }

                if (_eventSource is IBindableValueChangeSource)
                {
                    (_eventSource as IBindableValueChangeSource).ValueChangeSource.Revoke(_bp.Id, this);
                }

                if (_eventSource is IBindableEventSource)
                {
                    (_eventSource as IBindableEventSource).Revoke(this);
                }

                _hookEntry = null;
                _eventSource = null;
                _owner = null;
            }

            public void MidiControllerHookCallback(MidiControllerEvent e)
            {
                // After Stop, _owner is null, so a MIDI callback arriving during or after unwatch
                // sends nothing.
                if (_owner == null)
                    return;

                _owner.FireEvent("invoked", new
                {
                    id = _id,
                    kind = e.Kind,
                    channel = e.Channel,
                    controller = e.Controller,
                    value = e.Value,
                    valueRange = e.ValueRange,
                });
            }

            /// <summary>
            /// The no-argument form reads the current value from the source through
            /// ValueFromBindingSource.
            /// </summary>
            void IBindableEventListener.OnInvokeBinding()
            {
                _owner.FireEvent("invoked", new
                {
                    id = _id,
                    value = BindingsEndPointHandler.ValueFromBindingSource(_eventSource, _bp),
                });
            }
            
            /// <summary>
            /// Forms that carry a value send it through unchanged.
            /// </summary>
            void IBindableEventListener.OnInvokeBinding(float value)
            {
                _owner.FireEvent("invoked", new
                {
                    id = _id,
                    value = value,
                });
            }

            void IBindableEventListener.OnInvokeBinding(object value)
            {
                _owner.FireEvent("invoked", new
                {
                    id = _id,
                    value = value,
                });
            }
        }

        /// <summary>
        /// Ends a watch using the id that watch returned; an unknown or already removed id throws.
        /// </summary>
        [HttpPost]
        [HttpRoute("/unwatch")]
        void unwatch(int watchId)
        {
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            var listener = _listeners.FirstOrDefault(x => x._id == watchId);
            if (listener == null)
                throw new InvalidOperationException(string.Format("Unknown watch id: {0}", watchId));

            listener.Stop();
            _listeners.Remove(listener);
        }



    }
}
