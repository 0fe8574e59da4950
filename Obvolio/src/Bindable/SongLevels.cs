/*
 * Exposes the current song's input gain, output gain, transpose and title to the binding system as
 * one global binding object. It also offers triggers that step the transpose, reset the song or
 * resend its bindings. The constructor subscribes to the application's song events, and on each
 * song change the gain and transpose handlers move from the old song's ports to the new song's,
 * then run once so listeners hear the new values. Each handler compares the live value with a
 * cached one and fires the matching ID on _valueChangeSource only when they differ. Writes go
 * through SetBindableValue and reads through GetBindableValue and GetBindableObjectValue, and each
 * of these resolves the song afresh on every call.
 */
using Obvolio.Racks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
    public class SongLevels : IBindingClass, IBindableValue, IBindable, IBindableValueChangeSource, IBindableObjectValue
    {
        /// <summary>
        /// Values are cast to long to serve as binding point IDs and as change-notification keys,
        /// so the same number must be used when a point is declared in GetBindingPoints and when it
        /// is handled in the value methods.
        /// </summary>
        public enum ID
        {
            OutputGain,
            InputGain,
            TransposeUp,
            TransposeDown,
            TransposeOctaveUp,
            TransposeOctaveDown,
            TransposeOctaveUpSnapped,
            TransposeOctaveDownSnapped,
            Transpose,
            LearnTranspose,
			TriggerLoad,
			TriggerUnload,
            Title,
            Reset,
            ResendAll,
        }
        
        public static string ClassName = "global.songLevels";

        ObvolioApp _application;

        public SongLevels(ObvolioApp owner)
        {
            _application = owner;
            _application.SongChanged += OnSongChanged;
            _application.SongNameChanged += OnSongNameChanged;
            // Runs the song-change handler with no previous song, so the song already loaded at
            // construction gets its handlers and its values are reported. This works because the
            // _valueChangeSource field initializer has already run before the constructor body.
            OnSongChanged(null);
        }

        void OnSongNameChanged()
        {
            // Title has no cached value, so every name-change event fires it, whether or not the
            // text actually differs.
            _valueChangeSource.Fire((long)ID.Title);
        }
        /// <summary>
        /// Receives the song that was replaced; the new song is read from the application rather
        /// than passed in.
        /// </summary>
        void OnSongChanged(Song oldSong)
        {
            // Unroute previous song events
            if (oldSong != null)
            {
                // Handlers come off the old song before going onto the new one, so port changes on
                // a song that is no longer current fire nothing.
                oldSong.InputPorts.TransposeChanged -= OnTransposeChanged;
                oldSong.InputPorts.InputGainChanged -= OnInputGainChanged;
                oldSong.OutputPorts.OutputGainChanged -= OnOutputGainChanged;
            }

            // Get new song
            var newSong = _application.Song;

            // Route events
            if (newSong != null)
            {
                newSong.InputPorts.TransposeChanged += OnTransposeChanged;
                newSong.InputPorts.InputGainChanged += OnInputGainChanged;
	            newSong.OutputPorts.OutputGainChanged += OnOutputGainChanged;
            }

            // Fire all parameters have changed
            if (newSong != null)
            {
                // Runs only when there is a new song, so switching to no song fires nothing here.
                OnTransposeChanged();
                OnInputGainChanged();
                OnOutputGainChanged();
            }
        }

	    /// <summary>
	    /// Starts at int.MinValue so that the first check fires Transpose for any ordinary value,
	    /// including 0.
	    /// </summary>
	    int _oldTranspose = int.MinValue;
        void OnTransposeChanged()
        {
            int newTranspose = 0;
			var song = _application.Song;
	        if (song != null)
	        {
		        newTranspose = song.InputPorts.Transpose;
	        }

			// Fires only on a real change, for example moving from 2 to 3 fires once, and a later
			// event still at 3 fires nothing.
			if (newTranspose != _oldTranspose)
            {
                _valueChangeSource.Fire((long)ID.Transpose);
				_oldTranspose = newTranspose;
            }
        }

	    /// <summary>
	    /// Starts at 1, the same default used when no song is loaded, so a first song whose input
	    /// gain is exactly 1 fires no InputGain change.
	    /// </summary>
	    float _oldInputGain = 1;
        void OnInputGainChanged()
        {
            float newInputGain = 1;
			if (_application.Song != null)
            {
                newInputGain = _application.Song.InputPorts.InputGain;
            }
            // Exact float comparison, so any change in the stored gain, however small, notifies.
            if (newInputGain != _oldInputGain)
            {
                _valueChangeSource.Fire((long)ID.InputGain);
				_oldInputGain = newInputGain;
            }
        }
        
	    /// <summary>
	    /// Same caching scheme as input gain, with 1 as both the starting cache and the no-song
	    /// default.
	    /// </summary>
	    float _oldOutputGain = 1;
        void OnOutputGainChanged()
        {
			float newOutputGain = 1;
			if (_application.Song != null)
            {
                newOutputGain = _application.Song.OutputPorts.OutputGain;
            }
	        
			if (newOutputGain != _oldOutputGain)
            {
                _valueChangeSource.Fire((long)ID.OutputGain);
				_oldOutputGain = newOutputGain;
            }
        }

        #region IBindingClass
        string IBindingClass.Name
        {
            get
            {
                return ClassName;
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

        /// <summary>
        /// Listed as a source only when the edition has the TranslateOutput feature, while as a
        /// target it is always available.
        /// </summary>
        bool IBindingClass.IsSource
        {
            get
            {
                return Edition.Has(Feature.TranslateOutput);
            }
        }
        bool IBindingClass.IsTarget
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// With zero index dimensions there is nothing to enumerate, format or parse, and the index
        /// members below throw when called.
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
        /// The indices argument is ignored, and the one shared object is returned.
        /// </summary>
        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            // Only supports global instances
            return this;
        }

        IBindingClass IBindable.Class
        {
            get
            {
                return this;
            }
        }

        #endregion

        #region IBindable
        public string DisplayName
        {
            get
            {
                return Translation.T("Song");
            }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            return target ? Translation.T("Target Parameter") : Translation.T("Trigger");
        }

        /// <summary>
        /// The gain points, and Transpose when the Transposition feature is present, are yielded
        /// whatever the flags say; the flags only add the trigger and title points. For example,
        /// with both flags false and Transposition enabled, the sequence is OutputGain, InputGain,
        /// Transpose.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long) ID.OutputGain, "outputGain", Translation.T("Output Gain"), BindingPointKind.Gain);
	        yield return new BindingPoint((long)ID.InputGain, "inputGain", Translation.T("Input Gain"), BindingPointKind.Gain);

			if (Edition.Has(Feature.Transposition))
			{
				yield return new BindingPoint((long)ID.Transpose, "transpose", Translation.T("Transpose"), BindingPointKind.RangedInteger);
			}

            // Targets?
            if (targets)
            {
                // The stepping and learn triggers share the Transposition feature check with the
                // Transpose value point.
                if (Edition.Has(Feature.Transposition))
                {
                    yield return new BindingPoint((long)ID.LearnTranspose, "learnTranspose", Translation.T("Learn Transpose"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeUp, "transposeUp", Translation.T("Transpose Up"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeDown, "transposeDown", Translation.T("Transpose Down"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeOctaveUp, "transposeOctaveUp", Translation.T("Transpose Octave Up"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeOctaveDown, "transposeOctaveDown", Translation.T("Transpose Octave Down"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeOctaveUpSnapped, "transposeOctaveUpSnapped", Translation.T("Transpose Octave Up (Snapped)"), BindingPointKind.Trigger);
                    yield return new BindingPoint((long)ID.TransposeOctaveDownSnapped, "transposeOctaveDownSnapped", Translation.T("Transpose Octave Down (Snapped)"), BindingPointKind.Trigger);
                }

                // Reset is offered only with the Scripting feature, while ResendAll below is
                // offered in every edition.
                if (Edition.Has(Feature.Scripting))
                {
                    yield return new BindingPoint((long)ID.Reset, "reset", Translation.T("Reset"), BindingPointKind.Trigger);
                }

                yield return new BindingPoint((long)ID.ResendAll, "resendAll", Translation.T("Re-send Bound Values"), BindingPointKind.Trigger);
            }

            if (sources)
            {
                // These are intentionally available always - Even in the Gig edition, so that certain behaviours don't get broken
                // if the user downgrades
                yield return new BindingPoint((long)ID.TriggerLoad, "triggerLoad", Translation.T("On Load"), BindingPointKind.Trigger) { IsTrigger = true };
                yield return new BindingPoint((long)ID.TriggerUnload, "triggerUnload", Translation.T("On Unload"), BindingPointKind.Trigger) { IsTrigger = true };
                yield return new BindingPoint((long)ID.Title, "title", Translation.T("Title"), BindingPointKind.String);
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
        /// <summary>
        /// Shared notification channel: the change handlers fire through it, and binding consumers
        /// reach it through ValueChangeSource.
        /// </summary>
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
        /// Every write is dropped while no song is loaded. Points with no case below, such as
        /// Title, TriggerLoad and TriggerUnload, do nothing.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            var song = _application.Song;
            if (song == null)
                return;

            switch ((ID) bindingPoint)
            {
				case ID.OutputGain:
		        {
			        // Gains are written on the first ExternalOutputPorts or ExternalInputPorts
			        // object in the song's object list, and First throws InvalidOperationException
			        // if the song holds none.
			        var ports = song.Objects.OfType<ExternalOutputPorts>().First();
			        ports.OutputGain = value;
			        break;
		        }

				case ID.InputGain:
		        {
			        var ports = song.Objects.OfType<ExternalInputPorts>().First();
			        ports.InputGain = value;
			        break;
		        }

	            case ID.LearnTranspose:
		        {
                    // LearnTranspose is reached through the Song type rather than the current song
                    // instance, and it is only invoked when it has a handler. The no-song check
                    // above still applies.
                    Song.LearnTranspose?.Invoke();
		            break;
		        }

	            case ID.TransposeUp:
		        {
			        // Relative steps: one per trigger, or 12 for an octave, with no clamping here.
			        song.InputPorts.Transpose++;
			        break;
		        }

				case ID.TransposeDown:
		        {
			        song.InputPorts.Transpose--;
					break;
		        }

	            case ID.TransposeOctaveUp:
		        {
			        song.InputPorts.Transpose += 12;
					break;
		        }

				case ID.TransposeOctaveDown:
		        {
			        song.InputPorts.Transpose -= 12;
			        break;
		        }

				case ID.TransposeOctaveDownSnapped:
				{
					// Moves to the next lower multiple of 12 and never stays put: 5 goes to 4 and
					// then 0, 12 goes to 11 and then 0, and 0 goes to -1 and then -12, because the
					// C# remainder keeps the sign of the dividend. A result below -127 is pulled
					// back up an octave, so -120 goes to -132 and then to -120.
					var t = song.InputPorts.Transpose - 1;
					while ((t % 12) != 0)
						t--;
					if (t < -127)
						t += 12;
					song.InputPorts.Transpose = t;
					break;
				}

				case ID.TransposeOctaveUpSnapped:
				{
					// Mirror of the snapped step down: 5 goes to 12 and 12 goes to 24. From 120
					// the step reaches 132, which exceeds 127, so it is pulled back to 120.
					var t = song.InputPorts.Transpose + 1;
					while ((t % 12) != 0)
						t++;
					if (t > 127)
						t -= 12;
					song.InputPorts.Transpose = t;
					break;
				}


			case ID.Transpose:
				{
			        // Math.Round defaults to rounding half to even, so 2.5 sets 2 and 3.5 sets 4.
			        song.InputPorts.Transpose = (int) Math.Round(value);
			        break;
		        }

				case ID.Reset:
				{
					song.ResetCurrentState();
					break;
				}

				case ID.ResendAll:
                {
                    song.Bindings.ResendAll();
                    break;
                }
			}
        }
        /// <summary>
        /// Returns 0 when no song is loaded. Only the two gains and Transpose are readable as
        /// floats, and any other ID throws.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
			var song = _application.Song;
			if (song == null)
                return 0;

            switch ((ID) bindingPoint)
            {
				case ID.OutputGain:
				{
					var ports = song.Objects.OfType<ExternalOutputPorts>().First();
					return ports.OutputGain;
				}

				case ID.InputGain:
				{
					var ports = song.Objects.OfType<ExternalInputPorts>().First();
					return ports.InputGain;
				}

				case ID.Transpose:
					return song.InputPorts.Transpose;

				default:
				{
					throw new NotImplementedException("SongLevels::GetValue");
				}
			}
        }
		/// <summary>
		/// Only Transpose has a declared range, -64 to 63, and this holds whether or not a song is
		/// loaded; every other point throws.
		/// </summary>
		public VariableRange GetBindableRange(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
	            case ID.Transpose:
		            return new VariableRange(-64, 63);

				default:
				{
					throw new NotImplementedException("SongLevels::GetRange()");
				}
			}
        }
        #endregion

        #region IBindableObjectValue
        /// <summary>
        /// Title is the only point readable as an object. An empty string comes back when no song
        /// is loaded, and other IDs throw.
        /// </summary>
        public object GetBindableObjectValue(long bindingPoint)
        {
	        var song = _application.Song;
	        if (song == null)
                return "";

            switch ((ID)bindingPoint)
            {
                case ID.Title:
                    return song.Title;

                default:
                {
                    throw new NotImplementedException("SongLevels::Title");
                }
            }
        }
        #endregion

    }
}
