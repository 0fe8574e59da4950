/*
 * Exposes keyboard events as binding sources: it offers six event binding points, keeps the
 * registered listeners grouped by a parsed key token, and calls the matching listeners when Fire
 * is given a binding point and a token. Register parses each binding name into a KEYINFO, which
 * holds the key text and an optional flag to ignore the key while a text field has focus. Register
 * and Revoke check whether any system-wide binding exists before and after they change the table.
 * They raise HasSystemKeyBindingsChanged only when that answer flips. One instance serves as both
 * the binding class and its only bindable.
 */
using Obvolio.Bindable;
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio.Bindable
{
	public class PCKeyboard : IBindingClass, IBindableEventSource
	{
        ObvolioApp _application;

        public PCKeyboard(ObvolioApp owner)
        {
            _application = owner;
        }

        /// <summary>
        /// These values are cast to long as binding point IDs, so their declared order sets the
        /// numbers that Fire and HasSystemKeyBindings compare against.
        /// </summary>
        public enum ID
        {
            KeyPress,
            KeyRelease,
            KeyPressGlobal,
            KeyReleaseGlobal,
            KeyPressSystem,
            KeyReleaseSystem,
        }

        // IBindingClass
        public static string ClassName = "global.pckeyboard";

        string IBindingClass.Name
        {
            get { return ClassName; }
        }

        string IBindingClass.DisplayName
        {
            get { return DisplayName; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        bool IBindingClass.IsSource
        {
            get { return true; }
        }

        bool IBindingClass.IsTarget
        {
            get { return false; }
        }

        /// <summary>
        /// There are no index dimensions, and CreateInstance ignores whatever index values it
        /// receives.
        /// </summary>
        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new NotImplementedException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Every binding gets this same object, so all bindings share one registration table.
        /// </summary>
        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        // IBindable
        IBindingClass IBindable.Class
        {
            get { return this; }
        }

        // Public
        public string DisplayName
        {
            get { return Translation.T("PC Keyboard"); }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Event");
        }

        /// <summary>
        /// Each point is an event that requires a parameter, which is the key name later handed to
        /// Register. The sources and targets flags are ignored, so the same six points come back
        /// either way.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)ID.KeyPress, "keyPress", Translation.T("Main Window Key Press"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
            yield return new BindingPoint((long)ID.KeyRelease, "keyRelease", Translation.T("Main Window Key Release"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
            yield return new BindingPoint((long)ID.KeyPressGlobal, "keyPressGlobal", Translation.T("Any Window Key Press"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
            yield return new BindingPoint((long)ID.KeyReleaseGlobal, "keyReleaseGlobal", Translation.T("Any Window Key Release"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
            yield return new BindingPoint((long)ID.KeyPressSystem, "keyPressSystem", Translation.T("System Wide Key Press"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
            yield return new BindingPoint((long)ID.KeyReleaseSystem, "keyReleaseSystem", Translation.T("System Wide Key Release"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Required, IsEvent = true };
        }

        public IEnumerable<string> AliasNames
        {
            get { yield break; }
        }

        // Registration data
        Dictionary<int, List<Registration>> _registrations = new Dictionary<int, List<Registration>>();

        /// <summary>
        /// Records one listener's interest in one key on one binding point. The same listener can
        /// appear in several entries.
        /// </summary>
        class Registration
        {
            public long bindingPoint;
            public int keyToken;
            public bool ignoreInTextFields;
            public IBindableEventListener listener;
        }

        // Get the list of registrations for a key binding token
        List<Registration> GetRegistrations(int keyToken)
        {
            List<Registration> registrations;
            // An unseen token gets an empty list stored straight away, so the caller can add to
            // the result without another lookup.
            if (!_registrations.TryGetValue(keyToken, out registrations))
            {
                registrations = new List<Registration>();
                _registrations.Add(keyToken, registrations);
            }
            return registrations;
        }

        /// <summary>
        /// Walks every registration on each call, and is true while at least one KeyPressSystem or
        /// KeyReleaseSystem registration remains.
        /// </summary>
        public bool HasSystemKeyBindings => _registrations.SelectMany(x => x.Value).Any(x => x.bindingPoint == (int)ID.KeyPressSystem || x.bindingPoint == (int)ID.KeyReleaseSystem);

        public event Action<bool> HasSystemKeyBindingsChanged;

        // IBindableEventSource
        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            // For example, "Ctrl+A// ignore in text fields" parses to Key "Ctrl+A" with
            // IgnoreInTextFields true. A null name, or a key that ShortcutKey turns into token 0,
            // registers nothing.
            var info = KEYINFO.Parse(name);
            if (info.Token == 0)
                return;

            // The state is captured before the add, so the event fires only on the change from
            // none to some.
            bool hasSystemKeyBindings = HasSystemKeyBindings;

            // Create a new registration
            GetRegistrations(info.Token).Add(new Registration()
            {
                bindingPoint = bindingPoint,
                keyToken = info.Token,
                ignoreInTextFields = info.IgnoreInTextFields,
                listener = listener,
            });

            // Fire event if needed
            if (!hasSystemKeyBindings && HasSystemKeyBindings)
            {
                this.HasSystemKeyBindingsChanged?.Invoke(true);
            }
        }

        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            // The state is captured before removal, so false is reported only when the last
            // system-wide registration goes. The listener is removed from every key and every
            // binding point.
            bool hasSystemKeyBindings = HasSystemKeyBindings;

            foreach (var regs in _registrations.Values)
            {
                regs.RemoveAll(x => x.listener == listener);
            }

            // Fire event if needed
            if (hasSystemKeyBindings && !HasSystemKeyBindings)
            {
                this.HasSystemKeyBindingsChanged?.Invoke(false);
            }
        }

        // Fire the event
        public bool Fire(int bindingPoint, int keyToken)
        {
            List<Registration> registrations;
            // An unregistered token returns false without invoking anything.
            if (!_registrations.TryGetValue(keyToken, out registrations))
                return false;

            bool fired = false;

            for (int i = 0; i < registrations.Count; i++)
            {
                // A registration flagged to ignore text fields is skipped while a text field has
                // focus, and it does not count toward the result.
                if (registrations[i].ignoreInTextFields && Topten.GuiKit.Application.IsTextFieldFocused)
                    continue;

                // Only exact binding point matches fire. A key bound to both KeyPress and
                // KeyPressGlobal invokes just the listener for the point passed in. The result is
                // true if any listener ran.
                if (registrations[i].bindingPoint == bindingPoint)
                {
                    registrations[i].listener.OnInvokeBinding();
                    fired = true;
                }
            }

            return fired;
        }

        /// <summary>
        /// Carries a key binding name in both directions: Parse splits off the suffix and Format
        /// puts it back.
        /// </summary>
        public struct KEYINFO
        {
            public string Key;
            public bool IgnoreInTextFields;
            const string IgnoreInTextFieldsSuffix = "// ignore in text fields";

            /// <summary>
            /// The token is recomputed on every access, and a null Key yields 0.
            /// </summary>
            public int Token => Key != null ? ShortcutKey.ParseKeyToToken(Key) : 0;

            public string Format()
            {
                // The suffix is appended with no separator, which is exactly what Parse strips
                // off.
                if (IgnoreInTextFields)
                    return Key + IgnoreInTextFieldsSuffix;
                return Key;
            }

            public static KEYINFO Parse(string str)
            {
                var ki = new KEYINFO() { };
                if (str == null)
                    return ki;

                ki.IgnoreInTextFields = str.EndsWith(IgnoreInTextFieldsSuffix);
                if (ki.IgnoreInTextFields)
                {
                    ki.Key = str.Substring(0, str.Length - IgnoreInTextFieldsSuffix.Length);
                }
                else
                {
                    ki.Key = str;
                }

                return ki;
            }
        }
    }
}
