using Obvolio.Utils;
using System;
using System.Linq;

namespace Obvolio.Core
{
    /// <summary>
    /// Represents an IAudioMixer in the engine
    /// </summary>
	public class AudioMixer : ExecutionNode, IBlockable, IAudioSource
	{
        enum InvokeID
        {
            AsIAudioSource,
            SetExcludePrecedent,
        }

		/// <summary>
		/// Channel list changes go to the engine first; the owner is set before levels are pushed,
		/// since entries need it to compute their gain.
		/// </summary>
		public AudioMixer() : base(Interop.Construct(ObjectID.AudioMixer, IntPtr.Zero))
        {
            _channels.onItemAdded = (pos, item) =>
            {
                InsertItem(pos, item.Handle);
                item.Owner = this;
                item.UpdateControlLevels();
            };

            _channels.onItemRemoved = (pos, item) =>
            {
                // The owner is cleared before removal so later level updates skip this channel.
                item.Owner = null;
                RemoveItem(pos);
            };

            _channels.onItemMoved = (from, to) => MoveItem(from, to);
        }

        IAudioSource _excludePrecedent;

        public IAudioSource ExcludePrecedent
        {
            get => _excludePrecedent;
            set
            {
                _excludePrecedent = value;
                Invoke((int)InvokeID.SetExcludePrecedent, value == null ? IntPtr.Zero : value.ItfHandle);
            }
        }

        ObservableList<AudioMixerChannel> _channels = new ObservableList<AudioMixerChannel>();
        public ObservableList<AudioMixerChannel> Channels
        {
            get => _channels;
        }

        IntPtr IAudioSource.ItfHandle => Invoke((int)InvokeID.AsIAudioSource);
        /// <summary>
        /// The channel count equals the number of mixer channels, not the width of any source.
        /// </summary>
        int IAudioSource.ChannelCount => _channels.Count;

		/// <summary>
		/// Removes all active sources from the mixer
		/// </summary>
		public void DisconnectAll()
		{
            foreach (var ch in Channels)
                ch.Entries.Clear();
		}


		/// <summary>
		/// Disconnects all inputs connected to a specified audio source
		/// </summary>
		/// <param name="source">The source to disconnect all inputs from</param>
		/// <param name="nonBlocking">True if only non-blocking inputs are to be stopped</param>
		public void DisconnectSource(IAudioSource source, bool nonBlocking = false)
		{
            foreach (var channel in Channels)
                channel.Entries.RemoveAll(x => x.Source == source);
		}


        private void UpdateControlLevels()
        {
            for (int i = 0; i < _channels.Count; i++)
                _channels[i].UpdateControlLevels();
        }

		float _gain = 1.0f;
		/// <summary>
		/// Gets/sets the primary gain factor applied to every channel
		/// </summary>
		public float Gain
		{
			get => _gain;
			set
			{
                // The equality test avoids recomputing every entry's level when the value is
                // unchanged.
                if (_gain != value)
                {
                    _gain = value;
                    UpdateControlLevels();
                }
			}
		}

        float _altGain1 = 1.0f;
        /// <summary>
        /// Gets/sets the first alternative gain factor applied to every channel
        /// </summary>
        public float AltGain1
        {
            get => _altGain1;
            set
            {
                if (_altGain1 != value)
                {
                    _altGain1 = value;
                    UpdateControlLevels();
                }
            }
        }

        float _altGain2 = 1.0f;
        /// <summary>
        /// Gets/sets the second alternative gain factor applied to every channel
        /// </summary>
        public float AltGain2
        {
            get => _altGain2;
            set
            {
                if (_altGain2 != value)
                {
                    _altGain2 = value;
                    UpdateControlLevels();
                }
            }
        }

        /// <summary>
        /// Example: Gain 0.5 with AltGain1 0.8 applied gives 0.4; while blocked, _blockGain makes
        /// the result 0.
        /// </summary>
        internal float CalculateFinalGain(bool altGain1, bool altGain2)
        {
            return Gain * (altGain1 ? AltGain1 : 1.0f) * (altGain2 ? AltGain2 : 1.0f) * _blockGain;
        }

        PanningLaw _panningLaw = PanningLaw.Linear;
		public PanningLaw PanningLaw
		{
			get => _panningLaw;
			set
			{
				// Pan, fade and law changes always recompute the levels, even when the value is
				// unchanged.
				_panningLaw = value;
                UpdateControlLevels();
			}
		}

        float _panPosition;
		public float PanPosition
		{
			get => _panPosition;
			set
			{
				_panPosition = value;
                UpdateControlLevels();
			}
		}

        float _fadePosition = 1.0f;
        public float FadePosition
        {
            get => _fadePosition;
            set
            {
                _fadePosition = value;
                UpdateControlLevels();
            }
        }

		public override void Dump(IndentedWriter w)
		{
			w.WriteLine("AudioMixer: {0}, gain={1}, pan={2}, fade={3}", DebugName, _gain, _panPosition, _fadePosition);
			w.Indent++;
			foreach (var ch in Channels)
			{
				ch.Dump(w);
			}
			w.Indent--;
		}

        float _blockGain = 1.0f;

        /// <summary>
        /// Both block methods silence the mixer by zeroing the block gain; the notify variant then
        /// invokes the callback.
        /// </summary>
        void IBlockable.BlockAndNotify(Action callback)
        {
            _blockGain = 0;
            UpdateControlLevels();
            callback?.Invoke();
        }

        void IBlockable.BlockAndRelease()
        {
            _blockGain = 0;
            UpdateControlLevels();
        }

        /// <summary>
        /// Restores full block gain, which brings back the levels from before the block.
        /// </summary>
        void IBlockable.CancelBlock()
        {
            _blockGain = 1.0f;
            UpdateControlLevels();
        }
	}
}
