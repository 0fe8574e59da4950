/*
 * Wraps a native MIDI file player and its tracks. The constructor builds the native object, hands
 * the filename to the base Player, then asks the native side for the track count and wraps each
 * track handle in a Track. Each Track reads its name, description and routing hint from native
 * code on every access, and can be handed out as a MIDI source. The player settings keep a managed
 * copy of each value and push it to the native side when set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obvolio.Core
{
    public class MidiPlayer : Player
    {
        #region Invoke ID

        /// <summary>
        /// Each member is cast and sent as the call selector to Invoke, so renumbering a member
        /// changes which native call runs.
        /// </summary>
        private enum InvokeID
        {
            GetTrackCount = 0,
            GetTrack = 1,
            SetGain = 2,
            SetEnableTempo = 3,
            GetFormat = 4,
            SetResetControllers = 5,
        }

        #endregion

        #region Track Class

        /// <summary>
        /// Wraps a native track handle and can act as a MIDI source to route that track alone.
        /// </summary>
        public class Track : InteropObject, IMidiSource
        {
            internal Track(nint handle) : base(handle)
            {
            }

            
            #region Invoke IDs
            
            private enum InvokeID
            {
                AsIMidiSource = 0,
                GetName = 1,
                GetDescription = 2,
                GetShouldRoute = 3,
            }

            #endregion

            public string Name 
            {
                get
                {
                    return GetString((int)InvokeID.GetName, 0);
                }
            }

            public string Description 
            {
                get
                {
                    return GetString((int)InvokeID.GetDescription, 0);
                }
            }

            /// <summary>
            /// Whether the track carries events worth routing to a port by default.
            /// </summary>
            public bool ShouldRoute
            {
                get
                {
                    // Invoke returns a pointer-sized value, and only its low 32 bits decide the
                    // result, with any non-zero value reading as true.
                    return Invoke((int)InvokeID.GetShouldRoute).ToInt32() != 0;
                }
            }


            #region IMidiSource members

            private object _midiTarget;
            /// <summary>
            /// The target is kept in _midiTarget until ClearTarget drops it. The returned handle is
            /// what callers such as MidiGate.MidiSource pass to their own native Invoke.
            /// </summary>
            nint IMidiSource.SetTarget(object target)
            {
                _midiTarget = target;
                return Invoke(InvokeID.AsIMidiSource);
            }

            void IMidiSource.ClearTarget()
            {
                _midiTarget = null;
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Tracks are read once at construction, so the list stays fixed for the life of the
        /// player.
        /// </summary>
        public MidiPlayer(string filename) : base(Interop.Construct(ObjectID.MidiPlayer, IntPtr.Zero), filename)
        {
            // GetTrackCount is queried again on every pass. Track i wraps the handle returned by
            // GetTrack(i), so the list order follows the native indices, and a count of zero
            // leaves the list empty.
            for (int i=0; i<GetTrackCount(); i++)
            {
                _tracks.Add(new Track(GetTrack(i)));
            }
        }

        #region MidiPlayer Core Interop

        private int GetTrackCount()
        {
            // Casting the pointer-sized result to int drops its upper bits.
            return (int)Invoke(InvokeID.GetTrackCount);
        }

        private nint GetTrack(int index)
        {
            return Invoke(InvokeID.GetTrack, index);
        }

        #endregion

        #region Public interface

        private bool _resetControllers;
        public bool ResetControllers
        {
            get
            {
                return _resetControllers;
            }
            set
            {
                // The field is assigned inside the argument, so it is updated before the native
                // call. The getter only returns this copy and reads false until the property is
                // first set.
                Invoke(InvokeID.SetResetControllers, _resetControllers = value);
            }
        }

        private float _gain;
        public float Gain
        {
            get
            {
                return _gain;
            }
            set
            {
                // Gain likewise reads 0 until it is first set.
                Invoke(InvokeID.SetGain, _gain = value);
            }
        }

        private bool _enableTempo;
        public bool EnableTempo
        {
            get
            {
                return _enableTempo;
            }
            set
            {
                Invoke(InvokeID.SetEnableTempo, _enableTempo = value);
            }
        }

        /// <summary>
        /// Only the constructor adds to this list.
        /// </summary>
        private List<Track> _tracks = new List<Track>();

        public string Format
        {
            get
            {
                return GetString((int)InvokeID.GetFormat, 0);
            }
        }

        public ReadOnlyCollection<Track> Tracks
        {
            get
            {
                // Callers get a read-only view of the track list, and they cannot add or remove
                // tracks through it.
                return _tracks.AsReadOnly();
            }
        }

        #endregion
    }
}
