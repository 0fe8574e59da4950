/*
 * Abstract base that exposes a rack's list of states to the binding system. As targets it loads
 * states by index, program number, scaled position or relative step, and as sources it reports
 * which state is selected. Subclasses supply ResolveTarget and the names, and they call
 * MonitorRack whenever the rack changes. Every rack event funnels into DetectAndFireChanges, which
 * recomputes the current state's program, index, scaled position and name, then notifies for each
 * value that differs from its cache. Two nested helpers describe the integer parameter carried by
 * the Load State with Index and Load State with Program triggers.
 */
using Obvolio.Core;
using Obvolio.Racks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
	public abstract class States : IBindingClass, IBindableValue, IBindable, IBindableObjectValue, IBindableWithParameters, IBindableValueChangeSource
	{
		/// <summary>
		/// Delayed and Instant variants come in even/odd pairs, 0 and 1 up to 16 and 17.
		/// SetBindableValue takes the delay mode from the low bit and then clears it, so any new
		/// pair must keep the delayed member on the even number. UpdateState and ResetState, 18 and
		/// 19, are not such a pair.
		/// </summary>
		public enum ID
		{
			LoadSpecificStateDelayed = 0,
			LoadSpecificStateInstant = 1,

			LoadSpecificStateByProgramDelayed = 2,
			LoadSpecificStateByProgramInstant = 3,

			LoadStateScaledDelayed = 4,
			LoadStateScaledInstant = 5,

			LoadStateByProgramDelayed = 6,
			LoadStateByProgramInstant = 7,

			NextStateDelayed = 8,
			NextStateInstant = 9,

			PreviousStateDelayed = 10,
			PreviousStateInstant = 11,

			FirstStateDelayed = 12,
			FirstStateInstant = 13,

			LastStateDelayed = 14,
			LastStateInstant = 15,

			LoadStateByIndexDelayed = 16,
			LoadStateByIndexInstant = 17,

			UpdateState = 18,
			ResetState = 19,

			SelectedStateIndex = 20,
			SelectedStateScaled = 21,
			SelectedStateProgram = 22,
			SelectedStateName = 23,

			TriggerLoad = 24,
			TriggerUnload = 25,
		}

		/// <summary>
		/// Parameter helper for the Load State with Index triggers, where the parameter is a
		/// zero-based position in the rack's state list.
		/// </summary>
		class StateWithIndexParameters : IBindableParametersPopup, IBindableParameters
		{
			States _owner;
			public StateWithIndexParameters(States owner)
			{
				_owner = owner;
			}

			public IEnumerable<int> EnumParameters()
			{
				// Offers 0xff values, 0 to 254, regardless of how many states the rack has.
				return Enumerable.Range(0, 0xff);
			}

			public string FormatParameterTransient(int param)
			{
				// Shows the state's name only when the parameter indexes an existing state of the
				// currently resolved rack, and N/A otherwise.
				var target = _owner.ResolveTarget();
				if (target != null && param >= 0 && param < target.States.Count)
					return string.Format("#{0} - {1}", param + ProgramNumber.BaseProgram, target.States[param].Name);
				else
					return string.Format(Translation.T("#{0} - N/A"), param + ProgramNumber.BaseProgram);
			}

			public string FormatParameter(int param)
			{
				return string.Format(Translation.T("#{0}"), param + ProgramNumber.BaseProgram);
			}

			public string ParameterPopupTitle
			{
				get
				{
					return "Choose State Program Number";
				}
			}

			public int ParseParameter(string str)
			{
				int i;
				// Accepts the one-based text 1 to 128 and stores it zero-based, so 1 becomes 0 and
				// 128 becomes 127. Anything else, including text that is not a number, throws
				// FormatException.
				if (int.TryParse(str, out i) && i >= 1 && i <= 128)
				{
					return i - 1;
				}
				throw new FormatException(Translation.T("Invalid parameter"));
			}
		}

		/// <summary>
		/// Parameter helper for the Load State with Program triggers, where the parameter is a
		/// program number matched through FindStateByProgramNumber.
		/// </summary>
		class StateWithProgramParameters : IBindableParametersPopup, IBindableParameters
		{
			States _owner;
			public StateWithProgramParameters(States owner)
			{
				_owner = owner;
			}

			public IEnumerable<int> EnumParameters()
			{
				var target = _owner.ResolveTarget();
				if (target == null)
					return Enumerable.Empty<int>();
				// Lists each program number used by the rack once, in ascending order, so two
				// states sharing a number appear as one choice. With no rack, there are no
				// choices.
				return target.States.Select(x => x.ProgramNumber).Distinct().OrderBy(x => x);
			}

			public string FormatParameterTransient(int param)
			{
				var target = _owner.ResolveTarget();
				if (target != null)
				{
					var state = target.FindStateByProgramNumber(param);
					if (state != null)
						return string.Format("#{0} - {1}", ProgramNumber.Format(param), state.Name);
				}
				return string.Format(Translation.T("#{0} - N/A"), ProgramNumber.Format(param));
			}

			public string FormatParameter(int param)
			{
				return string.Format(Translation.T("#{0}"), ProgramNumber.Format(param));
			}

			public string ParameterPopupTitle
			{
				get
				{
					return "Choose State Program";
				}
			}

			public int ParseParameter(string str)
			{
				int i;
				if (ProgramNumber.TryParse(str, out i))
				{
					return i;
				}
				// Unparsable text throws InvalidDataException, not the FormatException used by the
				// index helper.
				throw new System.IO.InvalidDataException("Invalid parameter");
			}
		}

		/// <summary>
		/// Last reported name. It is null after ResetState, so the next detection fires for any
		/// non-null name, including the empty string used when there is no state.
		/// </summary>
		string _lastStateName;

		/// <summary>
		/// Supplies the rack whose states are bound. Null means no rack, and every member resolves
		/// it again on each call instead of keeping it.
		/// </summary>
		protected abstract RackBase ResolveTarget();
		/// <summary>
		/// Takes the new rack and the one it replaces, either of which may be null. Handlers come
		/// off the old rack before going onto the new one, and the caches are reset so the next
		/// detection reports all four values afresh. This method fires nothing itself.
		/// </summary>
		protected void MonitorRack(RackBase newRack, RackBase oldRack)
		{
			if (oldRack != null)
			{
				oldRack.CurrentStateChanged -= OnCurrentStateChanged;
				oldRack.StateOrderChanged -= DetectAndFireChanges;
				oldRack.StateAdded -= OnStateAddedRemovedOrChanged;
				oldRack.StateRemoved -= OnStateAddedRemovedOrChanged;
				oldRack.StateChanged -= OnStateAddedRemovedOrChanged;
				oldRack.StateMoved -= OnStateMoved;
			}

			if (newRack != null)
			{
				newRack.CurrentStateChanged += OnCurrentStateChanged;
				newRack.StateOrderChanged += DetectAndFireChanges;
				newRack.StateAdded += OnStateAddedRemovedOrChanged;
				newRack.StateRemoved += OnStateAddedRemovedOrChanged;
				newRack.StateChanged += OnStateAddedRemovedOrChanged;
				newRack.StateMoved += OnStateMoved;
			}

			ResetState();
		}

		/// <summary>
		/// Event adapters: each one discards its arguments and reruns the full comparison, because
		/// any of these events can change the current state's index, program or name.
		/// </summary>
		void OnCurrentStateChanged(State oldState)
		{
			DetectAndFireChanges();
		}

		void OnStateAddedRemovedOrChanged(int index, State state)
		{
			DetectAndFireChanges();
		}

		void OnStateMoved(int from, int to)
		{
			DetectAndFireChanges();
		}

		/// <summary>
		/// The caches start at -2, apart from the -1 that DetectAndFireChanges uses for no current
		/// state, so even a rack with no selection is reported once after construction or a reset.
		/// </summary>
		int _lastProgram = -2;
		int _lastIndexedPosition = -2;
		float _lastScaledPosition = -2;
		public abstract string Name
		{
			get;
		}
		public abstract string DisplayName
		{
			get;
		}

		void ResetState()
		{
			_lastProgram = -2;
			_lastIndexedPosition = -2;
			_lastScaledPosition = -2;
			_lastStateName = null;
		}

		protected void DetectAndFireChanges()
		{
			// These defaults describe no rack or no current state: -1 for program, index and
			// scaled position, and an empty name.
			int newProgram = -1;
            int newIndexedPosition = -1;
			float newScaledPosition = -1;
			string newName = "";

			var rack = ResolveTarget();
			if (rack != null)
			{
				var state = rack.CurrentState;
				if (state != null)
				{
					newProgram = state.ProgramNumber;
                    newIndexedPosition = rack.States.IndexOf(state);
					newScaledPosition = Binding.SafeNormalize(newIndexedPosition, rack.States.Count);
					newName = state.Name;
				}
			}

			// Each value is compared on its own, and its cache is updated before firing, so only
			// changed values notify, in the order program, index, scaled, name. A listener that
			// starts another detection during the fire sees the updated cache and causes no
			// repeat.
			if (newProgram != _lastProgram)
			{
				_lastProgram = newProgram;
				_valueChangeSource.Fire((long)ID.SelectedStateProgram);
			}

            // Moving the current state within the list can leave its program and name unchanged,
            // so only index and scaled position fire.
            if (newIndexedPosition != _lastIndexedPosition)
            {
                _lastIndexedPosition = newIndexedPosition;
                _valueChangeSource.Fire((long)ID.SelectedStateIndex);
            }

            if (newScaledPosition != _lastScaledPosition)
			{
				_lastScaledPosition = newScaledPosition;
				_valueChangeSource.Fire((long)ID.SelectedStateScaled);
			}

			if (newName != _lastStateName)
			{
				_lastStateName = newName;
				_valueChangeSource.Fire((long)ID.SelectedStateName);
			}

		}

		#region IBindingClass
		string IBindingClass.Name
		{
			get
			{
				return Name;
			}
		}

		string IBindingClass.DisplayName
		{
			get
			{
				return DisplayName;
			}
		}

		IEnumerable<string> IBindingClass.AliasNames
		{
			get
			{
				yield break;
			}
		}

		bool IBindingClass.IsSource
		{
			get
			{
				// A source that'll generate program number and position information
				return Edition.Has(Feature.TranslateOutput);
			}
		}
		bool IBindingClass.IsTarget
		{
			get
			{
				// A target that'll respond to load instructions
				return true;
			}
		}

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

		IBindable IBindingClass.CreateInstance(object[] indicies)
		{
			return this;
		}

		#endregion

		#region IBindable

		public IBindingClass Class
		{
			get
			{
				return this;
			}
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return target ? Translation.T("Action") : Translation.T("Trigger");
		}

		/// <summary>
		/// No point here depends on an edition feature; only the two flags decide what is listed,
		/// targets first and sources after.
		/// </summary>
		public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			if (targets)
			{
				yield return new BindingPoint((long)ID.LoadStateByProgramDelayed, "loadStateByProgramDelayed", Translation.T("Load State by Program (Delayed)"), BindingPointKind.Integer);
				yield return new BindingPoint((long)ID.LoadStateByProgramInstant, "loadStateByProgramInstant", Translation.T("Load State by Program (Instant)"), BindingPointKind.Integer);
				yield return new BindingPoint((long)ID.LoadStateByIndexDelayed, "loadStateByIndexDelayed", Translation.T("Load State by Index (Delayed)"), BindingPointKind.Integer);
				yield return new BindingPoint((long)ID.LoadStateByIndexInstant, "loadStateByIndexInstant", Translation.T("Load State by Index (Instant)"), BindingPointKind.Integer);
				yield return new BindingPoint((long)ID.NextStateDelayed, "nextStateDelayed", Translation.T("Next State (Delayed)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.NextStateInstant, "nextStateInstant", Translation.T("Next State (Instant)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.PreviousStateDelayed, "previousStateDelayed", Translation.T("Previous State (Delayed)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.PreviousStateInstant, "previousStateInstant", Translation.T("Previous State (Instant)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.FirstStateDelayed, "firstStateDelayed", Translation.T("First State (Delayed)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.FirstStateInstant, "firstStateInstant", Translation.T("First State (Instant)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.LastStateDelayed, "lastStateDelayed", Translation.T("Last State (Delayed)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.LastStateInstant, "lastStateInstant", Translation.T("Last State (Instant)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.UpdateState, "updateState", Translation.T("Update State"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.ResetState, "resetState", Translation.T("Reset State"), BindingPointKind.Trigger);

				// These four are triggers whose integer parameter, chosen through GetParameters,
				// selects the state. The by-program and by-index points above instead take the
				// state from the bound value itself.
				yield return new BindingPoint((long)ID.LoadSpecificStateDelayed, "loadSpecificStateDelayed", Translation.T("Load State with Index (Delayed)"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Integer };
				yield return new BindingPoint((long)ID.LoadSpecificStateInstant, "loadSpecificStateInstant", Translation.T("Load State with Index (Instant)"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Integer };
				yield return new BindingPoint((long)ID.LoadSpecificStateByProgramDelayed, "loadSpecificStateByProgramDelayed", Translation.T("Load State with Program (Delayed)"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Integer };
				yield return new BindingPoint((long)ID.LoadSpecificStateByProgramInstant, "loadSpecificStateByProgramInstant", Translation.T("Load State with Program (Instant)"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Integer };
				yield return new BindingPoint((long)ID.LoadStateScaledDelayed, "loadStateScaledDelayed", Translation.T("Load State Scaled (Delayed)"), BindingPointKind.Float);
				yield return new BindingPoint((long)ID.LoadStateScaledInstant, "loadStateScaledInstant", Translation.T("Load State Scaled (Instant)"), BindingPointKind.Float);
			}

			if (sources)
			{
				// These are intentionally available always - Even in the Gig edition, so that certain behaviours don't get broken
				// if the user downgrades
				yield return new BindingPoint((long)ID.TriggerLoad, "triggerLoad", Translation.T("On Load"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.TriggerUnload, "triggerUnload", Translation.T("On Unload"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.SelectedStateIndex, "selectedStateIndex", Translation.T("Selected State Index"), BindingPointKind.Integer);
				yield return new BindingPoint((long)ID.SelectedStateScaled, "selectedStateScaled", Translation.T("Selected State Scaled"), BindingPointKind.Float);
				yield return new BindingPoint((long)ID.SelectedStateProgram, "selectedStateProgram", Translation.T("Selected State Program"), BindingPointKind.IntegerNoRange);
				yield return new BindingPoint((long)ID.SelectedStateName, "selectedStateName", Translation.T("Selected State Name"), BindingPointKind.String);
			}
		}

		public IEnumerable<string> AliasNames
		{
			get
			{
				yield break;
			}
		}
		#endregion

		#region IBindableValueChangeSource
		BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
		public BindingValueChangeSource ValueChangeSource
		{
			get
			{
				return _valueChangeSource;
			}
		}
		#endregion

		#region IBindableValue
		/// <summary>
		/// Returns at once when no rack resolves. The Selected sources and the load and unload
		/// triggers have no case below and do nothing.
		/// </summary>
		public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			var target = ResolveTarget();
			if (target == null)
				return;

			switch ((ID)bindingPoint)
			{
				// These two must be handled before the low-bit masking below, which would turn
				// ResetState (19) into UpdateState (18).
				case ID.UpdateState:
					if (target.CurrentState != null)
						target.CurrentState.Save();
					return;

				case ID.ResetState:
					target.ResetCurrentState();
					return;
			}

			// Even IDs load with DelayClick and odd IDs with NoDelayDontWaitForDelayDone. Clearing
			// bit 0 then folds each instant ID onto its delayed partner, so NextStateInstant, 9,
			// becomes 8 and is handled by the NextStateDelayed case.
			var loadMode = (bindingPoint % 2) == 0 ? DelayLoadMode.DelayClick : DelayLoadMode.NoDelayDontWaitForDelayDone;
			bindingPoint &= ~1L;

			switch ((ID)bindingPoint)
			{
				case ID.LoadSpecificStateDelayed:
				case ID.LoadSpecificStateInstant:
					// param is a zero-based state index, and out-of-range values, including
					// positions the index helper offers past the end of the list, are ignored.
					if (param >= 0 && param < target.States.Count)
						target.LoadStateInteractive(target.States[param], loadMode);
					break;

				case ID.LoadSpecificStateByProgramDelayed:
				case ID.LoadSpecificStateByProgramInstant:
					{
						var state = target.FindStateByProgramNumber(param);
						if (state != null)
							target.LoadStateInteractive(state, loadMode);
						break;
					}

				case ID.LoadStateScaledDelayed:
				case ID.LoadStateScaledInstant:
					{
						// Maps a value from 0 to 1 onto indices 0 to Count-1 by adding 0.49 and
						// truncating: with 5 states, 0.5 gives 2.49 and loads index 2, while 0.63
						// gives 3.01 and loads index 3. With no states, the bounds check always
						// fails and nothing loads.
						int lsIndex = (int)(((target.States.Count - 1) * value) + 0.49f);
						if (lsIndex >= 0 && lsIndex < target.States.Count)
							target.LoadStateInteractive(target.States[lsIndex], loadMode);
						break;
					}

				case ID.LoadStateByProgramDelayed:
				case ID.LoadStateByProgramInstant:
					{
						// The float is truncated toward zero, so 5.7 looks up program 5.
						var lspnState = target.FindStateByProgramNumber((int)value);
						if (lspnState != null)
							target.LoadStateInteractive(lspnState, loadMode);

						break;
					}

				case ID.LoadStateByIndexDelayed:
				case ID.LoadStateByIndexInstant:
					{
						// Also truncates toward zero, so -0.5 becomes 0 and loads the first state,
						// while -1 is rejected.
						int lsIndex = (int)value;
						if (lsIndex >= 0 && lsIndex < target.States.Count)
							target.LoadStateInteractive(target.States[lsIndex], loadMode);
						break;
					}

				case ID.NextStateDelayed:
				case ID.NextStateInstant:
					// Steps one state forward or back, and whether it wraps at the list ends
					// follows the rack's WrapAtAndOfStates setting.
					target.NextState(1, loadMode, target.WrapAtAndOfStates);
					break;

				case ID.PreviousStateDelayed:
				case ID.PreviousStateInstant:
					target.NextState(-1, loadMode, target.WrapAtAndOfStates);
					break;

				case ID.FirstStateDelayed:
				case ID.FirstStateInstant:
					target.LoadFirstState(loadMode);
					break;

				case ID.LastStateDelayed:
				case ID.LastStateInstant:
					target.LoadLastState(loadMode);
					break;

			}
		}

		public float GetBindableValue(long bindingPoint)
		{
			var target = ResolveTarget();
			if (target == null)
				return 0;

			switch ((ID)bindingPoint)
			{
				// The scaled, index and program target points report CurrentStateDelayed, while
				// the Selected sources report CurrentState.
				case ID.LoadStateScaledDelayed:
				case ID.LoadStateScaledInstant:
					return Binding.SafeNormalize(target.States.IndexOf(target.CurrentStateDelayed), target.States.Count);

				case ID.SelectedStateScaled:
					return Binding.SafeNormalize(target.States.IndexOf(target.CurrentState), target.States.Count);

				case ID.SelectedStateIndex:
					var i = target.CurrentState;
					return target.States.IndexOf(i);

				case ID.LoadStateByIndexDelayed:
				case ID.LoadStateByIndexInstant:
					var j = target.CurrentStateDelayed;
					return target.States.IndexOf(j);

				case ID.SelectedStateProgram:
					var j2 = target.CurrentState;
					// With no current state, the selected program reads as 127, while the
					// by-program target reads as -1.
					return j2 == null ? 127 : j2.ProgramNumber;

				case ID.LoadStateByProgramDelayed:
				case ID.LoadStateByProgramInstant:
					var state = target.CurrentStateDelayed;
					return state == null ? -1 : state.ProgramNumber;
			}

			throw new NotImplementedException("State::GetBindableValue()");
		}

		public object GetBindableObjectValue(long bindingPoint)
		{
			var target = ResolveTarget();
			if (target == null)
				return "";

			switch ((ID)bindingPoint)
			{
				case ID.SelectedStateName:
					{
						// Returns the name of the current state. An empty
						// string stands in when there is none.
						return target.CurrentState == null ? "" : target.CurrentState.Name;
					}
			}

			throw new NotImplementedException("State::GetBindableObjectValue()");
		}
		#endregion

		/// <summary>
		/// Scaled points span 0 to 1, and any point not listed throws NotImplementedException.
		/// </summary>
		public VariableRange GetBindableRange(long bindingPoint)
		{
			switch ((ID)bindingPoint)
			{
				case ID.LoadStateScaledDelayed:
				case ID.LoadStateScaledInstant:
					return new VariableRange(0, 1);
				case ID.SelectedStateScaled:
					return new VariableRange(0, 1);
				// Program numbers and indexes span a MIDI program change, as the set list's do.
				case ID.LoadStateByProgramDelayed:
				case ID.LoadStateByProgramInstant:
				case ID.LoadStateByIndexDelayed:
				case ID.LoadStateByIndexInstant:
				case ID.SelectedStateIndex:
				case ID.SelectedStateProgram:
					return new VariableRange(0, 127);
			}

			throw new NotImplementedException("States::GetRange()");
		}

		/// <summary>
		/// Each helper is created on first request and reused after that, one per kind, shared by
		/// its delayed and instant points. Other points carry no parameters and get null.
		/// </summary>
		public IBindableParameters GetParameters(long bindingPoint)
		{
			switch ((ID)bindingPoint)
			{
				case ID.LoadSpecificStateDelayed:
				case ID.LoadSpecificStateInstant:
				{
					if (_parametersByIndex == null)
					{
						_parametersByIndex = new StateWithIndexParameters(this);
					}
					return _parametersByIndex;
				}

				case ID.LoadSpecificStateByProgramDelayed:
				case ID.LoadSpecificStateByProgramInstant:
				{
					if (_parametersByProgram == null)
					{
						_parametersByProgram = new StateWithProgramParameters(this);
					}
					return _parametersByProgram;
				}
			}

			return null;
		}

		StateWithIndexParameters _parametersByIndex;
		StateWithProgramParameters _parametersByProgram;
	}


}
