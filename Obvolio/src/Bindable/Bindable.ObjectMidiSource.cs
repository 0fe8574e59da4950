/*
 * Binds one MIDI port of a routable object as a MIDI source, whichever way the port faces:
 * _sourcePort decides whether the name, aliases, display text and controller hook come from the
 * object's source side or its target side. It is never a target, and it offers an omni point plus
 * one point for each of the 16 channels. Its name joins the object's kind, its name, the side and
 * the port, and each alias is formatted the same way.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
	class ObjectMidiSourceBinding : IBindingClass, IBindableMidiSource
	{
		private Racks.RoutableObject _owner;
		private string _portName;
		private bool _sourcePort;

		public ObjectMidiSourceBinding(Racks.RoutableObject owner, string portName, bool sourcePort)
		{
			_owner = owner;
			_portName = portName;
			_sourcePort = sourcePort;
		}

		string FormatName(string portName)
		{
			// Gives "<Kind>.<Name>.midiSource.<port>" or "...midiTarget.<port>", the same prefix
			// for the main name and for each alias.
			return $"{_owner.Kind.ToString()}.{_owner.Name}.{(_sourcePort ? "midiSource" : "midiTarget")}.{portName}";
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
				if (_sourcePort)
				{
					// Each alias port name gets the same prefix, so aliases can be compared
					// directly with Name.
					return _owner.AliasesForMidiSource(_portName).Select(x => FormatName(x));
				}
				else
				{
					return _owner.AliasesForMidiTarget(_portName).Select(x => FormatName(x));
				}
			}
		}

		bool IBindingClass.IsSource
		{
			get
			{
				// Input port providers are always sources
				if (_owner.Kind == Racks.RoutableObjectKind.InputPortProvider)
					return true;

				// Other objects are sources only with the bindings feature.
				return Edition.Has(Feature.Bindings);
			}
		}

		bool IBindingClass.IsTarget
		{
			get { return false; }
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

                if (_sourcePort)
                {
                    return _owner.FormatMidiSource(_portName);
                }
				else
                {
                    return _owner.FormatMidiTarget(_portName);
                }
            }
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return Translation.T("MIDI Channel");
		}

		public IEnumerable<string> AliasNames
		{
			// Empty here; callers going through IBindingClass get the owner's formatted aliases
			// instead.
			get { yield break; }
		}

		string IBindable.DisplayName
		{
			get { return DisplayName; }
		}

		MidiControllerHook IBindableMidiSource.GetMidiControllerHook()
		{
			if (_sourcePort)
			{
				// The port name is first resolved to the provider's alias; a port that does not
				// resolve gives a null hook.
				var providerPortAlias = _owner.ResolveMidiSource(_portName);
				if (providerPortAlias == null)
					return null;

				return _owner.GetMidiSourceControllerHook(providerPortAlias);
			}
			else
			{
				var providerPortAlias = _owner.ResolveMidiTarget(_portName);
				if (providerPortAlias == null)
					return null;

				return _owner.GetMidiTargetControllerHook(providerPortAlias);
			}
		}

		string IBindable.GetBindingPointPickerTitle(bool target)
		{
			return Translation.T("MIDI Channel");
		}

		IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
		{
			if (sources)
			{
				// Id -1 stands for omni; ids 0..15 are the channels, labelled 1..16.
				yield return new BindingPoint(-1, "omni", Translation.T("Omni"), BindingPointKind.MidiChannel);
				for (int i = 0; i < 16; i++)
				{
					yield return new BindingPoint(i, string.Format("Ch{0}", i + 1), string.Format("Ch: {0}", i + 1), BindingPointKind.MidiChannel);
				}
			}
		}
	}
}
