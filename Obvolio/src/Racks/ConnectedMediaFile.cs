/*
 * Common base for a media file connected to a MediaPlayer; Create builds the audio or MIDI
 * subclass based on the file's type. After the subclass constructor has run, Create hooks the
 * object to the file's play-range and loop-count events and, unless the file ignores global
 * transpose, to the app-wide shared transpose. Subclasses supply the player and file and implement
 * connect, stop and ramp-down. The base keeps the player's play range, loop count and transpose in
 * step with these sources, and it moves the player's transport between markers. Overrides of
 * Disconnect call base.Disconnect so these subscriptions are released.
 */
using Obvolio.Core;
using System;
using System.Linq;

namespace Obvolio.Racks
{
    public abstract class ConnectedMediaFile
    {
        public abstract Core.Player FilePlayer
        {
            get;
        }

        public abstract MediaFile MediaFile
        { 
            get;
        }

        public abstract void ConnectAndStartObjects(Core.ExecutionGroup group);

        /// <summary>
        /// If the file ignores global transpose, only its own transpose is used. Otherwise the
        /// shared value is added, e.g. shared +2 and file -1 give +1.
        /// </summary>
        public int TotalTranspose
        {
            get
            {
                if (this.MediaFile.IgnoreGlobalTranspose)
                    return this.MediaFile.Transpose;
                else
                    return ObvolioApp.Instance.SharedTranspose.TotalTranspose + this.MediaFile.Transpose;
            }
        }

        public abstract void RampDown();

        public abstract void StopObjects();

        public static ConnectedMediaFile Create(MediaPlayer player, MediaFile file)
        {
            // A null file gives null, and so does any type other than Audio or Midi. In those
            // cases FinishConstruction never runs.
            if (file == null)
                return null;

            ConnectedMediaFile c = null;
            if (file.Type == MediaFileType.Audio)
            {
                c = new ConnectedAudioFile(player, file);
            }
            if (file.Type == MediaFileType.Midi)
            {
                c = new ConnectedMidiFile(player, file);
            }
            // Runs after the subclass constructor has returned, so the virtual FilePlayer and
            // MediaFile properties are backed by fields that are already set.
            if (c!=null)
                c.FinishConstruction();
            return c;
        }


        /// <summary>
        /// Subscribes to the file's events and then applies the current range and loop count once,
        /// so the player starts out matching the file.
        /// </summary>
        void FinishConstruction()
        {
            MediaFile.PlayRangeChanged += UpdatePlayRange;
            MediaFile.LoopCountChanged += UpdateLoopCount;
            UpdatePlayRange();
            UpdateLoopCount();

            // Whether the shared transpose is followed is decided once, here. Disconnect tests the
            // same flag to unsubscribe.
            if (!MediaFile.IgnoreGlobalTranspose)
            {
                ObvolioApp.Instance.SharedTranspose.ValueChanged += OnGlobalTransposeChanged;
            }
        }

        private void OnGlobalTransposeChanged()
        {
            SetTranspose(TotalTranspose);
        }

        private void UpdatePlayRange()
        {
            // FilePlayer is null after an audio file has been disconnected. Events arriving then
            // are ignored.
            if (FilePlayer!=null)
                FilePlayer.SetPlayRange(MediaFile.StartPosition, MediaFile.EndPosition);
        }

        private void UpdateLoopCount()
        {
            if (FilePlayer!=null)
                FilePlayer.LoopCount = MediaFile.LoopCount;
        }

        public virtual void Disconnect()
        {
            if (MediaFile != null)
            {
                MediaFile.PlayRangeChanged -= UpdatePlayRange;
                MediaFile.LoopCountChanged -= UpdateLoopCount;
            }

            if (!MediaFile.IgnoreGlobalTranspose)
            {
                ObvolioApp.Instance.SharedTranspose.ValueChanged -= OnGlobalTransposeChanged;
            }
        }

        public virtual IAudioPeaks GetAudioPeaks()
        {
            return null;
        }

        public virtual Func<MidiActivityLevel> GetMidiActivity()
        {
            return null;
        }

        public virtual void SetGain(float gain)
        { }

        public virtual void SetSpeed(float speed)
        { }

        public virtual void SetTranspose(int transpose)
        { }

        public virtual void SetResetControllers(bool value)
        { }


        /// <summary>
        /// Picks the nearest marker strictly after the transport position. At or past the last
        /// marker nothing changes.
        /// </summary>
        public void NextMarker()
        {
            var currentPosition = FilePlayer.Transport.Position;

            var nextMarker = MediaFile.Markers
                .Where(x => x.Position > currentPosition)
                .OrderBy(x => x.Position)
                .FirstOrDefault();

            if (nextMarker != null)
            {
                JumpToMarker(nextMarker);
            }
        }

        public void PreviousMarker()
        {
            var currentPosition = FilePlayer.Transport.Position;

            // Within 1/2 sec of beginning?
            if (FilePlayer.Transport.State == TransportState.Playing)
            {
                // While the transport is playing, the search starts 500000 µs (half a second)
                // before the current position, clamped at 0. Pressing again just after a jump then
                // steps further back instead of landing on the same marker. Example: playing at
                // 10.3 s with markers at 5.0 s and 10.0 s gives a search point of 9.8 s, so the
                // jump goes to 5.0 s.
                var micros = FilePlayer.Transport.ConvertPositionToMicros(currentPosition);

                micros -= 500000;
                if (micros < 0)
                    micros = 0;

                currentPosition = FilePlayer.Transport.ConvertMicrosToPosition(micros);
            }

            var prevMarker = MediaFile.Markers
                .Where(x => x.Position < currentPosition)
                .OrderByDescending(x => x.Position)
                .FirstOrDefault();

            if (prevMarker != null)
            {
                JumpToMarker(prevMarker);
            }
            else
            {
                // If no marker lies before the search point, the transport goes to the very start.
                FilePlayer.Transport.Position = 0;
            }
        }

        public void JumpToMarker(int markerNumber)
        {
            // Markers are looked up by their Number, not by list position. An unknown number other
            // than 0 does nothing.
            MediaMarker marker = MediaFile.Markers.FirstOrDefault(x => x.Number == markerNumber);
            if (marker != null)
                JumpToMarker(marker);

            if (marker == null && markerNumber == 0) // allow jump to marker 0 if not found - can't have 0 in list
                FilePlayer.Transport.Position = 0; 
        }


        public void JumpToMarker(MediaMarker m)
        {
            // The marker's position is assigned to the transport directly, with no range check
            // here.
            FilePlayer.Transport.Position = m.Position;
        }    
    }
}
