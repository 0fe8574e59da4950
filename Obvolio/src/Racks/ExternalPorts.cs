/*
 * A routable object for external ports that is always offered for routing and lets any of its
 * target ports act as a binding source. It keeps user notes and a wiring position for each port
 * name in JsonKit-serialized fields. FindPort resolves a port among enabled ports, first by exact
 * name and then by alias.
 */
using System;
using System.Collections.Generic;
using Topten.JsonKit;
using System.Linq;
using Obvolio.Core;


namespace Obvolio.Racks
{
    public abstract class ExternalPorts : RoutableObject
    {
        public ExternalPorts(string name)
        {
            Name = name;
            // Starting horizontal position of the object in the wiring view.
            WiringPositionX = 150;
        }

        public override bool IsAvailableForRouting
        {
            get
            {
                return true;
            }
        }

        protected override bool CanUseTargetPortAsBindingSource(string name)
        {
            return true;
        }

        /// <summary>
        /// Disabled ports never match. An exact name match wins over an alias match, even when an
        /// earlier port in the list lists the name as an alias.
        /// </summary>
        public static Ports.Port FindPort(IEnumerable<Ports.Port> ports, string name)
        {
            // Exatch match name
            var port = ports.FirstOrDefault(x => x.Enabled && x.Name == name);
            if (port != null)
                return port;

            // Alias lookup
            return ports.FirstOrDefault(x => x.Enabled && x.AliasNames.Contains(name));
        }

        [JsonAttribute("userNotes")]
        string _userNotes;

        public string UserNotes
        {
            get
            {
                return _userNotes;
            }
            set
            {
                _userNotes = value;
                // Changing the notes asks for a display refresh.
                OnUpdateDisplay();
            }
        }        


        [JsonAttribute("portWiringPositions")]
        Dictionary<string, double> _portWiringPositions = new Dictionary<string, double>();

        /// <summary>
        /// A port with no stored position reports 0.
        /// </summary>
        public double GetPortPosition(string name)
        {
            double value;
            if (_portWiringPositions.TryGetValue(name, out value))
                return value;
            else
                return 0;
        }
        public void SetPortPosition(string name, double value)
        {
            _portWiringPositions[name] = value;
        }
    }
}
