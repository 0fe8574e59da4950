/*
 * A rack port holds the name, comma-separated aliases, direction and owning rack for rack input
 * and output ports, and supplies name and alias matching. Setting Name or IsInput calls a virtual
 * hook so that subclasses can rename their processing nodes.
 */
using System.Linq;
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Web;

namespace Obvolio.Racks
{
    // Common stuff for input & output ports
    public class RackPort : IObjectWithDescription, IObjectWithContextMenuDescription
	{
		private Rack _owner;

		private string _name;

		[Topten.JsonKit.Json("name")]
		public string Name
		{
			get => _name;
			// Renaming also calls the debug name hook, which is a no-op here.
			set { _name = value; OnConfigureDebugNames(); }
		}

		private string _aliases;

		[Topten.JsonKit.Json("aliases")]
		public string Aliases
		{
			get => _aliases;
			set => _aliases = value;
		}

		public IEnumerable<string> AliasNames
		{
			get
			{
				// Splits on commas, trims, and drops empty pieces: " a, ,b " gives "a" and "b",
				// and null gives nothing.
				return (_aliases ?? "").Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x));
			}
		}

		/// <summary>
		/// Yields ports whose name matches exactly, then ports listing the name among their
		/// aliases.
		/// </summary>
		public static IEnumerable<T> FilterPortsByNames<T>(IEnumerable<T> ports, string name) where T: RackPort
		{
			foreach (var i in ports.Where(x => x.Name == name))
			{
				if (i.Name == name)
				{
					yield return i;
				}
			}
			foreach (var i in ports.Where(x => x.AliasNames.Contains(name)))
			{
				yield return i;
			}
		}

		public IEnumerable<string> RackQualifiedAliasNames
		{
			get { return AliasNames.Select(x => $"Rack: {x}"); }
		}

		public string RackQualifiedName
		{
			get { return $"Rack: {Name}"; }
		}

		private bool _isInput;

		[Topten.JsonKit.Json("isInput")]
		public bool IsInput
		{
			get => _isInput;
			set { _isInput = value; OnConfigureDebugNames(); }
		}

		public Rack Owner
		{
			get => _owner;
			set => _owner = value;
		}

        /// <summary>
        /// Called whenever Name or IsInput is set.
        /// </summary>
        protected virtual void OnConfigureDebugNames()
        {
        }


        // Name changed
        public void OnRackDisplayNameChanged()
        {
            // Lets listeners refresh Description, which includes the rack's display name.
            DescriptionChanged?.Invoke();
        }

        // Removed from rack
        public void OnDetached()
        {
            Detached?.Invoke();
        }

        public event Action DescriptionChanged;
        public event Action Detached;

        /// <summary>
        /// Owner must be set, since this combines the rack display name with the port name.
        /// </summary>
        public string Description => Owner.DisplayName + " - " + Name;

		string IObjectWithContextMenuDescription.ContextMenuDescription => Name;
	}
}
