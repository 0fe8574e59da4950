/*
 * Base class for input and output, MIDI and audio ports. It holds the name, the aliases and the
 * on/off settings persisted as JSON, and subclasses supply IsMidi and IsInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Ports
{
    public abstract class Port
    {
        public Port()
        {
            // A new port starts enabled, shown in the monitor and counted in the master indicator;
            // Default starts false.
            Enabled = true;
            ShowInMonitor = true;
            IncludeInMasterIndicator = true;
        }

        public IEnumerable<string> AliasNames
        {
            get
            {
                // A null Aliases value yields no names, and blank entries are dropped, so "a, ,b"
                // gives "a" and "b".
                return (Aliases ?? "").Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x));
            }
        }

        public string Key
        {
            get
            {
                // For example, a MIDI input named "Keys" gives "in:midi:Keys", so an input and an
                // output with the same name get different keys.
                return string.Format("{0}:{1}:{2}", IsInput ? "in" : "out", IsMidi ? "midi" : "audio", Name);
            }
        }

        public abstract bool IsMidi
        {
            get;
        }

        public abstract bool IsInput
        {
            get;
        }

        [Json("name")]
        string _name;
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
                // Runs on every assignment through Name, even when the value is unchanged.
                OnNameChanged();
            }
        }

        protected virtual void OnNameChanged()
        {
        }

        [Json("aliases")]
        public string Aliases
        {
            get;
            set;
        }

        // Port settings
        [Json("enabled")]
        public bool Enabled
        {
            get;
            set;
        }


        [Json("default")]
        public bool Default
        {
            get;
            set;
        }


        [Json("showInMonitor")]
        public bool ShowInMonitor
        {
            get;
            set;
        }

        [Json("includeInMasterIndicator")]
        public bool IncludeInMasterIndicator
        {
            get;
            set;
        }

    }
}
