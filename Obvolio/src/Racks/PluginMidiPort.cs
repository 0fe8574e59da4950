/*
 * Base for a plugin's MIDI ports. It holds the owning plugin, a display name and the name of the
 * matching port on the plugin host, and raises DescriptionChanged and Detached as these change.
 * The input and output subclasses override the empty plugin and route hooks, which run around
 * loading, starting, stopping and route connection. In JSON, each port writes an IsInput key, and
 * RegisterJson installs a factory that reads that key back to choose which subclass to create.
 */
using Obvolio.Core;
using System;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public abstract class PluginMidiPort : IJsonWriting, IPluginPort, IObjectWithContextMenuDescription
    {
        // Construction
        public PluginMidiPort()
        {
        }

        // Properties
        public bool IsMidi => true;
        public abstract bool IsInput { get; }

        Plugin _owner;
        public Plugin Owner
        {
            get { return _owner; }
            // Setting the owner raises DescriptionChanged because Description is built from the
            // owner. Setting it to null also raises Detached. OnOwnerChanged runs last, so
            // subclasses see the new owner.
            set
            {
                _owner = value;
                if (DescriptionChanged != null)
                    DescriptionChanged();
                if (_owner == null)
                {
                    Detached?.Invoke();
                }
                OnOwnerChanged();
            }
        }
        public void OnOwnerNameChanged()
        {
            DescriptionChanged?.Invoke();
        }
        protected virtual void OnOwnerChanged()
        {
        }

        [Json("name")]
        private string _name;
        public string Name
        {
            get { return _name; } 
            set
            {
                _name = value;
                if (DescriptionChanged != null)
                    DescriptionChanged();
            }
        }

        [Json("pluginPortName")]
        public string PluginPortName
        {
            get;
            set;
        }

        /// <summary>
        /// This key is the one the factory in RegisterJson looks for when it chooses a subclass.
        /// </summary>
        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            w.WriteKey("IsInput");
            w.WriteValue(IsInput);
        }

        /// <summary>
        /// The factory acts only on the "IsInput" key and returns null for any other key. It
        /// creates PluginMidiPortIn when the literal is true and PluginMidiPortOut when it is
        /// false.
        /// </summary>
        public static void RegisterJson()
        {
            Json.RegisterTypeFactory(typeof(PluginMidiPort), (reader, key) =>
            {
                if (key != "IsInput")
                    return null;

                return reader.ReadLiteral((literal) =>
                {
                    return ((bool)literal) ? new PluginMidiPortIn() : new PluginMidiPortOut();
                });
            });
        }

        // Plugin events
        internal virtual void OnPluginLoaded()
        {
        }

        /// <summary>
        /// Unloading raises Detached, the same event that is raised when the owner is set to null.
        /// </summary>
        internal virtual void OnPluginUnloading()
        {
            Detached?.Invoke();
        }

        internal virtual void OnPluginStarting()
        {
        }

        internal virtual void OnPluginWillStop()
        {
        }

        internal virtual void OnPluginDidStop()
        {
        }

        // Route events
        internal virtual void OnRoutesConnecting()
        {
        }

        internal virtual void OnRoutesWillDisconnect()
        {
        }

        internal virtual void OnRoutesDidDisconnect()
        {
        }

        internal virtual void OnRoutesDidDisconnectFinal()
        {
        }

        // IObjectWithDescription
        public string Description
        {
            get
            {
                // With no owner the description is empty. Otherwise it is the owner's description
                // followed by the port name in parentheses, for example "Synth (MIDI In)".
                if (Owner == null)
                    return "";
                return $"{Owner.Description} ({Name})";
            }
        }

        public event Action DescriptionChanged;

        string IObjectWithContextMenuDescription.ContextMenuDescription
        {
            get
            {
                // Context menus show only the port name, without the owner's description.
                return Name;
            }
        }

        public event Action Detached;
    }
}
