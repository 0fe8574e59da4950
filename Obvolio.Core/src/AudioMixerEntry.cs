using System;
using System.Linq;
using Obvolio.Utils;

namespace Obvolio.Core
{
    /// <summary>
    /// Represents an IAudioMixerEntry in the engine
    /// </summary>
	public class AudioMixerEntry : InteropObject
	{
        enum InvokeID
        {
            SetSource,
            SetChannel,
            SetMixLevel,
        }

		public AudioMixerEntry() : base(Interop.Construct(ObjectID.AudioMixerEntry, IntPtr.Zero))
		{
		}

		/// <summary>
		/// Each setter below pushes its value to the engine straight away.
		/// </summary>
		public AudioMixerEntry(IAudioSource source, int channel, float mixLevel = 1.0f) : this()
		{
			Source = source;
			Channel = channel;
			MixLevel = mixLevel;
		}

        AudioMixerChannel _owner;
        public AudioMixerChannel Owner
        {
            get => _owner;
            set
            {
                _owner = value;
            }
        }


        IAudioSource _source;
		public IAudioSource Source
		{
			get => _source;
			set
			{
				_source = value;
				Invoke((int)InvokeID.SetSource, _source == null ? IntPtr.Zero : _source.ItfHandle);
			}
		}

        int _channel;
        public int Channel
        {
            get => _channel;
            set
            {
                _channel = value;
                Invoke((int)InvokeID.SetChannel, _channel);
            }
        }

        /// <summary>
        /// Calculates the mix factor from the mix and control levels
        /// </summary>
        /// <returns>The final channel mix factor</returns>
        public float CalculateMixLevel()
        {
            // Example: mix 1.0, gain 0.5, control 0.8 and soft 1.0 give 0.4; a soft gain left at
            // its default of 0 makes the result 0.
            return _mixLevel * 
                   _gainLevel * 
                   (IgnoreControlLevel ? 1 : _controlLevel) *
                   _softGainLevel;
        }

        /// <summary>
        /// Indicates that this object is part of a batch update
        /// </summary>
        public bool InMixBatch
        {
            get;
            set;
        }

        /// <summary>
        /// True if this object is not controlled by the mix values on the mixer
        /// </summary>
        public bool IgnoreControlLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Synchronizes the current control+mix level to the mixer object in the engine
        /// </summary>
        private void UpdateMixLevel()
        {
            // While in a batch nothing reaches the engine; after the batch ends a level must be
            // set again to push the current value.
            if (!InMixBatch)
                Invoke((int)InvokeID.SetMixLevel, CalculateMixLevel());
        }

        bool _respondsToAltGain1 = true;
        /// <summary>
        /// Indication whether this item responds to the first alternative gain factor
        /// </summary>
        public bool RespondsToAltGain1
        {
            // Changing this alone does not update the level; it applies from the next
            // UpdateControlLevel.
            get => _respondsToAltGain1;
            set => _respondsToAltGain1 = value;
        }

        bool _respondsToAltGain2 = true;
        /// <summary>
        /// Indication whether this item responds to the second alternative gain factor
        /// </summary>
        public bool RespondsToAltGain2
        {
            get => _respondsToAltGain2;
            set => _respondsToAltGain2 = value;
        }

        float _controlLevel = 1.0f;
        /// <summary>
        /// Recalculates the control level based on the mixers pan+fade+gain values
        /// then synchronizes the new mix level to the mixer object in the engine
        /// </summary>
        public void UpdateControlLevel(AudioMixer mixer)
        {
            // Combines mixer gain, fade and pan for this entry's placement; the stored value is
            // used only when IgnoreControlLevel is false.
            _controlLevel = mixer.CalculateFinalGain(RespondsToAltGain1, RespondsToAltGain2) *
                            PanAndFade.CalculateFadeLevel(mixer.FadePosition, mixer.PanningLaw, FadePlacement) *
                            PanAndFade.CalculatePanLevel(mixer.PanPosition, mixer.PanningLaw, PanPlacement);
            
            UpdateMixLevel();
        }

        float _mixLevel = 1.0f;
        public float MixLevel
        {
            get => _mixLevel;
            set
            {
                _mixLevel = value;
                UpdateMixLevel();
            }
        }

        float _gainLevel = 1.0f;
        public float GainLevel
        {
            get => _gainLevel;
            set
            {
                _gainLevel = value;
                UpdateMixLevel();
            }
        }

        /// <summary>
        /// Defaults to 0, so the entry is silent until a soft gain is set.
        /// </summary>
        float _softGainLevel;
        public float SoftGainLevel
        {
            get => _softGainLevel;
            set
            {
                _softGainLevel = value;
                UpdateMixLevel();
            }
        }

        PanPlacement _panPlacement;
        public PanPlacement PanPlacement
        {
            get => _panPlacement;
            set
            {
                // Placement changes do not recompute _controlLevel; they apply once the mixer next
                // updates the levels.
                _panPlacement = value;
                UpdateMixLevel();
            }
        }

        FadePlacement _fadePlacement;
        public FadePlacement FadePlacement
        {
            get => _fadePlacement;
            set
            {
                _fadePlacement = value;
                UpdateMixLevel();
            }
        }

		public override void Dump(IndentedWriter w)
		{
            // Source may be null here; it is then written as empty.
            w.WriteLine("AudioMixerEntry {0}, source:{1}({2}), mix:{3}, gain:{4}, control:{5}, soft:{6}", DebugName, Source?.ToString(), Channel, MixLevel, GainLevel, _controlLevel, SoftGainLevel);
		}
	}
}
