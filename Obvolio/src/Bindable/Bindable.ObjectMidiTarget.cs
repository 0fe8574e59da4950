/*
 * Binds one MIDI target port of a routable object as a binding target, with one point for each of
 * the 16 channels and no omni point. GetMidiTarget resolves the port name to the provider's alias
 * and then fetches the target from the object. Names follow "<Kind>.<Name>.midiTarget.<port>", the
 * same form the source binding uses for a target-side port.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
	class ObjectMidiTargetBinding : IBindingClass, IBindableMidiTarget
	{
		private Racks.RoutableObject _owner;
		private string _portName;

		public ObjectMidiTargetBinding(Racks.RoutableObject owner, string portName)
		{
			_owner = owner;
			_portName = portName;
		}

		string FormatName(string portName)
		{
			return $"{_owner.Kind.ToString()}.{_owner.Name}.midiTarget.{portName}";
		}

		string IBindingClass.Name
		{
			get { return FormatName(_portName); }
		}

		string IBindingClass.DisplayName
		{
			get { return DisplayName; }
		}

		IEnumerable<string> IBindingClass.AliasNames
		{
			get 
			{
				// Each alias port name gets the same prefix as Name, so aliases compare like the
				// main name.
				return _owner.AliasesForMidiTarget(_portName).Select(x => FormatName(x));
			}
		}

		bool IBindingClass.IsSource
		{
			get
			{
				// Never a source; as a target it needs the bindings feature.
				return false;
			}
		}

		bool IBindingClass.IsTarget
		{
			get { return Edition.Has(Feature.Bindings); }
		}

		int IBindingClass.GetIndexCount()
		{
			return 0;
		}

		string IBindingClass.GetIndexDisplayName(int index)
		{
			throw new NotImplementedException();
		}

		IEnumerable<Object> IBindingClass.GetIndexValues(int index, Object[] currentValues)
		{
			throw new NotImplementedException();
		}

		string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
		{
			throw new NotImplementedException();
		}

		Object IBindingClass.ParseIndex(int index, string indexValue)
		{
			throw new InvalidOperationException();
		}

		IBindable IBindingClass.CreateInstance(Object[] indicies)
		{
			return this;
		}

		// IBindable implementation
		IBindingClass IBindable.Class
		{
			get { return this; }
		}

		public string DisplayName 
		{
			get
			{

                return _owner.FormatMidiTarget(_portName);
            }
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return Translation.T("MIDI Channel");
		}

		public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			if (targets)
			{
				// Ids 0..15 are channels labelled 1..16; unlike the source binding there is no
				// omni point.
				for (int i = 0; i < 16; i++)
				{
					yield return new BindingPoint(i, string.Format("Ch{0}", i + 1), string.Format("Ch: {0}", i + 1), BindingPointKind.MidiChannel);
				}
			}
		}
		public IEnumerable<string> AliasNames
		{
			get { yield break; }
		}

		public IMidiTarget GetMidiTarget()
		{
			// Returns null when the port name does not resolve, instead of calling GetMidiTarget
			// with a null alias.
			var providerPortAlias = _owner.ResolveMidiTarget(_portName);
			if (providerPortAlias == null)
			{
				return null;
			}
			return _owner.GetMidiTarget(providerPortAlias);
		}

	}
}
