/*
 * Links bindable objects and audio ports to the audio engine. Binding points name commands or
 * values on an IBindable; the extension methods map between their unique names and numeric ids,
 * and BindingValueChangeSource keeps per-id listener lists that Fire invokes. ObjectIndex turns
 * object indices into display text and parses that text back. Audio ports are created from JSON by
 * their "kind" key and hold channels whose per-driver assignments name driver channels.
 * EnableDriverChannels uses those assignments to mark driver channels enabled, Start builds
 * mixers, peak readers and recorder hooks from them, and Stop tears them down.
 */
using Obvolio.Core;
using Obvolio.Ports;
using Obvolio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Topten.JsonKit;

static class BuildInfo
{
    /// <summary>
    /// DateTimeKind.Utc makes conversions and comparisons treat this value as UTC rather than local
    /// time.
    /// </summary>
    public static DateTime Date = new DateTime(2023, 1, 17, 0, 9, 13, DateTimeKind.Utc);
}

// Core binding point types
namespace Obvolio
{
    /// <summary>
    /// A binding point resolved against its owning object; unlike BindingPoint it carries the
    /// object, the converted kind, MIDI and event flags and an optional value range.
    /// </summary>
    public struct ResolvedBindingPoint
    {
        public IBindable Object;
        public long Id;
        public string UniqueName;
        public string DisplayName;
        public BindingPointKind Kind;
        public BindingPointKind ConvertedKind;
        public BindingPointParameterKind ParameterKind;
        public bool IsMidi;
        public bool IsTrigger;
        public bool IsEvent;
        public float RangeMin, RangeMax;
        /// <summary>
        /// Dereferences Object, so on None (Object null) this throws NullReferenceException; check
        /// IsNone first.
        /// </summary>
        public IBindingClass Class
        {
            get
            {
                return Object.Class;
            }
        }

        /// <summary>
        /// A range of 0 to 0 counts as no range; for example RangeMin 0 and RangeMax 127 gives
        /// true, while both zero gives false.
        /// </summary>
        public bool HasRange
        {
            get
            {
                return RangeMin != 0 || RangeMax != 0;
            }
        }
        /// <summary>
        /// Yields null when Object is null or does not implement IBindableWithParameters; otherwise
        /// it asks the object for the parameters of this point's Id.
        /// </summary>
        public IBindableParameters GetParameters()
        {
            return (Object as IBindableWithParameters)?.GetParameters(Id);
        }

        /// <summary>
        /// Emptiness is judged by the missing object, not by the name, so a point with a null
        /// Object is none even if its UniqueName is set.
        /// </summary>
        public bool IsNone
        {
            get
            {
                return Object == null;
            }
        }

        /// <summary>
        /// Object stays null here, so IsNone is true for this value.
        /// </summary>
        public static ResolvedBindingPoint None = new ResolvedBindingPoint()
        {
            UniqueName = "none"
        };
    }

    /// <summary>
    /// An unresolved binding point: only its id, names, kind and trigger/event flags.
    /// </summary>
    public struct BindingPoint
    {
        /// <summary>
        /// Defaults the kind to Command.
        /// </summary>
        public BindingPoint(long id, string uniqueName, string displayName)
            : this(id, uniqueName, displayName, BindingPointKind.Command)
        {
        }

        /// <summary>
        /// A struct constructor must assign every field, so ParameterKind, IsTrigger and IsEvent
        /// get their defaults here.
        /// </summary>
        public BindingPoint(long id, string uniqueName, string displayName, BindingPointKind kind)
        {
            Id = id;
            UniqueName = uniqueName;
            DisplayName = displayName;
            Kind = kind;
            ParameterKind = BindingPointParameterKind.None;
            IsTrigger = false;
            IsEvent = false;
        }

        public long Id;
        public string UniqueName;
        public string DisplayName;
        public BindingPointKind Kind;
		public BindingPointParameterKind ParameterKind;
		public bool IsTrigger;
		public bool IsEvent;

        /// <summary>
        /// Emptiness is judged by the exact, case-sensitive name "none", so any point given that
        /// unique name counts as none, whatever its Id.
        /// </summary>
        public bool IsNone
        {
            get
            {
                return UniqueName == "none";
            }
        }
        /// <summary>
        /// Id -1 and kind None mark the empty point; FindBindingPoint returns it when nothing
        /// matches.
        /// </summary>
        public static BindingPoint None = new BindingPoint(-1, "none", null, BindingPointKind.None);
    }

    public static class IBindableExtensions
    {
        /// <summary>
        /// Resolves a unique name to a binding point on the object, with target choosing which
        /// side's points are searched through the two GetBindingPoints flags.
        /// </summary>
        public static BindingPoint FindBindingPoint(this IBindable This, bool target, string uniqueID)
        {
            // Perform id remapping if needed
            var remapper = This as IBindableIdRemapping;
            // Objects that remap ids get the name turned into an id and back again, so an old or
            // alternate name can come out as the name the object now uses.
            if (remapper != null)
            {
                long id = remapper.IdFromUnique(target, uniqueID);
                // A negative id means the remapper does not know the name, so the name given is
                // searched as it stands.
                if (id >= 0)
                    uniqueID = remapper.UniqueFromId(target, id);
            }

            // Scan binding points
            foreach (var bp in This.GetBindingPoints(!target, target))
            {
                // Matching ignores case, and the first match in enumeration order wins.
                if (String.Compare(bp.UniqueName, uniqueID, true) == 0)
                    return bp;
            }

            return BindingPoint.None;
        }

        /// <summary>
        /// The reverse of FindBindingPoint: gives the unique name for a numeric id, or null when
        /// the remapper and the scan both fail.
        /// </summary>
        public static string UniqueFromId(this IBindable This, bool target, long id)
        {
            var remapper = This as IBindableIdRemapping;
            if (remapper != null)
            {
                var unique = remapper.UniqueFromId(target, id);
                // A null from the remapper falls back to scanning the object's own binding points.
                if (unique != null)
                    return unique;
            }

            // Scan binding points
            foreach (var bp in This.GetBindingPoints(!target, target))
            {
                if (bp.Id == id)
                    return bp.UniqueName;
            }

            return null;
        }
    }

    /// <summary>
    /// Keeps event listeners per binding point id and reports changes to the listener set. Lists
    /// are never left empty: Register creates a list and adds to it at once, and Revoke drops a
    /// list once it empties.
    /// </summary>
    public class BindingValueChangeSource
    {
        /// <summary>
        /// Keyed by binding point id; each list holds listeners in registration order, and the same
        /// listener may appear more than once.
        /// </summary>
        Dictionary<long, List<IBindableEventListener>> _listeners = new Dictionary<long, List<IBindableEventListener>>();

        /// <summary>
        /// Raised only on the transition between having no listeners at all and having some, in
        /// either direction.
        /// </summary>
        public Action AnyListenersChanged;
        /// <summary>
        /// Raised with the id on every Register, and on every Revoke for an id that had a list.
        /// </summary>
        public Action<long> ListenersChanged;
        /// <summary>
        /// Called on every Fire before any listener, even for ids with no listeners.
        /// </summary>
        public Action<long> LearnListener;

        public bool AnyListeners
        {
            get
            {
                return _listeners.Values.Any(x => x.Count > 0);
            }
        }

        /// <summary>
        /// Because empty lists are removed, a present key means at least one listener.
        /// </summary>
        public bool HasListeners(long BindingPointID)
        {
            return _listeners.ContainsKey(BindingPointID);
        }

        public void Register(long BindingPointID, IBindableEventListener listener)
        {
            // Captured before the add so the none-to-some transition can be detected afterwards.
            bool any = AnyListeners;
            List<IBindableEventListener> list;
            if (!_listeners.TryGetValue(BindingPointID, out list))
            {
                list = new List<IBindableEventListener>();
                _listeners.Add(BindingPointID, list);
            }

            list.Add(listener);

            // Fires only if there were no listeners before this call; the second Register on any
            // id does not raise it.
            if (!any && AnyListenersChanged != null)
                AnyListenersChanged();

            if (ListenersChanged != null)
                ListenersChanged(BindingPointID);
        }

        public void Revoke(long BindingPointID, IBindableEventListener listener)
        {
            bool any = AnyListeners;
            List<IBindableEventListener> list;
            // An id never registered returns without raising either event.
            if (!_listeners.TryGetValue(BindingPointID, out list))
                return;

            list.Remove(listener);
            // Removing the emptied list keeps HasListeners and ActiveBindingPointIDs limited to
            // ids that still have listeners.
            if (list.Count == 0)
                _listeners.Remove(BindingPointID);

            // Raised only when this call removed the last listener of the whole source.
            if (AnyListenersChanged != null && any && !AnyListeners)
                AnyListenersChanged();

            if (ListenersChanged != null)
                ListenersChanged(BindingPointID);
        }

        /// <summary>
        /// Invokes every listener registered for the id, in registration order.
        /// </summary>
        public void Fire(long BindingPointID)
        {
            if (LearnListener != null)
                LearnListener(BindingPointID);

            List<IBindableEventListener> list;
            // Ids with no listeners stop here, after LearnListener has already seen them.
            if (!_listeners.TryGetValue(BindingPointID, out list))
                return;

            foreach (var l in list)
            {
                l.OnInvokeBinding();
            }
        }

        /// <summary>
        /// Returns the dictionary's live key collection, so it reflects later Register and Revoke
        /// calls.
        /// </summary>
        public IEnumerable<long> ActiveBindingPointIDs
        {
            get
            {
                return _listeners.Keys;
            }
        }
    }

    /// <summary>
    /// Formats object indices for display and parses them back. An int index is zero-based and is
    /// shown offset by intBase; any other index is shown as text.
    /// </summary>
    public static class ObjectIndex
    {
        /// <summary>
        /// For example kind "Bank", index 0 and intBase 1 give "#1" when parsable and "Bank #1"
        /// when not; a string index "Lead" gives "Lead" or "Bank \"Lead\"".
        /// </summary>
        public static string Format(string kind, object index, int intBase, bool parsable)
        {
            // A null index is shown as "N/A" in both modes.
            if (index == null)
                return "N/A";

            // The parsable form drops the kind so Parse can read it back; "#1" with intBase 1
            // parses to 0.
            if (parsable)
            {
                // Numarical index
                if (index is int)
                {
                    int i = (int)index;
                    return string.Format("#{0}", i + intBase);
                }
                else
                    return index.ToString();
            }
            else
            {
                // Numarical index
                if (index is int)
                {
                    int i = (int)index;
                    return string.Format("{0} #{1}", kind, i + intBase);
                }
                else
                    return string.Format("{0} \"{1}\"", kind, index.ToString());
            }
        }

        /// <summary>
        /// Index 0 is shown as zeroName instead of a number; for example ("Slot", 0, "Default", 1,
        /// false) gives "Default", and index 2 gives "Slot #3".
        /// </summary>
        public static string Format(string kind, object index, string zeroName, int intBase, bool parsable)
        {
            if (index is int)
            {
                int i = (int)index;
                if (i == 0)
                    return zeroName;
            }

            return Format(kind, index, intBase, parsable);
        }

        /// <summary>
        /// Formats a two-level index, the first shown zero-based and the second one-based. For
        /// example ("Bank", 2, "Program", 4) gives "Bank #2, Program #5".
        /// </summary>
        public static string Format(string kind1, object index1, string kind2, object index2)
        {
            if (index1 is int)
            {
                int i = (int)index1;
                // A first index of 0 leaves out the first part, so ("Bank", 0, "Program", 4) gives
                // just "Program #5".
                if (i == 0)
                    return Format(kind2, index2, 1, false);
            }

            return string.Format("{0}, {1}", Format(kind1, index1, 0, false), Format(kind2, index2, 1, false));
        }

        /// <summary>
        /// Reverses the parsable Format: "#n" becomes the int n minus intBase, and any other text
        /// comes back as a trimmed string.
        /// </summary>
        public static object Parse(string value, int intBase)
        {
            // Null yields an empty string, not an int.
            if (value == null)
                return "";

            value = value.Trim();

            int shownNumber;
            // Only a leading '#' followed by an integer is numeric, so " #3 " with intBase 1 gives
            // 2, while "#x" or "3" come back as strings.
            if (value.StartsWith("#") && int.TryParse(value.Substring(1), out shownNumber))
            {
                return shownNumber - intBase;
            }
            else
                return value;
        }

        /// <summary>
        /// Reverses the zeroName overload of Format: null or zeroValue (case-insensitive) give
        /// index 0, and anything else goes through Parse.
        /// </summary>
        public static object Parse(string value, string zeroValue, int intBase)
        {
            if (value == null)
                return 0;

            if (string.Compare(value, zeroValue, true) == 0)
                return 0;

            return Parse(value, intBase);
        }
    }
}
namespace Obvolio
{
    /// <summary>
    /// An input port: mixes assigned driver input channels plus a loopback channel per port channel
    /// into one mixer. It meters that mixer and exposes it for recording.
    /// </summary>
    public class EnvironmentAudioInputPort : EnvironmentAudioPort
    {
        /// <summary>
        /// Created by Start and cleared by Stop; its being non-null also marks the port as started.
        /// </summary>
        AudioRecorderHook _recorderHook;
        AudioPeakReader _peaksReader = new AudioPeakReader();
        AudioMixer _mixer = new AudioMixer();
        /// <summary>
        /// Has one channel per port channel; each feeds the matching channel of the main mixer
        /// through _loopbackBuffer.
        /// </summary>
        AudioMixer _loopbackMixer = new AudioMixer();
        AudioBuffer _loopbackBuffer = new AudioBuffer();

        /// <summary>
        /// Marks the driver input channel of each in-range assignment for driverKey as enabled;
        /// disabled ports leave the driver untouched.
        /// </summary>
        internal void EnableDriverChannels(AudioDriver driver, string driverKey)
        {
            if (!Enabled)
                return;

            int count = 0;
            foreach (var c in Channels)
            {
                foreach (var a in c.GetDriverAssignments(driverKey))
                {
                    // count is the port channel's position and is used only in the log line; it
                    // advances once per port channel, not per assignment.
                    int index = HashNumber.Parse(a.AssignedChannel);
                    // Skips just this assignment; later assignments still get their driver
                    // channels enabled.
                    if (index < 0 || index >= driver.InputChannels.Length)
                        continue;

                    driver.InputChannels[index].Enabled = true;

                    Core.Log.WriteLine($"Audio  Input Port: '{Name}' channel #{count} '{c.Name}' mapped to driver channel #{index} '{driver.InputChannels[index].Name}'");
                }
                count++;
            }
        }

        /// <summary>
        /// Builds the input chain. The loopback parts run in the output group, while the main mixer
        /// and the peak reader run in the input group.
        /// </summary>
        public override void Start(Environment env, ExecutionGroup group, ExecutionGroup outputGroup)
        {
            _loopbackMixer.DebugName = this.Name + " Loopback";
            _loopbackBuffer.DebugName = this.Name + " Loopback";

            // Prepare loopback mixer
            _loopbackMixer.Channels.Clear();
            // The buffer reads from the loopback mixer so the loopback signal can be fed back into
            // the main mixer.
            _loopbackBuffer.AudioSource = _loopbackMixer;
            _loopbackBuffer.Group = outputGroup;
            _loopbackMixer.Group = outputGroup;

            // Enable mixer
            _mixer.Group = group;
            _mixer.Channels.Clear();
            _mixer.DebugName = this.Name;

            // Assigns the loopback buffer as the mixer's ExcludePrecedent.
            _mixer.ExcludePrecedent = _loopbackBuffer;
            _mixer.Gain = this.Gain;

            // Alternate gain 1 is the environment's master input gain and gain 2 the song input
            // gain. Each entry's RespondsToAltGain flags decide which of these apply;
            // SetInputGains updates them later.
            _mixer.AltGain1 = env.MasterInputGain;
            _mixer.AltGain2 = env.SongInputGain;

            // Setup input signal peak reader
            _peaksReader.AudioSource = _mixer;
            _peaksReader.Group = group;
            _peaksReader.DebugName = this.Name;

            // Setup recording
            _recorderHook = new AudioRecorderHook()
            {
                AudioSource = _mixer,
                TrackName = this.Name,
            };

            // Enable channels
            var driverChannels = env.Engine.AudioDriver.InputChannels;
            // loopCount gives the loopback channel index for each port channel; it rises in step
            // with count, so port channel i reads loopback channel i.
            int loopCount = 0;
            int count = 0;
            foreach (var c in Channels)
            {
                // Create mixer channels
                var ch = new AudioMixerChannel();
                ch.DebugName = _mixer.DebugName;

                foreach (var a in c.GetDriverAssignments(env.DriverKey))
                {
                    int index = HashNumber.Parse(a.AssignedChannel);
                    // An out-of-range driver channel skips just this assignment; the port channel
                    // still gets its mixer and loopback channels.
                    if (index < 0 || index >= driverChannels.Length)
                        continue;

                    // Entries use the channel's EnabledIndex, its position among enabled driver
                    // channels, as the source channel. A negative value means the channel was not
                    // enabled, and the assignment is then skipped.
                    int enabledIndex = env.Engine.AudioDriver.InputChannels[index].EnabledIndex;
                    if (enabledIndex >= 0)
                    {
                        Core.Log.WriteLine($"Audio  Input Port: '{Name}' channel #{count} '{c.Name}' enabled channel index = {enabledIndex}");

                        ch.Entries.Add(new AudioMixerEntry(env.InputAudioSource, enabledIndex, a.MixLevel)
                        {
                            SoftGainLevel = 1.0f,
                            RespondsToAltGain1 = this.RespondsToMasterGain,
                            RespondsToAltGain2 = this.RespondsToSongGain,
                        });
                    }

                }

                // Every port channel gets its loopback entry at full level, even if it has no
                // driver assignments.
                ch.Entries.Add(new AudioMixerEntry(_loopbackBuffer, loopCount++, 1)
                {
                    SoftGainLevel = 1.0f,
                });

                // Mixer channels are added in port channel order, so mixer channel i belongs to
                // Channels[i].
                _mixer.Channels.Add(ch);

                var ch2 = new AudioMixerChannel();
                // The matching loopback channel starts empty.
                _loopbackMixer.Channels.Add(ch2);

                count++;
            }
        }

        /// <summary>
        /// Updates the alternate gains set by Start without rebuilding the mixer.
        /// </summary>
        public void SetInputGains(float masterGain, float songGain)
        {
            _mixer.AltGain1 = masterGain;
            _mixer.AltGain2 = songGain;
        }

        /// <summary>
        /// Disconnects the peak reader, mixer and loopback parts from their groups and disposes the
        /// recorder hook.
        /// </summary>
        public override void Stop()
        {
            // Stop without a prior Start, or a second Stop, does nothing.
            if (_recorderHook != null)
            {
                _peaksReader.Group = null;
                _peaksReader.AudioSource = null;

                // Release mixer and recorder
                _mixer.Group = null;
                _mixer.Channels.Clear();
                _loopbackMixer.Group = null;
                _loopbackBuffer.Group = null;

                _recorderHook.Dispose();
                _recorderHook = null;
            }
        }

        /// <summary>
        /// _mixer is created with the port, so gain changes apply to it at once; the base
        /// implementation runs afterwards.
        /// </summary>
        protected override void OnGainChanged()
        {
            if (_mixer != null)
                _mixer.Gain = Gain;
            base.OnGainChanged();
        }

        public override AudioRecorderHook RecorderHook
        {
            get
            {
                return _recorderHook;
            }
        }

        public AudioMixer LoopbackMixer
        {
            get
            {
                return _loopbackMixer;
            }
        }

        public IAudioSource AudioSource
        {
            get
            {
                return _mixer;
            }
        }

        public override IAudioPeaks Peaks
        {
            get
            {
                return _peaksReader;
            }
        }

        /// <summary>
        /// The peak reader's scale is the product of the gains this port responds to. For example
        /// master 0.5 and song 0.8 give 0.4 when both apply, and 0.5 when the port ignores song
        /// gain.
        /// </summary>
        public override void SetPeakScale(float masterGain, float songGain)
        {
            _peaksReader.Scale = (RespondsToMasterGain ? masterGain : 1.0f) * (RespondsToSongGain ? songGain : 1.0f);
        }
    }
}
namespace Obvolio
{
    /// <summary>
    /// An output port: collects signal into its own mixer, whose channels then act as sources for
    /// the environment's output mixer on the assigned driver channels.
    /// </summary>
    public class EnvironmentAudioOutputPort : EnvironmentAudioPort
    {
        /// <summary>
        /// Kept from Start so Stop can disconnect this port from the same environment's output
        /// mixer.
        /// </summary>
        Environment _preparedEnvironment;
        AudioRecorderHook _recorderHook;
        /// <summary>
        /// Null until Start and again after Stop; a new mixer is made on each Start.
        /// </summary>
        AudioMixer _mixer;
        AudioPeakReader _peakReader = new AudioPeakReader();

        /// <summary>
        /// Marks the driver output channel of each in-range assignment for driverKey as enabled;
        /// disabled ports leave the driver untouched.
        /// </summary>
        internal void EnableDriverChannels(AudioDriver driver, string driverKey)
        {
            if (!Enabled)
                return;

            int count = 0;
            foreach (var c in Channels)
            {
                foreach (var a in c.GetDriverAssignments(driverKey))
                {
                    int index = HashNumber.Parse(a.AssignedChannel);
                    if (index < 0 || index >= driver.OutputChannels.Length)
                        continue;

                    driver.OutputChannels[index].Enabled = true;
                    Core.Log.WriteLine($"Audio Output Port: '{Name}' channel #{count} '{c.Name}' mapped to driver channel #{index} '{driver.OutputChannels[index].Name}'");
                }
                count++;
            }
        }

        /// <summary>
        /// Builds the output chain in the output group; inputGroup is not used here.
        /// </summary>
        public override void Start(Environment env, ExecutionGroup inputGroup, ExecutionGroup group)
        {
            _preparedEnvironment = env;

            // Create output mixer
            _mixer = new AudioMixer();
            // The gain set before Start is applied here, since OnGainChanged skips a null mixer.
            _mixer.Group = group;
            _mixer.DebugName = Name;

            _mixer.Gain = Gain;

            // Setup output peaks
            _peakReader.Group = group;
            _peakReader.AudioSource = _mixer;
            _peakReader.DebugName = this.Name;

            // Setup recorder
            _recorderHook = new AudioRecorderHook()
            {
                AudioSource = _mixer,
                DebugName = this.Name,
                TrackName = this.Name
            };


            // Prepare output channels
            var driverChannels = _preparedEnvironment.Engine.AudioDriver.OutputChannels;
            int count = 0;
            foreach (var c in Channels)
            {
                // Create mixer channels
                var channel = new AudioMixerChannel();
                channel.DebugName = _mixer.DebugName;
                // Added before the assignments are read so that _mixer.Channels.Count - 1 below is
                // this port channel's index.
                _mixer.Channels.Add(channel);

                foreach (var a in c.GetDriverAssignments(_preparedEnvironment.DriverKey))
                {
                    int index = HashNumber.Parse(a.AssignedChannel);
                    // As in the input port, an invalid driver channel is skipped here and setup
                    // continues with the remaining assignments.
                    if (index >= 0 && index < driverChannels.Length)
                    {
                        int enabledIndex = _preparedEnvironment.Engine.AudioDriver.OutputChannels[index].EnabledIndex;
                        if (enabledIndex >= 0)
                        {
                            Core.Log.WriteLine($"Audio Output Port: '{Name}' channel #{count} '{c.Name}' enabled channel index = {enabledIndex}");

                            // The entry reads this port's mixer channel as its source, at the
                            // assignment's mix level.
                            var action = new AudioMixerEntry(_mixer, _mixer.Channels.Count - 1, a.MixLevel)
                            {
                                SoftGainLevel = 1.0f,
                                RespondsToAltGain1 = this.RespondsToMasterGain,
                                RespondsToAltGain2 = this.RespondsToSongGain,
                            };
                            // The entry goes into the environment output mixer channel at the
                            // driver channel's EnabledIndex. As a result, one port channel can
                            // feed several driver channels.
                            _preparedEnvironment.OutputMixer.Channels[enabledIndex].Entries.Add(action);
                        }
                    }
                }

                count++;
            }
        }

        protected override void OnGainChanged()
        {
            if (_mixer != null)
                _mixer.Gain = Gain;
            base.OnGainChanged();
        }

        /// <summary>
        /// Tears down the chain built by Start; returns at once if the port was never started or is
        /// already stopped.
        /// </summary>
        public override void Stop()
        {
            if (_mixer == null)
                return;

            // Make sure everything is disconnected
            if (_mixer.Channels.Any(x => x.Entries.Count > 0))
                throw new InvalidOperationException("Attempt to stop audio output port while still routed to");

            // Removes the entries Start added to the environment output mixer before the mixer is
            // disposed.
            _preparedEnvironment.OutputMixer.DisconnectSource(_mixer);
            _mixer.Group = null;
            _mixer.Dispose();
            _mixer = null;

            _recorderHook.Dispose();
            _recorderHook = null;

            // The peak reader is kept and only detached, so the Peaks object stays the same across
            // restarts.
            _peakReader.AudioSource = null;
            _peakReader.Group = null;

            _preparedEnvironment = null;
        }

        public override AudioRecorderHook RecorderHook
        {
            get
            {
                return _recorderHook;
            }
        }

        public AudioMixer AudioMixer
        {
            get
            {
                return _mixer;
            }
        }

        public override IAudioPeaks Peaks
        {
            get
            {
                return _peakReader;
            }
        }

        public override void SetPeakScale(float masterGain, float songGain)
        {
            _peakReader.Scale = (RespondsToMasterGain ? masterGain : 1.0f) * (RespondsToSongGain ? songGain : 1.0f);
        }
    }
}
namespace Obvolio
{
    /// <summary>
    /// Common base for input and output audio ports: shared gain, channels, colour and JSON
    /// settings. Subclasses supply the start/stop lifecycle and metering.
    /// </summary>
    public abstract class EnvironmentAudioPort : Port, IAudioPort, IJsonWriting, IObjectWithBasicColor
    {
        public abstract void Start(Environment env, ExecutionGroup inputGroup, ExecutionGroup outputGroup);
        public abstract void Stop();
        public abstract AudioRecorderHook RecorderHook { get; }

        public abstract IAudioPeaks Peaks { get; }

        public abstract void SetPeakScale(float masterGain, float songGain);

        /// <summary>
        /// Registers the factory the JSON reader uses to choose the concrete port class from the
        /// "kind" key. OnJsonWriting writes the matching literal, so saved ports read back as the
        /// same subclass.
        /// </summary>
        public static void RegisterJson()
        {
            Json.RegisterTypeFactory(typeof(EnvironmentAudioPort), (reader, key) =>
            {
                // Only the "kind" key picks the type; other keys give null.
                if (key != "kind")
                    return null;

                return reader.ReadLiteral(literal =>
                {
                    switch ((string)literal)
                    {
                        case "inputPort":
                            return new EnvironmentAudioInputPort();
                        case "outputPort":
                            return new EnvironmentAudioOutputPort();
                        default:
                            // Any other literal stops the load with InvalidDataException.
                            throw new InvalidDataException($"Unknown set list entry kind: '{literal}'");
                    }
                });
            });
        }

        [Json("channels")]
        List<EnvironmentAudioPortChannel> _channels = new List<EnvironmentAudioPortChannel>();
        public List<EnvironmentAudioPortChannel> Channels
        {
            get
            {
                return _channels;
            }
        }

        [Json("gain")]
        float _gain = 1f;
        public float Gain
        {
            get
            {
                return _gain;
            }
            set
            {
                // Setting the same value does nothing, so neither OnGainChanged nor GainChanged
                // fires.
                if (_gain != value)
                {
                    _gain = value;
                    // The subclass hook runs before the event, so the mixer already has the new
                    // gain when handlers run.
                    OnGainChanged();
                    if (GainChanged != null)
                        GainChanged(this);
                }
            }
        }

        /// <summary>
        /// Overridden by subclasses to pass the new gain to their mixer.
        /// </summary>
        protected virtual void OnGainChanged()
        {
        }

        public event Action<EnvironmentAudioPort> GainChanged;

        [Json("respondsToSongGain")]
        public bool RespondsToSongGain { get; set; } = true;

        [Json("respondsToMasterGain")]
        public bool RespondsToMasterGain { get; set; } = true;

        public override bool IsMidi
        {
            get
            {
                return false;
            }
        }

        public override bool IsInput
        {
            get
            {
                // The port direction follows the concrete type, matching the "kind" written to
                // JSON.
                return this is EnvironmentAudioInputPort;
            }
        }

        public bool SupportsDefault
        {
            get
            {
                return this is EnvironmentAudioOutputPort;
            }
        }

        /// <summary>
        /// Creates the channel type that the AllChannels setter expects.
        /// </summary>
        public IAudioPortChannel CreateChannel()
        {
            return new EnvironmentAudioPortChannel();
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            w.WriteKey("kind");
            // Any port that is not an input port is written as "outputPort".
            w.WriteStringLiteral(this is EnvironmentAudioInputPort ? "inputPort" : "outputPort");
        }

        IEnumerable<IAudioPortChannel> IAudioPort.AllChannels
        {
            get
            {
                return _channels;
            }
            set
            {
                _channels.Clear();
                // Cast requires every channel to be an EnvironmentAudioPortChannel; other types
                // throw InvalidCastException.
                _channels.AddRange(value.Cast<EnvironmentAudioPortChannel>());
            }
        }

        /// <summary>
        /// Pan and fade are not supported; the assignment's PanPlacement and FadePlacement are
        /// fixed to match.
        /// </summary>
        public bool SupportsPanAndFade { get { return false; } }
        public bool SupportsAliases { get { return true; } }
        public bool SupportsEnabled { get { return true; } }

        [Json("color")]
        public BasicColor Color { get; set; }
    }
}
namespace Obvolio
{
    /// <summary>
    /// One port channel: its name and, per driver key, the driver channels it is assigned to.
    /// </summary>
    public class EnvironmentAudioPortChannel : IAudioPortChannel, IJsonWriting
    {
        [Json("name")]
        public string Name { get; set; }

        /// <summary>
        /// Keyed by driver key, so each audio driver setup keeps its own assignments.
        /// </summary>
        [Json("assignments")]
        Dictionary<string, List<EnvironmentAudioPortChannelAssignment>> _assignments = new Dictionary<string, List<EnvironmentAudioPortChannelAssignment>>();

        /// <summary>
        /// Returns the stored list for driverKey, so changes to it are kept; a missing key gets a
        /// new empty list that is stored.
        /// </summary>
        public List<EnvironmentAudioPortChannelAssignment> GetDriverAssignments(string driverKey)
        {
            // A null key yields a fresh list that is not stored, so anything added to it is lost.
            if (driverKey == null)
                return Enumerable.Empty<EnvironmentAudioPortChannelAssignment>().ToList();

            List<EnvironmentAudioPortChannelAssignment> a;
            if (_assignments.TryGetValue(driverKey, out a))
                return a;

            a = new List<EnvironmentAudioPortChannelAssignment>();
            _assignments.Add(driverKey, a);
            return a;
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            // Lookups leave empty lists behind, so they are pruned before writing to keep them out
            // of the JSON. The keys are copied to an array first so the dictionary is not changed
            // while it is being enumerated.
            _assignments.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToArray().ForEach(x => _assignments.Remove(x));
        }

        /// <summary>
        /// The config object is the driver key and must be a string (or null).
        /// </summary>
        public IEnumerable<IAudioPortChannelAssignment> GetAssignments(object config)
        {
            return GetDriverAssignments((string)config);
        }

        /// <summary>
        /// Replaces the assignments in place, keeping the same list object; items must be
        /// EnvironmentAudioPortChannelAssignment.
        /// </summary>
        public void SetAssignments(object config, IEnumerable<IAudioPortChannelAssignment> assignments)
        {
            var a = GetDriverAssignments((string)config);
            a.Clear();
            a.AddRange(assignments.Cast<EnvironmentAudioPortChannelAssignment>());
        }

        public IAudioPortChannelAssignment CreateAssignment()
        {
            return new EnvironmentAudioPortChannelAssignment();
        }
    }
}
namespace Obvolio
{
    /// <summary>
    /// Links a port channel to one driver channel, named by AssignedChannel, at a mix level.
    /// </summary>
    public class EnvironmentAudioPortChannelAssignment : IAudioPortChannelAssignment
    {
        public EnvironmentAudioPortChannelAssignment()
        {
            // New assignments pass signal at full level.
            MixLevel = 1;
        }

        [Json("driverChannel")]
        public string AssignedChannel { get; set; }

        [Json("mixLevel")]
        public float MixLevel { get; set; }

        /// <summary>
        /// Fixed values, left out of JSON; setting either property throws, as ports report no pan
        /// and fade support.
        /// </summary>
        [JsonExclude]
        public PanPlacement PanPlacement
        {
            get
            {
                return PanPlacement.Left;
            }
            set
            {
                throw new InvalidOperationException("Can't assign Pan Placement");
            }
        }

        [JsonExclude]
        public FadePlacement FadePlacement
        {
            get
            {
                return FadePlacement.PreInsertSplitter;
            }
            set
            {
                throw new InvalidOperationException("Can't assign Fade Placement");
            }
        }
    }
}
