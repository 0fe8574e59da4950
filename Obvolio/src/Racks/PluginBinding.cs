/*
 * Exposes one plugin's controls as numbered binding points that other parts of the program can
 * read, set and watch. These include run mode, bypass, solo, mix levels, presets, editor windows,
 * MIDI route key range and transpose, and each host parameter. Subclasses supply the plugin
 * through ResolvePlugin; PluginInstanceBinding always returns one plugin given up front. While
 * listeners exist, the binding subscribes to the plugin's ParameterChanged and UpdateDisplay
 * events. DetectAndFireChanges then compares fresh readings against cached previous values and
 * fires only the IDs that differ. Audio level is delivered separately, as events pushed from the
 * app's AudioPeakBindingsManager to registered event listeners.
 */
using Topten.JsonKit;
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
	/// <summary>
	/// Binding tied to a single plugin for its whole life; that plugin is both the resolved target
	/// and the binding class.
	/// </summary>
	public class PluginInstanceBinding : PluginBinding
	{
		Plugin _plugin;

		public PluginInstanceBinding(Plugin plugin)
		{
			_plugin = plugin;
			// _plugin must be set first because InitFixedInstance calls Connect, which calls
			// ResolvePlugin; the fixed flag keeps this binding connected even with no listeners.
			InitFixedInstance();
		}

		protected override Plugin ResolvePlugin()
		{
			return _plugin;
		}

		protected override IBindingClass GetBindingClass()
		{
			return _plugin;
		}

		protected override string GetDisplayName()
		{
			// DisplayName is read through the IBindingClass interface on the plugin.
			return ((IBindingClass)_plugin).DisplayName;
		}
	}

	public abstract class PluginBinding : IBindableValue, IBindable, IBindableObjectValue, IBindableValueChangeSource, IBindableEventSource, IBindableWithParameters, IIndexedBindable, IAudioPeakBindingListener
	{
		/// <summary>
		/// Binding-point numbers: values below ParamBase are fixed controls, and a host parameter
		/// with Id n maps to ParamBase + n, e.g. Id 7 becomes 1007; every method treats any point
		/// at or above 1000 as a parameter.
		/// </summary>
		public enum ID
		{
			Suspend							= 0,
			Bypass							= 1,
			Solo							= 2,
			SoloExclusive					= 3,
			SoloControl						= 4,
			SelectPresetScaled				= 5,
			SelectPresetByProgram			= 6,
			SelectedPresetName				= 7,
			SelectSpecificPreset			= 8,
			NextPreset						= 9,
			PreviousPreset					= 10,
			Gain							= 11,
			WetDry							= 12,
			Pan								= 13,
			Fade							= 14,
			ShowGuiEditor					= 15,
			ShowParametersEditor			= 16,
			MorphPosition					= 17,
			RandomizeAmount					= 18,
			RandomizeConstrain				= 19,
			Randomize						= 20,
			IsRunning						= 21,
			IsSuspended						= 22,
			IsUnloaded						= 23,
			RunMode							= 24,
			Name							= 25,
			Notes							= 26,
			Color							= 27,
			AudioLevel						= 28,
			LearnKeyRange					= 29,
			LearnTranspose					= 30,
			ClearKeyRange					= 31,
			ClearTranspose					= 32,

			ParamBase = 1000
		}

        private Plugin _connectedPlugin;
		private bool _isFixedInstance;
		/// <summary>
		/// Tracks which binding points have listeners and delivers the change notifications fired
		/// by this class.
		/// </summary>
		private BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();

		/// <summary>
		/// Starting values mark "nothing seen yet": the nullable bools always fire on the first
		/// check, and the sentinel numbers fire unless the plugin reports exactly that value; these
		/// caches are not cleared on disconnect.
		/// </summary>
		private RunMode _prevRunMode = (RunMode)(-1000);
		private float _prevGain = -1000;
		private float _prevPan = -1000;
		private float _prevFade = -1000;
		private float _prevWetDry = -1000;
		private float _prevMorphPosition = -1000;
		private float _prevRandomizeAmount = -1000;
		private int _prevPreset = -1;
		private bool? _prevBypass;
		private bool? _prevSolo;
		private bool? _prevSoloControl;
		private bool? _prevRandomizeConstrain;
		/// <summary>
		/// Last value seen per parameter Id, filled by OnPluginParameterChanged and used by the
		/// poll to spot parameters that changed without an event.
		/// </summary>
		private Dictionary<long, double> _prevParamValues = new Dictionary<long, double>();
		private string _previousName;
		private string _previousPresetName;
		private string _previousNotes;
		private BasicColor _previousColor = (BasicColor)(-1);

		public PluginBinding()
		{
			// Lets the binding connect or disconnect as listeners come and go, instead of staying
			// subscribed to every plugin.
			_valueChangeSource.AnyListenersChanged = OnAnyListenersChanged;
		}

		/// <summary>
		/// Fixed instances stay connected regardless. Otherwise any value or audio-peak listener
		/// registers this binding with the app's index-change list and connects to the currently
		/// resolved plugin. When none remain, it unregisters and disconnects. Also called from the
		/// audio-level Register and Revoke.
		/// </summary>
		void OnAnyListenersChanged()
		{
			if (_isFixedInstance)
				return;

			if (_valueChangeSource.AnyListeners || (_audioPeakListeners!=null && _audioPeakListeners.Count>0))
			{
				ObvolioApp.Instance.RegisterIndexedBindable(this);
				Connect(ResolvePlugin());
			}
			else
			{
				ObvolioApp.Instance.RevokeIndexedBindable(this);
				Disconnect();
			}
		}

		/// <summary>
		/// Called after object indices change, so ResolvePlugin may now yield a different plugin;
		/// Connect and ConnectPeakListener both return early when the target is unchanged.
		/// </summary>
		void IIndexedBindable.OnObjectIndiciesChanged()
		{
			if (_valueChangeSource.AnyListeners)
				Connect(ResolvePlugin());

			if (_audioPeakListeners != null && _audioPeakListeners.Count > 0)
				ConnectPeakListener();
		}

		/// <summary>
		/// Returns at once when already on this plugin, including both null. Otherwise it unhooks
		/// the old plugin, hooks the new one, then polls so listeners see the new plugin's values,
		/// or the null defaults, right away.
		/// </summary>
		protected void Connect(Plugin plugin)
		{
			if (_connectedPlugin == plugin)
				return;

			Disconnect();

			if (plugin != null)
			{
				_connectedPlugin = plugin;
				_connectedPlugin.ParameterChanged += OnPluginParameterChanged;
				// A display update triggers a full poll of every tracked property rather than a
				// single ID.
				_connectedPlugin.UpdateDisplay += DetectAndFireChanges;
			}

			DetectAndFireChanges();
		}

		protected void Disconnect()
		{
			// Previous-value caches are kept, so a later Connect fires only for values differing
			// from the last reading.
			if (_connectedPlugin != null)
			{
				_connectedPlugin.ParameterChanged -= OnPluginParameterChanged;
				_connectedPlugin.UpdateDisplay -= DetectAndFireChanges;
				_connectedPlugin = null;
			}
		}

		protected void InitFixedInstance()
		{
			_isFixedInstance = true;
			Connect(ResolvePlugin());
		}

		/// <summary>
		/// Cache first, then fire, so the next poll does not report the same value again; a
		/// parameter with Id 5 fires point 1005.
		/// </summary>
		void OnPluginParameterChanged(PluginParameter pparam)
		{
			_prevParamValues[pparam.Id] = pparam.Value;
			_valueChangeSource.Fire((long)ID.ParamBase + pparam.Id);
		}

		abstract protected Plugin ResolvePlugin();

		// Detect changes to runtime plugin properties and fire the change event
		void DetectAndFireChanges()
		{
			// Reads from ResolvePlugin rather than _connectedPlugin; with no plugin every property
			// reads as Unloaded, false, 0 or an empty string.
			var plugin = ResolvePlugin();

			// Check run mode, fire Running and Suspended which can then pull the real value if needed
			var newRunMode = plugin != null ? plugin.RunMode : RunMode.Unloaded;
			if (_prevRunMode != newRunMode)
			{
				var oldRunMode = _prevRunMode;
				_prevRunMode = newRunMode;

				// Fires the derived switch points touched by the transition, e.g. Running to
				// Suspended fires IsRunning, IsSuspended, Suspend and RunMode, while Suspended to
				// Unloaded fires IsSuspended, IsUnloaded and RunMode.
				if (oldRunMode == RunMode.Running || newRunMode == RunMode.Running)
					_valueChangeSource.Fire((long)ID.IsRunning);

				if (oldRunMode == RunMode.Suspended || newRunMode == RunMode.Suspended)
					_valueChangeSource.Fire((long)ID.IsSuspended);

				if (oldRunMode == RunMode.Unloaded || newRunMode == RunMode.Unloaded)
					_valueChangeSource.Fire((long)ID.IsUnloaded);

				// Suspend fires when leaving or entering Running; since old and new differ here,
				// at most one of these two checks fires it.
				if (oldRunMode == RunMode.Running)
					_valueChangeSource.Fire((long)ID.Suspend);

				if (newRunMode == RunMode.Running)
					_valueChangeSource.Fire((long)ID.Suspend);

				_valueChangeSource.Fire((long)ID.RunMode);
			}

			// Check bypass
			var newBypass = plugin != null ? plugin.AudioBypass : false;
			if (!_prevBypass.HasValue || _prevBypass.Value != newBypass)
			{
				_prevBypass = newBypass;
				_valueChangeSource.Fire((long)ID.Bypass);
			}

			// Check solo
			var newSolo = plugin != null ? plugin.Solo : false;
			if (!_prevSolo.HasValue || _prevSolo.Value != newSolo)
			{
				_prevSolo = newSolo;
				_valueChangeSource.Fire((long)ID.Solo);
			}

			// Check solo control
			var newSoloControl = plugin != null ? plugin.SoloControl : false;
			if (!_prevSoloControl.HasValue || _prevSoloControl.Value != newSoloControl)
			{
				_prevSoloControl = newSoloControl;
				_valueChangeSource.Fire((long)ID.SoloControl);
			}

            // Check gain
			var newGain = plugin != null ? plugin.Gain : 0;
			// Floats are compared exactly, so any change at all, however small, fires.
			if (_prevGain != newGain)
			{
				_prevGain = newGain;
				_valueChangeSource.Fire((long)ID.Gain);
			}

            // Check balance
			var newPan = plugin != null ? plugin.PanPosition : 0;
			if (_prevPan != newPan)
			{
				_prevPan = newPan;
				_valueChangeSource.Fire((long)ID.Pan);
			}

            // Check fade
			var newFade = plugin != null ? plugin.FadePosition : 0;
			if (_prevFade != newFade)
			{
				_prevFade = newFade;
				_valueChangeSource.Fire((long)ID.Fade);
			}

			// Check morph position
			var newMorphPosition = plugin != null ? plugin.MorphPosition : 0;
			if (_prevMorphPosition != newMorphPosition)
			{
				_prevMorphPosition = newMorphPosition;
				_valueChangeSource.Fire((long)ID.MorphPosition);
			}

			// Check randomize amount
			var newRandomizeAmount = plugin != null ? plugin.RandomizeAmount : 0;
			if (_prevRandomizeAmount != newRandomizeAmount)
			{
				_prevRandomizeAmount = newRandomizeAmount;
				_valueChangeSource.Fire((long)ID.RandomizeAmount);
			}

			// Check randomize constrinat
			var newRandomizeConstrain = plugin != null ? plugin.ConstrainRandomization : false;
			if (!_prevRandomizeConstrain.HasValue || _prevRandomizeConstrain.Value != newRandomizeConstrain)
			{
				_prevRandomizeConstrain = newRandomizeConstrain;
				_valueChangeSource.Fire((long)ID.RandomizeConstrain);
			}



            // Check dry/wet
			var newWetDry = plugin != null ? plugin.WetDryBalance : 0;
			if (_prevWetDry != newWetDry)
			{
				_prevWetDry = newWetDry;
				_valueChangeSource.Fire((long)ID.WetDry);
			}

            // Check program
			var newPreset = plugin != null ? plugin.SelectedProgram : 0;
			// Both preset points derive from the program number, so one change fires the indexed
			// and the scaled point.
			if (_prevPreset != newPreset)
			{
				_prevPreset = newPreset;
				_valueChangeSource.Fire((long)ID.SelectPresetByProgram);
				_valueChangeSource.Fire((long)ID.SelectPresetScaled);
			}

			// Check program name
			var newPresetName = plugin == null ? "" : plugin.PluginHost == null ? "" : plugin.PluginHost.SelectedProgramName;
			// A plugin without a host reads as an empty preset name, the same as no plugin.
			if (newPresetName != _previousPresetName)
			{
				_previousPresetName = newPresetName;
				_valueChangeSource.Fire((long)ID.SelectedPresetName);
			}

			// Check name
			var newName = plugin != null ? plugin.Name : "";
			if (newName != _previousName)
			{
				_previousName = newName;
				_valueChangeSource.Fire((long)ID.Name);
			}

			// Check notes
			var newNotes = plugin != null ? plugin.UserNotes : "";
			if (newNotes != _previousNotes)
			{
				_previousNotes = newNotes;
				_valueChangeSource.Fire((long)ID.Notes);
			}

			// Check color
			var newColor = plugin != null ? plugin.Color : 0;
			// With no plugin the color reads as value 0, which differs from the initial -1 marker,
			// so the first poll fires.
			if(newColor != _previousColor)
			{
				_previousColor = newColor;
				_valueChangeSource.Fire((long)ID.Color);
			}

			// Check plugin parmaeters
			var pluginHost = plugin?.PluginHost;
			// Only parameters somebody listens to are checked. An active point 1012 looks up
			// parameter 12, and a missing cache entry counts as changed. Parameters the host no
			// longer knows are skipped.
			if (pluginHost != null)
			{
				foreach (var bp in _valueChangeSource.ActiveBindingPointIDs.Where(x => x >= (long)ID.ParamBase))
				{
					var pparam = pluginHost.ParameterById((int)(bp - (long)ID.ParamBase));
					if (pparam != null)
					{
						double lastValue;
						if (!_prevParamValues.TryGetValue(pparam.Id, out lastValue) || lastValue != pparam.Value)
						{
							OnPluginParameterChanged(pparam);
						}
					}
				}
			}
		}

		IBindingClass IBindable.Class
		{
			// Class, display name and picker title come from the subclass or fixed text; none of
			// them need a connected plugin.
			get { return GetBindingClass(); }
		}

		string IBindable.DisplayName
		{
			get { return GetDisplayName(); }
		}

		public BindingValueChangeSource ValueChangeSource
		{
			get 
			{ 
				return _valueChangeSource; 
			}
		}

		string IBindable.GetBindingPointPickerTitle(bool target)
		{
			return Translation.T("Control");
		}

		/// <summary>
		/// Points shared by both directions are always listed; write-only actions are listed only
		/// for targets and read-only status only for sources. The preset index and scaled IDs
		/// therefore appear twice, under different names, when both are requested.
		/// </summary>
		IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
		{
			yield return new BindingPoint((long)ID.Suspend, "suspend", Translation.T("Resume/Suspend"), BindingPointKind.Switch);
			yield return new BindingPoint((long)ID.Bypass, "bypass", Translation.T("Bypass"), BindingPointKind.Switch);
			yield return new BindingPoint((long)ID.Solo, "solo", Translation.T("Solo"), BindingPointKind.Switch);

			if (targets)
			{
				yield return new BindingPoint((long)ID.SoloExclusive, "soloExclusive", Translation.T("Solo Exclusive"), BindingPointKind.Switch);
			}

			yield return new BindingPoint((long)ID.SoloControl, "soloControl", Translation.T("Solo Control"), BindingPointKind.Switch);


            yield return new BindingPoint((long)ID.Gain, "gain", Translation.T("Gain"), BindingPointKind.Gain);
			yield return new BindingPoint((long)ID.WetDry, "wetDry", Translation.T("Wet/Dry"), BindingPointKind.Continuous);
			yield return new BindingPoint((long)ID.Pan, "pan", Translation.T("Pan"), BindingPointKind.Continuous);
			yield return new BindingPoint((long)ID.Fade, "fade", Translation.T("Fade"), BindingPointKind.Continuous);
			yield return new BindingPoint((long)ID.MorphPosition, "morphPosition", Translation.T("Morph Position"), BindingPointKind.Continuous);
			yield return new BindingPoint((long)ID.RandomizeAmount, "randomizeAmount", Translation.T("Randomize Limit"), BindingPointKind.Continuous);
			yield return new BindingPoint((long)ID.RandomizeConstrain, "randomizeConstrain", Translation.T("Constrained Randomization"), BindingPointKind.Switch);

			if (targets)
			{
				yield return new BindingPoint((long)ID.Randomize, "randomize", Translation.T("Randomize"), BindingPointKind.Momentary);

				yield return new BindingPoint((long)ID.NextPreset, "nextPreset", Translation.T("Next Preset"), BindingPointKind.Momentary);
				yield return new BindingPoint((long)ID.PreviousPreset, "previousPreset", Translation.T("Previous Preset"), BindingPointKind.Momentary);
				yield return new BindingPoint((long)ID.SelectSpecificPreset, "selectSpecificPreset", Translation.T("Select Specific Preset"), BindingPointKind.Momentary) { ParameterKind = BindingPointParameterKind.IntegerWithParameters };
				yield return new BindingPoint((long)ID.SelectPresetScaled, "selectPresetScaled", Translation.T("Select Preset Scaled"), BindingPointKind.Continuous);
				yield return new BindingPoint((long)ID.SelectPresetByProgram, "selectPresetByProgram", Translation.T("Select Preset Indexed"), BindingPointKind.Program);

				yield return new BindingPoint((long)ID.ShowGuiEditor, "showGuiEditor", Translation.T("Show GUI Editor"), BindingPointKind.Switch);
				yield return new BindingPoint((long)ID.ShowParametersEditor, "showParametersEditor", Translation.T("Show Parameters Editor"), BindingPointKind.Switch);

				yield return new BindingPoint((long)ID.LearnKeyRange, "learnKeyRange", Translation.T("Learn Key Range"), BindingPointKind.Momentary) { ParameterKind = BindingPointParameterKind.IntegerWithParameters };
				yield return new BindingPoint((long)ID.ClearKeyRange, "clearKeyRange", Translation.T("Clear Key Range"), BindingPointKind.Momentary) { ParameterKind = BindingPointParameterKind.IntegerWithParameters };
				yield return new BindingPoint((long)ID.LearnTranspose, "learnTranspose", Translation.T("Learn Transpose"), BindingPointKind.Momentary) { ParameterKind = BindingPointParameterKind.IntegerWithParameters };
				yield return new BindingPoint((long)ID.ClearTranspose, "clearTranspose", Translation.T("Clear Transpose"), BindingPointKind.Momentary) { ParameterKind = BindingPointParameterKind.IntegerWithParameters };
			}

			if (sources)
			{
				// Same IDs as the target preset points but named as readings, so one number serves
				// both directions.
				yield return new BindingPoint((long)ID.SelectPresetByProgram, "selectedPresetIndex", Translation.T("Selected Preset Index"), BindingPointKind.Program);
				yield return new BindingPoint((long)ID.SelectPresetScaled, "selectedPresetScaled", Translation.T("Selected Preset Scaled"), BindingPointKind.Continuous);
				yield return new BindingPoint((long)ID.SelectedPresetName, "selectedPresetName", Translation.T("Selected Preset Name"), BindingPointKind.String);
				yield return new BindingPoint((long)ID.IsRunning, "isRunning", Translation.T("Is Running"), BindingPointKind.Switch);
				yield return new BindingPoint((long)ID.IsSuspended, "isSuspended", Translation.T("Is Suspended"), BindingPointKind.Switch);
				yield return new BindingPoint((long)ID.IsUnloaded, "isUnloaded", Translation.T("Is Unloaded"), BindingPointKind.Switch);
				yield return new BindingPoint((long)ID.RunMode, "runMode", Translation.T("Run Mode"), BindingPointKind.Enumeration);
				// Audio level is an event point: its values arrive through IBindableEventSource,
				// not the value change source.
				yield return new BindingPoint((long)ID.AudioLevel, "audioLevel", Translation.T("Audio Level"), BindingPointKind.GainSourceOnly) { IsEvent = true };
			}

			yield return new BindingPoint((long)ID.Name, "name", Translation.T("Name"), BindingPointKind.String);
			yield return new BindingPoint((long)ID.Notes, "notes", Translation.T("Comments"), BindingPointKind.String);
			yield return new BindingPoint((long)ID.Color, "color", Translation.T("Color"), BindingPointKind.Enumeration);

			// Per-parameter points are offered only for fixed instances; a parameter Id 3 named
			// Cutoff yields ID 1003, name "param3", label "3: Cutoff".
			if (_isFixedInstance)
			{
				var ph = ResolvePlugin()?.PluginHost;
				if (ph != null)
				{
					for (int i = 0; i < ph.ParameterCount; i++)
					{
						var param = ph.ParameterByIndex(i);
						yield return new BindingPoint((long)ID.ParamBase + param.Id, "param" + param.Id, param.Id + ": " + param.Name, BindingPointKind.Continuous);
					}
				}
			}
		}

		/// <summary>
		/// Does nothing without a plugin. Parameter points set the host value and call FireChange.
		/// IDs with no case below, such as IsRunning or Name, are ignored. param carries the choice
		/// made through GetParameters.
		/// </summary>
		void IBindableValue.SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			var plugin = ResolvePlugin();
			if (plugin == null)
				return;

			// Is it a plugin parameter?
			var ph = plugin?.PluginHost;
			if (bindingPoint >= (long)ID.ParamBase)
			{
				if (ph == null)
					return;

				long pindex = bindingPoint - (long)ID.ParamBase;
				var pparam = ph.ParameterById((int)pindex);
				if (pparam != null)
				{
					pparam.Value = value;
					pparam.FireChange();
				}
				return;
			}

			switch ((ID)bindingPoint)
			{
				case ID.Suspend:
					// Switch on suspends the plugin, switch off resumes it.
					plugin.RunMode = Binding.ResolveSwitch(value) ? RunMode.Suspended : RunMode.Running;
					break;

				case ID.Bypass:
					plugin.AudioBypass = Binding.ResolveSwitch(value);
					break;

				case ID.Solo:
					plugin.Solo = Binding.ResolveSwitch(value);
					break;

				case ID.SoloExclusive:
					// Exclusive solo goes through the owner, which receives the plugin and the
					// switch state.
					plugin.Owner.SetSoloExclusive(plugin, Binding.ResolveSwitch(value));
					break;

				case ID.SoloControl:
					plugin.SoloControl = Binding.ResolveSwitch(value);
					break;

				case ID.SelectSpecificPreset:
					{
						if (ph == null || ph.ProgramCount < 1)
							break;
						
						// param is a zero-based preset index; values outside the host's program
						// count are ignored.
						if (param >= 0 && param < ph.ProgramCount)
							ph.SelectedProgram = param;
					}
					break;

				case ID.SelectPresetScaled:
					{
						if (ph == null || ph.ProgramCount < 1)
							break;

						// Maps 0..1 onto program indices with rounding: with 5 programs, 0.6 gives
						// 4*0.6+0.49 = 2.89, index 2, and 0.63 gives 3.01, index 3.
						int index = (int)(((ph.ProgramCount - 1) * value) + 0.49);
						ph.SelectedProgram = index;
						break;
					}

				case ID.SelectPresetByProgram:
					{
						if (ph == null)
							break;

						// The value is truncated to an index and ignored when outside the program
						// range.
						int index = (int)value;
						if (index >= 0 && index < ph.ProgramCount)
							ph.SelectedProgram = index;
					}
					break;

				case ID.NextPreset:
					if (plugin != null)
						plugin.NextPreset(1);
					break;

				case ID.PreviousPreset:
					if (plugin != null)
						plugin.NextPreset(-1);
					break;

				case ID.Gain:
					plugin.Gain = value;
					break;

				case ID.WetDry:
					plugin.WetDryBalance = value;
					break;

				case ID.Pan:
					plugin.PanPosition = value;
					break;

				case ID.Fade:
					plugin.FadePosition = value;
					break;

				case ID.MorphPosition:
					plugin.MorphPosition = value;
					break;

				case ID.RandomizeAmount:
					plugin.RandomizeAmount = value;
					break;

				case ID.RandomizeConstrain:
					plugin.ConstrainRandomization = Binding.ResolveSwitch(value);
					break;

				case ID.Randomize:
					plugin.Randomize();
					break;

				case ID.ShowGuiEditor:
					if (Binding.ResolveSwitch(value))
						ObvolioApp.Instance.OpenPluginEditor(plugin, false, null, true);
					else
						plugin.CloseGuiEditor();
					break;

				case ID.ShowParametersEditor:
					if (Binding.ResolveSwitch(value))
						ObvolioApp.Instance.OpenPluginEditor(plugin, true, null, true);
					else
						plugin.CloseParameterEditor();
					break;

				case ID.Color:
					// Accepts 0 through 15 inclusive and truncates, so 3.7 sets color 3.
					if (value >= 0 && value <= 15)
					{
						plugin.Color = (BasicColor)(int)value;
					}
					break;

				case ID.LearnKeyRange:
					{
						// param picks a MIDI route; GetMidiRoute returns null for out-of-range or
						// disabled routes, and then nothing happens.
						var route = GetMidiRoute(param);
						if (route != null)
						{
							MidiRoute.LearnKeyRange.Invoke(route);
						}
					}
					break;

				case ID.ClearKeyRange:
					{
						var route = GetMidiRoute(param);
						if (route != null)
						{
							// Clearing restores the full MIDI note range 0 to 127.
							route.KeyRangeMin = 0;
							route.KeyRangeMax = 127;
						}
					}
					break;

				case ID.LearnTranspose:
					{
						var route = GetMidiRoute(param);
						if (route != null)
						{
							MidiRoute.LearnTranspose.Invoke(route);
						}
					}
					break;

				case ID.ClearTranspose:
					{
						var route = GetMidiRoute(param);
						if (route != null)
						{
							// Clearing sets the route's transpose back to zero.
							route.Transpose = 0;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Lists the owner's source routes for this plugin, keeps only MidiRoute entries and
		/// indexes them by param, so param 1 is the second MIDI route. Out-of-range indices,
		/// disabled routes or no plugin give null.
		/// </summary>
		MidiRoute GetMidiRoute(int param)
		{
			var plugin = ResolvePlugin();
			if (plugin == null)
				return null;

			var midiRoutes = plugin.Owner.FindSourceRoutesForObject(plugin).OfType<MidiRoute>().ToList();
			if (param < 0 || param >= midiRoutes.Count)
				return null;

			var r = midiRoutes[param];
			if (!r.Enabled)
				return null;

			return r;
		}

		/// <summary>
		/// Returns 0 without a plugin and the host value as a float for parameter points. Switch
		/// points read 1 or 0. IDs without a case here, such as Name, Notes or the momentary
		/// actions, throw NotImplementedException.
		/// </summary>
		public float GetBindableValue(long bindingPoint)
		{
			var plugin = ResolvePlugin();
			if (plugin == null)
				return 0;

			// Is it a plugin parameter?
			var ph = plugin?.PluginHost;
			if (bindingPoint >= (long)ID.ParamBase)
			{
				if (ph == null)
					return 0;

				long pindex = bindingPoint - (long)ID.ParamBase;
				var pparam = ph.ParameterById((int)pindex);
				if (pparam != null)
				{
					return (float)pparam.Value;
				}
				return 0;
			}

			// Preset readings go through the plugin's IObjectWithPresets view, while the setters
			// above go through PluginHost programs.
			var pr = plugin as IObjectWithPresets;

			switch ((ID)bindingPoint)
			{
				case ID.ShowGuiEditor:
					return plugin.IsGuiEditorOpen ? 1.0f : 0.0f;

				case ID.ShowParametersEditor:
					return plugin.IsParameterEditorOpen ? 1.0f : 0.0f;

				// Suspend reads as on while suspended, matching how the setter maps on to
				// Suspended.
				case ID.Suspend:
				case ID.IsSuspended:
					return plugin.RunMode == RunMode.Suspended ? 1.0f : 0.0f;

				case ID.Solo:
				case ID.SoloExclusive:
					return plugin.Solo ? 1.0f : 0.0f;

				case ID.SoloControl:
					return plugin.SoloControl ? 1.0f : 0.0f;

				case ID.IsRunning:
					return plugin.RunMode == RunMode.Running ? 1.0f : 0.0f;

				case ID.IsUnloaded:
					return plugin.RunMode == RunMode.Unloaded ? 1.0f : 0.0f;
				
				case ID.RunMode:
					return (int)plugin.RunMode;

				case ID.Bypass:
					if (plugin != null)
						return plugin.AudioBypass ? 1.0f : 0.0f;
					break;

				case ID.Gain:
					return plugin.Gain;

				case ID.WetDry:
					return plugin.WetDryBalance;

				case ID.Pan:
					return plugin.PanPosition;

				case ID.Fade:
					return plugin.FadePosition;

				case ID.MorphPosition:
					return plugin.MorphPosition;

				case ID.RandomizeConstrain:
					return plugin.ConstrainRandomization ? 1.0f : 0.0f;

				case ID.RandomizeAmount:
					return plugin.RandomizeAmount;

				case ID.SelectPresetScaled:
					return Binding.SafeNormalize(pr.SelectedPreset, pr.PresetCount);

				case ID.SelectPresetByProgram:
					return pr.SelectedPreset;

				case ID.Color:
					return (int)plugin.Color;
			}

			throw new NotImplementedException("Plugin::GetBindableValue()");
		}

		/// <summary>
		/// Returns strings for name, notes and the selected preset name, an empty string without a
		/// plugin, and throws for any other ID.
		/// </summary>
		object IBindableObjectValue.GetBindableObjectValue(long bindingPoint)
		{
			var plugin = ResolvePlugin();
			if (plugin == null)
				return "";

			var ph = plugin?.PluginHost;
			switch ((ID)bindingPoint)
			{
				case ID.Name:
					return plugin.Name;

				case ID.Notes:
					return plugin.UserNotes;

				case ID.SelectedPresetName:
					if (ph != null)
						return ph.SelectedProgramName;
					return "";
			}

			throw new NotImplementedException("RackHost::GetBindableObjectValue()");
		}



		/// <summary>
		/// Needs no plugin. Parameter points are always 0..1. IDs without a case, including Gain
		/// and the switch points, throw.
		/// </summary>
		public VariableRange GetBindableRange(long bindingPoint)
		{
			// Is it a plugin parameter? (these are all continuous 0...1)
			if (bindingPoint >= (long)ID.ParamBase)
			{
				return new VariableRange(0, 1);
			}

			// Return range
			switch ((ID)bindingPoint)
			{
				case ID.RunMode:
					return new VariableRange(0, 2);

				case ID.WetDry:
					return new VariableRange(0, 1);

				case ID.Pan:
					return new VariableRange(-1, 1);

				case ID.Fade:
					return new VariableRange(-1, 1);

				case ID.MorphPosition:
					return new VariableRange(0, 1);

				case ID.RandomizeAmount:
					return new VariableRange(0, 1);


				case ID.SelectPresetScaled:
					return new VariableRange(0, 1);

				case ID.Color:
					return new VariableRange(0, 14);
			}

			throw new NotImplementedException("Plugin::GetRange");
		}

		/// <summary>
		/// Each call builds a fresh chooser that captures the plugin's host as resolved at that
		/// moment; other points have no parameters and get null.
		/// </summary>
		IBindableParameters IBindableWithParameters.GetParameters(long bindingPoint)
		{
			// Plugins support parameters on selected preset
			if (bindingPoint == (long)ID.SelectSpecificPreset)
				return new PluginPresetParameters(ResolvePlugin());

			if (bindingPoint == (long)ID.LearnKeyRange || bindingPoint == (long)ID.ClearKeyRange ||
				bindingPoint == (long)ID.LearnTranspose || bindingPoint == (long)ID.ClearTranspose)
				return new PluginRouteNumberParameters(ResolvePlugin());

			return null;
		}

		/// <summary>
		/// Chooser for zero-based preset indices displayed one-based; without a host it offers 128
		/// entries, 0 to 127.
		/// </summary>
		class PluginPresetParameters : IBindableParametersPopup, IBindableParameters
		{
			PluginHost _pluginHost;

			public PluginPresetParameters(Plugin plugin)
			{
				_pluginHost = plugin == null ? null : plugin.PluginHost;
			}

			string IBindableParametersPopup.ParameterPopupTitle
			{
				get { return Translation.T("Choose Preset"); }
			}

			IEnumerable<int> IBindableParametersPopup.EnumParameters()
			{
				if (_pluginHost == null)
					return Enumerable.Range(0, 128);
				else
					return Enumerable.Range(0, _pluginHost.ProgramCount);
			}

			string IBindableParameters.FormatParameter(int param)
			{
				return string.Format("Preset {0}", param + 1);
			}

			string IBindableParametersPopup.FormatParameterTransient(int param)
			{
				if (_pluginHost != null)
				{
					// Popup label pairs the one-based number with the host's program name, e.g.
					// index 0 shows as "1: " plus that name.
					return string.Format("{0}: {1}", param + 1, _pluginHost.GetProgramName(param));
				}

				return string.Format("{0}", param + 1);
			}

			int IBindableParameters.ParseParameter(string str)
			{
				int param;
				// Accepts "1" to "128" and returns 0 to 127 whatever the host's actual program
				// count; anything else throws FormatException.
				if (int.TryParse(str, out param) && param >= 1 && param <= 128)
					return param - 1;
				throw new FormatException(Translation.T("Invalid parameter"));
			}
		}

		/// <summary>
		/// Chooser for MIDI route numbers 0 to 3, shown as "MIDI Route #1" to "#4" through the
		/// translated format.
		/// </summary>
		class PluginRouteNumberParameters : IBindableParametersPopup, IBindableParameters
		{
			PluginHost _pluginHost;

			public PluginRouteNumberParameters(Plugin plugin)
			{
				_pluginHost = plugin == null ? null : plugin.PluginHost;
			}

			string IBindableParametersPopup.ParameterPopupTitle
			{
				get { return Translation.T("Choose MIDI Route Number"); }
			}

			IEnumerable<int> IBindableParametersPopup.EnumParameters()
			{
				return Enumerable.Range(0, 4);
			}

			string IBindableParameters.FormatParameter(int param)
			{
				return string.Format(Translation.T("MIDI Route #{0}"), param + 1);
			}

			string IBindableParametersPopup.FormatParameterTransient(int param)
			{
				return string.Format(Translation.T("MIDI Route #{0}"), param + 1);
			}

			int IBindableParameters.ParseParameter(string str)
			{
				// Input must start with the translated prefix, otherwise route 0 is returned
				// without error. "MIDI Route #3" gives 2, and "MIDI Route #9" throws.
				string t = Translation.T("MIDI Route #");
				if (!str.StartsWith(t))
					return 0;
				str = str.Substring(t.Length);
				int param;
				if (int.TryParse(str, out param) && param >= 1 && param <= 4)
					return param - 1;
				throw new FormatException(Translation.T("Invalid parameter"));
			}
		}

		abstract protected IBindingClass GetBindingClass();
		abstract protected string GetDisplayName();

		/// <summary>
		/// Returns early when the resolved peak source is unchanged; otherwise revokes any old
		/// registration first so the manager holds at most this one source for the binding.
		/// </summary>
		void ConnectPeakListener()
		{
			var peaks = ResolvePlugin()?.AudioPeaks;
			if (peaks == _connectedPeaks)
				return;

			DisconnectPeakListener();

			_connectedPeaks = peaks;
			if (_connectedPeaks != null)
				ObvolioApp.Instance.AudioPeakBindingsManager.Register(_connectedPeaks, this);
		}

		void DisconnectPeakListener()
		{
			// Revokes from the manager even when nothing was registered.
			ObvolioApp.Instance.AudioPeakBindingsManager.Revoke(this);
			_connectedPeaks = null;
		}

		/// <summary>
		/// Created on the first audio-level registration and null until then.
		/// </summary>
		List<IBindableEventListener> _audioPeakListeners;
		IAudioPeaks _connectedPeaks;

		/// <summary>
		/// Only AudioLevel is accepted and other IDs are ignored. The first listener connects the
		/// peak source and re-runs the listener check so index changes will reconnect it.
		/// </summary>
		void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
		{
			switch((ID)bindingPoint)
			{
				case ID.AudioLevel:
					if (_audioPeakListeners == null)
						_audioPeakListeners = new List<IBindableEventListener>();
					_audioPeakListeners.Add(listener);
					if (_audioPeakListeners.Count == 1)
					{
						ConnectPeakListener();
						OnAnyListenersChanged();
					}
					break;
			}
		}

		/// <summary>
		/// Removing the last listener stops peak delivery and re-runs the listener check, which may
		/// disconnect the whole binding.
		/// </summary>
		void IBindableEventSource.Revoke(IBindableEventListener listener)
		{
			if (_audioPeakListeners == null)
				return;

			_audioPeakListeners.Remove(listener);
			if(_audioPeakListeners.Count == 0)
			{
				DisconnectPeakListener();
				OnAnyListenersChanged();
			}
		}

		/// <summary>
		/// Forwards each peak value to every registered listener in registration order.
		/// </summary>
		void IAudioPeakBindingListener.OnAudioPeakChanged(float value)
		{
			for (int i = 0; i < _audioPeakListeners.Count; i++)
				_audioPeakListeners[i].OnInvokeBinding(value);
		}
	}
}
