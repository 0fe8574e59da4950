/*
 * Exposes the current song's metronome settings and the tempo indicator's flash switches as
 * bindable values, each keyed by a member of the ID enum. SetBindableValue maps each incoming
 * write to one of these: a metronome property, a step or pick in the application's preset lists,
 * the tap tempo detector, or the tempo indicator. GetBindableValue and GetBindableRange answer
 * reads and range queries for the same ids. The constructor follows song changes and re-hooks the
 * song metronome's tempo, time signature and sounds events, so changes made elsewhere are reported
 * through the value change source. The cached _prev fields make sounds and flash events fire only
 * for the values that really changed.
 */
using Obvolio.Racks;
using Obvolio.Utils;
using System;
using System.Collections.Generic;

namespace Obvolio.Bindable
{
	public class Metronome : IBindingClass, IBindableValue, IBindableValueChangeSource
	{
		/// <summary>
		/// Each member's numeric value is cast to long and used as the binding point id in
		/// GetBindingPoints, in Fire and in every switch, so reordering members changes those ids.
		/// </summary>
		public enum ID
		{
			EnableSounds,
			NextTimeSignaturePreset,
			PreviousTimeSignaturePreset,
			SelectTimeSignaturePreset,
			NextTempoPreset,
			PreviousTempoPreset,
			SelectTempoPreset,
			IncreaseTempo,
			DecreaseTempo,
			Tempo,
			Volume,
			TapTempoDirect,
			SelectTempoPresetIndexed,
			SelectTimeSignaturePresetIndexed,
            TimeSignatureNumerator,
            TimeSignatureDenominator,
            TimeSignatureDenominator2Power,
			EnableTempoFlash,
			FlashTempoWhenStopped,
			MeasureBeatBalance,
		}

		/// <summary>
		/// Starts at 1, the gain OnSoundsChanged assumes when there is no song, so a song whose
		/// gain is 1 raises no Volume event when it is first hooked; the other caches likewise
		/// start at the no-song defaults false and 0.
		/// </summary>
		private float _prevGain = 1;
		private bool _prevEnableTempoFlash;
		private bool _prevFlashTempoWhenStopped;
		private bool _prevEnabled;
		private float _prevMeasureBeatBalance;

		/// <summary>
		/// Subscribes to song changes before hooking the current song, so no later switch is
		/// missed. The flash caches are seeded from the indicator, so the first flash event fires
		/// only for settings that changed after construction.
		/// </summary>
		public Metronome(ObvolioApp owner)
		{
			_application = owner;
			_application.SongChanged += new Action<Song>(OnSongChanged);

			if (_application.TempoIndicator != null)
			{
				_application.TempoIndicator.FlashSettingsChanged += DetectFlashSettingsChanged;
				_prevEnableTempoFlash = _application.TempoIndicator.EnableFlashing;
				_prevFlashTempoWhenStopped = _application.TempoIndicator.FlashTempoWhenStopped;
			}

			// A null old song skips the unhook step and only attaches to, and publishes, whatever
			// song is already loaded.
			OnSongChanged(null);
		}

		/// <summary>
		/// The indicator raises one event for both settings; comparing each with its cached value
		/// splits it into a Fire for each setting that differs, and none if neither does. This
		/// handler is only attached when an indicator existed at construction.
		/// </summary>
		void DetectFlashSettingsChanged()
		{
			if (_prevFlashTempoWhenStopped != _application.TempoIndicator.FlashTempoWhenStopped)
			{
				_prevFlashTempoWhenStopped = _application.TempoIndicator.FlashTempoWhenStopped;
				_valueChangeSource.Fire((long)ID.FlashTempoWhenStopped);
			}

			if (_prevEnableTempoFlash != _application.TempoIndicator.EnableFlashing)
			{
				_prevEnableTempoFlash = _application.TempoIndicator.EnableFlashing;
				_valueChangeSource.Fire((long)ID.EnableTempoFlash);
            }
		}

		/// <summary>
		/// The old song arrives as the argument, while the new one is read from the application.
		/// Unhooking first stops a replaced song's metronome from firing into these bindings.
		/// </summary>
		void OnSongChanged(Song oldSong)
		{
			if (oldSong != null)
			{
                oldSong.Metronome.TempoChanged -= OnTempoChanged;
                oldSong.Metronome.TimeSignatureChanged -= OnTimeSignatureChanged;
                oldSong.Metronome.SoundsChanged -= OnSoundsChanged;
			}

			var newSong = _application.Song;
			if (newSong != null)
			{
                newSong.Metronome.TempoChanged += OnTempoChanged;
                newSong.Metronome.TimeSignatureChanged += OnTimeSignatureChanged;
                newSong.Metronome.SoundsChanged += OnSoundsChanged;

				// Publishing right after hooking pushes the new song's values out: tempo and time
				// signature fire unconditionally, sounds only where they differ from the cache.
				OnTempoChanged();
				OnTimeSignatureChanged();
				OnSoundsChanged();
			}
		}

		void OnTempoChanged()
		{
			_valueChangeSource.Fire((long)ID.Tempo);
        }

		void OnTimeSignatureChanged()
		{
			// One time signature change affects all three signature views, so each of them is
			// fired.
			_valueChangeSource.Fire((long)ID.TimeSignatureNumerator);
            _valueChangeSource.Fire((long)ID.TimeSignatureDenominator);
            _valueChangeSource.Fire((long)ID.TimeSignatureDenominator2Power);
		}

		void OnSoundsChanged()
		{
            var song = _application.Song;
            // With no song the defaults are gain 1, sounds off and balance 0; comparison with the
            // caches below uses exact float equality.
            float gain = song == null ? 1.0f : song.Metronome.SoundsGain;
            bool enabled = song == null ? false : song.Metronome.SoundsEnabled;
            float measureBeatBalance = song == null ? 0.0f : song.Metronome.SoundsMeasureBeatBalance;
			if (gain != _prevGain)
			{
				_prevGain = gain;
				_valueChangeSource.Fire((long)ID.Volume);
			}

			if (enabled != _prevEnabled)
			{
				_prevEnabled = enabled;
				_valueChangeSource.Fire((long)ID.EnableSounds);
			}

			if (measureBeatBalance != _prevMeasureBeatBalance)
			{
				_prevMeasureBeatBalance = measureBeatBalance;
				_valueChangeSource.Fire((long)ID.MeasureBeatBalance);
			}
		}

		/// <summary>
		/// Direction +1 or -1 moves through the presets and wraps at both ends; with 4 presets, +1
		/// from index 3 gives 0 and -1 from 0 gives 3. IndexOf returns -1 for a signature not in
		/// the list, so +1 lands on the first preset and -1 gives -2, which wraps to the last.
		/// Reads the song's metronome before the null check on presets, so it relies on
		/// SetBindableValue having checked the song.
		/// </summary>
		void NextTimeSignaturePreset(int direction)
		{
			var metronome = _application.Song.Metronome;

			var presets = _application.ProvideTimeSignaturePresets();
			if (presets == null)
				return;

			var newIndex = presets.IndexOf(metronome.TimeSignature) + direction;
			if (newIndex >= presets.Count)
				newIndex = 0;

			if (newIndex < 0)
				newIndex = presets.Count - 1;

			// Guards the empty list: +1 yields 0, and -1 yields -2, which becomes -1; both fail
			// here and nothing is set.
			if (newIndex >= 0 && newIndex < presets.Count)
			{
				metronome.TimeSignature = presets[newIndex];
			}
		}

		/// <summary>
		/// Linear scan for the preset nearest the tempo. The comparison is strict, so on a tie the
		/// earlier index wins, and an empty list returns -1. With presets 60, 90, 120 and tempo
		/// 100, the errors are 40, 10 and 20, giving index 1.
		/// </summary>
		int IndexOfClosest(List<double> presets, double tempo)
		{
			int closestIndex = -1;
			double closestError = double.MaxValue;
			for (int i=0; i<presets.Count; i++)
			{
				var error = Math.Abs(presets[i] - tempo);
				if (error < closestError)
				{
					closestIndex = i;
					closestError = error;
				}
			}
			return closestIndex;
		}

		/// <summary>
		/// Steps from the nearest preset, so a tempo between presets still moves; the wrapping
		/// matches the time signature version. With 60, 90, 120 and tempo 100, the nearest is 90,
		/// so next gives 120 and previous gives 60.
		/// </summary>
		void NextTempoPreset(int direction)
		{
            var metronome = _application.Song.Metronome;

			var presets = _application.ProvideTempoPresets();
			if (presets == null)
				return;

			var newIndex = IndexOfClosest(presets, metronome.Tempo) + direction;
			if (newIndex >= presets.Count)
				newIndex = 0;

			if (newIndex < 0)
				newIndex = presets.Count - 1;

			if (newIndex >= 0 && newIndex < presets.Count)
			{
				metronome.Tempo = presets[newIndex];
			}
		}

		/// <summary>
		/// Does nothing without a song, and ids with no case fall through with no effect. timeStamp
		/// is read only by tap tempo.
		/// </summary>
		public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			if (_application.Song == null)
				return;

			var metronome = _application.Song.Metronome;

			switch ((ID)bindingPoint)
			{
				case ID.EnableSounds:
					metronome.SoundsEnabled = Binding.ResolveSwitch(value);
					break;

				case ID.NextTimeSignaturePreset:
					NextTimeSignaturePreset(1);
					break;

				case ID.PreviousTimeSignaturePreset:
					NextTimeSignaturePreset(-1);
					break;

				case ID.SelectTimeSignaturePreset:
				{
					var presets = _application.ProvideTimeSignaturePresets();
					if (presets == null || presets.Count < 1)
						break;
					// Maps a 0..1 value across the list with rounding: with 5 presets, 0.6 gives
					// 4*0.6+0.49 = 2.89, index 2, and 0.63 gives 3.01, index 3. The value is
					// expected in the 0..1 range GetBindableRange reports.
					metronome.TimeSignature = presets[(int)(((presets.Count - 1) * value) + 0.49f)];
					break;
				}

				case ID.SelectTimeSignaturePresetIndexed:
				{
					// The value is truncated to an index; a missing list or an index outside it
					// leaves the signature unchanged.
					int index = (int)value;
					var presets = _application.ProvideTimeSignaturePresets();
					if (presets == null || index < 0 || index >= presets.Count)
						break;
					metronome.TimeSignature = presets[index];
					break;
				}

				case ID.NextTempoPreset:
					NextTempoPreset(1);
					break;

				case ID.PreviousTempoPreset:
					NextTempoPreset(-1);
					break;

				case ID.SelectTempoPreset:
				{
					var presets = _application.ProvideTempoPresets();
					if (presets == null || presets.Count < 1)
						break;
					metronome.Tempo = presets[(int)(((presets.Count - 1) * value) + 0.49f)];
					break;
				}

				case ID.SelectTempoPresetIndexed:
				{
					int index = (int)value;
					var presets = _application.ProvideTempoPresets();
					if (presets == null || index < 0 || index >= presets.Count)
						break;
					metronome.Tempo = presets[index];
					break;
				}

				case ID.DecreaseTempo:
					// Steps one BPM and rounds to a whole number, so 120.4 becomes 119; stepping
					// stops at 30 going down and 300 going up.
					if (metronome.Tempo > 30)
						metronome.Tempo = Math.Round(metronome.Tempo - 1);
					break;

				case ID.IncreaseTempo:
					if (metronome.Tempo < 300)
						metronome.Tempo = Math.Round(metronome.Tempo + 1);
					break;

				case ID.Tempo:
					// Kept to one decimal place, so 120.46 becomes 120.5.
					metronome.Tempo = Math.Round(value, 1);
					break;

				case ID.TimeSignatureNumerator:
					// Adding 0.49 before truncating rounds to nearest, so 3.6 gives 4; the result
					// is clamped to 2..12 and the current denominator is kept.
					var numerator = (int)(value + 0.49f);
					if (numerator < 2)
						numerator = 2;
					if (numerator > 12)
						numerator = 12;
					metronome.TimeSignature = new TimeSignature(numerator, metronome.TimeSignature.Denominator);
					break;

				case ID.TimeSignatureDenominator:
					var denominator = (int)(value + 0.49f);
					// Only powers of two from 1 to 32 are accepted; anything else, such as 3, is
					// ignored rather than clamped.
					if (denominator == 1 || denominator == 2 || denominator == 4 || denominator == 8 || denominator == 16 || denominator == 32)
						metronome.TimeSignature = new TimeSignature(metronome.TimeSignature.Numerator, denominator);
					break;

				case ID.TimeSignatureDenominator2Power:
					// The value is an exponent, clamped to 0..5, and the denominator is 2 to that
					// power, so 3 gives 8.
					var denominator2Power = (int)(value + 0.49f);
					if (denominator2Power < 0)
						denominator2Power = 0;
					if (denominator2Power > 5)
						denominator2Power = 5;
					metronome.TimeSignature = new TimeSignature(metronome.TimeSignature.Numerator, 1 << denominator2Power);
					break;

				case ID.Volume:
                    // Gain and balance are passed to the metronome as they come, with no clamping
                    // here.
                    metronome.SoundsGain = value;
					break;

				case ID.MeasureBeatBalance:
                    metronome.SoundsMeasureBeatBalance = value;
					break;

				case ID.TapTempoDirect:
				{
					// Uses the application-wide detector through the static instance. The
					// millisecond timestamp is converted to seconds, and tempo is set only once
					// the detector reports one; taps before that only feed it.
					var td = ObvolioApp.Instance.TempoDetector;
					td.Update(timeStamp / 1000.0);
					if (td.HasTempo)
					{
                        metronome.Tempo = td.Tempo;
					}
					break;
				}

				case ID.EnableTempoFlash:
					// Flash settings are ignored when the application has no tempo indicator.
					if (_application.TempoIndicator != null)
					{
						_application.TempoIndicator.EnableFlashing = Binding.ResolveSwitch(value);
					}
					break;

				case ID.FlashTempoWhenStopped:
					if (_application.TempoIndicator != null)
					{
						_application.TempoIndicator.FlashTempoWhenStopped = Binding.ResolveSwitch(value);
					}
					break;

			}
		}

		/// <summary>
		/// Returns 0 for every id while there is no song, including the flash switches that do not
		/// depend on it.
		/// </summary>
		public float GetBindableValue(long bindingPoint)
		{
			if (_application.Song == null)
				return 0;

			var metronome = _application.Song.Metronome;

			switch ((ID)bindingPoint)
			{
				case ID.Volume:
                    return metronome.SoundsGain;

				case ID.MeasureBeatBalance:
                    return metronome.SoundsMeasureBeatBalance;

				case ID.EnableSounds:
                    return metronome.SoundsEnabled ? 1 : 0;

				case ID.Tempo:
                    return (float)metronome.Tempo;

				case ID.TimeSignatureNumerator:
                    return metronome.TimeSignature.Numerator;

				case ID.TimeSignatureDenominator:
                    return metronome.TimeSignature.Denominator;

				case ID.TimeSignatureDenominator2Power:
                    return metronome.TimeSignature.Denominator2Power;

				case ID.SelectTempoPreset:
					{
						var presets = _application.ProvideTempoPresets();
						if (presets == null)
							return 0;
                        // Unlike stepping, this needs an exact match: a tempo that is not a preset
                        // gives IndexOf -1, which is passed to SafeNormalize here, and the indexed
                        // case below returns it directly.
                        return Binding.SafeNormalize(presets.IndexOf(metronome.Tempo), presets.Count);
					}

				case ID.SelectTempoPresetIndexed:
					{
						var presets = _application.ProvideTempoPresets();
						if (presets == null)
							return 0;
                        return presets.IndexOf(metronome.Tempo);
					}

				case ID.SelectTimeSignaturePreset:
					{
						var presets = _application.ProvideTimeSignaturePresets();
						if (presets == null)
							return 0;
                        return Binding.SafeNormalize(presets.IndexOf(metronome.TimeSignature), presets.Count);
					}

				case ID.SelectTimeSignaturePresetIndexed:
					{
						var presets = _application.ProvideTimeSignaturePresets();
						if (presets == null)
							return 0;
                        return presets.IndexOf(metronome.TimeSignature);
					}

				case ID.EnableTempoFlash:
					if (_application.TempoIndicator != null)
					{
						return _application.TempoIndicator.EnableFlashing ? 1 : 0;
					}
					return 0;

				case ID.FlashTempoWhenStopped:
					if (_application.TempoIndicator != null)
					{
						return _application.TempoIndicator.FlashTempoWhenStopped ? 1 : 0;
					}
					return 0;
			}
			// Reached for ids with no readable value: the next, previous, increase, decrease and
			// tap triggers.
			throw new NotImplementedException("Metronome::GetValue()");
		}

		/// <summary>
		/// Ranges exist only for these scaled and integer points; every other id, including Volume
		/// and the switches, throws.
		/// </summary>
		public VariableRange GetBindableRange(long bindingPoint)
		{
			switch ((ID)bindingPoint)
			{
				case ID.Tempo:
					return new VariableRange(5, 300);

				case ID.TimeSignatureNumerator:
					return new VariableRange(2, 12);

				case ID.TimeSignatureDenominator:
					return new VariableRange(1, 32);

				case ID.TimeSignatureDenominator2Power:
					return new VariableRange(0, 5);

				case ID.SelectTempoPreset:
					return new VariableRange(0, 1);

				case ID.SelectTimeSignaturePreset:
					return new VariableRange(0, 1);

				case ID.MeasureBeatBalance:
					return new VariableRange(-1, 1);
			}
			throw new NotImplementedException("Metronome::GetBindableRange()");
		}

		// IBindingClass implementation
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
			// Always a target; as a source it depends on the edition feature.
			get { return Edition.Has(Feature.Bindings); }
		}

		bool IBindingClass.IsTarget
		{
			get { return true; }
		}

		int IBindingClass.GetIndexCount()
		{
			// No indices, so CreateInstance hands back this same object and the index members
			// below throw.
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

		/// <summary>
		/// Returned as the binding class name.
		/// </summary>
		public const string ClassName = "global.metronome";

		public string DisplayName
		{
			get { return Translation.T("Metronome"); }
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return "Assign To";
		}

		/// <summary>
		/// Triggers, presets and the time signature points are listed only when targets are asked
		/// for; the last six are listed in any case. Each point pairs its numeric ID with a fixed
		/// key and a translated label.
		/// </summary>
		public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			if (targets)
			{
				yield return new BindingPoint((long)ID.IncreaseTempo, "increaseTempo", Translation.T("Increase Tempo"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.DecreaseTempo, "decreaseTempo", Translation.T("Decrease Tempo"), BindingPointKind.Trigger);

                yield return new BindingPoint((long)ID.TimeSignatureNumerator, "timeSignatureNumerator", Translation.T("Time Signature Numerator"), BindingPointKind.Integer);
                yield return new BindingPoint((long)ID.TimeSignatureDenominator, "timeSignatureDenominator", Translation.T("Time Signature Denominator"), BindingPointKind.Integer);
                yield return new BindingPoint((long)ID.TimeSignatureDenominator2Power, "timeSignatureDenominator2Power", Translation.T("Time Signature Denominator (2^n)"), BindingPointKind.Integer);

				yield return new BindingPoint((long)ID.TapTempoDirect, "tapTempoDirect", Translation.T("Tap Tempo"), BindingPointKind.Trigger);

				yield return new BindingPoint((long)ID.NextTempoPreset, "nextTempoPreset", Translation.T("Next Tempo Preset"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.PreviousTempoPreset, "previousTempoPreset", Translation.T("Previous Tempo Preset"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.SelectTempoPreset, "selectTempoPreset", Translation.T("Select Tempo Preset (Scaled)"), BindingPointKind.Scaled);
				yield return new BindingPoint((long)ID.SelectTempoPresetIndexed, "selectTempoPresetIndexed", Translation.T("Select Tempo Preset"), BindingPointKind.Program);

				yield return new BindingPoint((long)ID.NextTimeSignaturePreset, "nextTimeSignaturePreset", Translation.T("Next Time Signature Preset"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.PreviousTimeSignaturePreset, "previousTimeSignaturePreset", Translation.T("Previous Time Signature Preset"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.SelectTimeSignaturePreset, "selectTimeSignaturePreset", Translation.T("Select Time Signature Preset (Scaled)"), BindingPointKind.Scaled);
				yield return new BindingPoint((long)ID.SelectTimeSignaturePresetIndexed, "selectTimeSignaturePresetIndexed", Translation.T("Select Time Signature Preset"), BindingPointKind.Program);
			}

            yield return new BindingPoint((long)ID.EnableSounds, "enableSounds", Translation.T("Sounds On/Off"), BindingPointKind.Switch);
            yield return new BindingPoint((long)ID.Tempo, "tempo", Translation.T("Tempo"), BindingPointKind.Scaled);
            yield return new BindingPoint((long)ID.Volume, "volume", Translation.T("Volume"), BindingPointKind.Gain);
            yield return new BindingPoint((long)ID.MeasureBeatBalance, "measureBeatBalance", Translation.T("Measure/Beat Balance"), BindingPointKind.Scaled);
			yield return new BindingPoint((long)ID.EnableTempoFlash, "enableTempoFlash", Translation.T("Flash Tempo On/Off"), BindingPointKind.Switch);
			yield return new BindingPoint((long)ID.FlashTempoWhenStopped, "flashTempoWhenStopped", Translation.T("Flash Tempo When Stopped"), BindingPointKind.Switch);
		}

		public IEnumerable<string> AliasNames
		{
			get { yield break; }
		}

		/// <summary>
		/// Every Fire in this class goes through this source, tagged with the changed ID.
		/// </summary>
		private readonly BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
		public BindingValueChangeSource ValueChangeSource
		{
			get { return _valueChangeSource; }
		}

		private ObvolioApp _application;
	}
}
