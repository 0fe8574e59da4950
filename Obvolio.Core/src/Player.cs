/*
 * Opens a media file through a native player handle when constructed and then keeps playback
 * settings in managed fields, sending each one to the native player as soon as it is set. If the
 * open fails, the constructor disposes the handle and throws an exception carrying the native
 * error text and code. The getters only return values stored here. Only Information is read back
 * from native code. A playback speed change also notifies the attached transport that its time
 * scale changed. The time signature and the play range can only be changed as pairs, through their
 * own methods.
 */
using System;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    /// <summary>
    /// File player whose settings are cached locally and sent to the native player as they change.
    /// </summary>
    public class Player : TransportClient
    {

        // Construction
        public Player(nint handle, string filename) : base(handle)
        {
            // The file is opened during construction; a non-zero result is a native error code.
            int nErr = (int)Invoke((int)InvokeID.OpenFile, filename);
            if (nErr != 0)
            {
                // Disposed before throwing so the native handle is not left open when construction
                // fails.
                Dispose();
                // The format string goes through T before it is filled in, so a translation must
                // keep the {0}, {1} and {2} placeholders for the file name, the error text and the
                // code.
                throw new InvalidOperationException(string.Format(T("Failed to open '{0}' - {1} (error code {2})"), filename, Interop.GetErrorString(nErr), nErr));
            }

            // Only reached after a successful open, so FileName always names the file that this
            // native player actually holds.
            _filename = filename;
        }

        // Invocation methods
        private enum InvokeID
        {
            OpenFile = 2000,
            GetInformation = 2001,
            SetTempo = 2002,
            SetTimeSignature = 2003,
            SetLoopCount = 2004,
            SetPlayRangeStart = 2005,
            SetPlayRangeEnd = 2006,
            SetPlaybackSpeed = 2007,
            SetClipStart = 2008,
            SetClipEnd = 2009,
            SetLeadIn = 2010,
            SetLeadOut = 2011,
            SetEnableClipping = 2012,
        }

        // Information
        public string Information
        {
            get
            {
                // Unlike the other properties, this is fetched from native code on every read
                // rather than cached.
                return GetString((int)InvokeID.GetInformation, 0);
            }
        }

        public string FileName
        {
            get
            {
                return _filename;
            }
        }

        private string _filename;

        /// <summary>
        /// Until a setter runs, these cached getters return 0 or false, not values taken from the
        /// opened file.
        /// </summary>
        private double _tempo;
        public double Tempo
        {
            get { return _tempo; }
            set
            {
                Invoke((int)InvokeID.SetTempo, _tempo=value);
            }
        }

        private float _playbackSpeed;
        public float PlaybackSpeed
        {
            get
            {
                return _playbackSpeed;
            }
            set
            {
                Invoke((int)InvokeID.SetPlaybackSpeed, _playbackSpeed = value);
                // Listeners on the transport are told, since a speed change alters its time scale.
                if (Transport != null)
                    Transport.FireScaleChanged();
            }
        }


        /// <summary>
        /// These read-only values change only through SetTimeSignature, which keeps them matched
        /// with what was last sent to native code.
        /// </summary>
        private int _timeSignatureNumerator;
        public int TimeSignatureNumerator
        {
            get { return _timeSignatureNumerator; }
        }

        private int _timeSignatureDenominator;
        public int TimeSignatureDenominator
        {
            get { return _timeSignatureDenominator; }
        }

        /// <summary>
        /// Both parts travel in one int: numerator in the high 16 bits, denominator in the low 16;
        /// 3/4 becomes 0x00030004.
        /// </summary>
        public void SetTimeSignature(int numerator, int denominator)
        {
            _timeSignatureNumerator = numerator;
            _timeSignatureDenominator = denominator;

            // The mask stops a negative denominator from setting bits in the numerator half, since
            // a negative int has all of its high bits set.
            Invoke((int)InvokeID.SetTimeSignature, (numerator << 16) | (denominator & 0xFFFF));
        }

        private int _loopCount;
        public int LoopCount
        {
            get { return _loopCount; }
            set
            {
                Invoke((int)InvokeID.SetLoopCount, _loopCount = value);
            }
        }

        /// <summary>
        /// There is no setter, so start and end can only be changed together through SetPlayRange.
        /// </summary>
        private long _playRangeStart;
        public long PlayRangeStart
        {
            get { return _playRangeStart; }
        }

        private long _playRangeEnd;
        public long PlayRangeEnd
        {
            get { return _playRangeEnd; }
        }

        /// <summary>
        /// Start is sent before end; both are stored before either call is made.
        /// </summary>
        public void SetPlayRange(long start, long end)
        {
            _playRangeStart = start;
            _playRangeEnd = end;
            Invoke((int)InvokeID.SetPlayRangeStart, _playRangeStart);
            Invoke((int)InvokeID.SetPlayRangeEnd, _playRangeEnd);
        }

        private long _clipStart;
        public long ClipStart
        {
            get { return _clipStart; }
            set
            {
                // The field is stored before the native call, so a getter read during or after the
                // call sees the new value.
                _clipStart = value;
                Invoke((int)InvokeID.SetClipStart, value);
            }
        }

        private long _clipEnd;
        public long ClipEnd
        {
            get { return _clipEnd; }
            set
            {
                _clipEnd = value;
                Invoke((int)InvokeID.SetClipEnd, value);
            }
        }

        private long _leadIn;
        public long LeadIn
        {
            get { return _leadIn; }
            set
            {
                _leadIn = value;
                Invoke((int)InvokeID.SetLeadIn, value);
            }
        }

        private long _leadOut;
        public long LeadOut
        {
            get { return _leadOut; }
            set
            {
                _leadOut = value;
                Invoke((int)InvokeID.SetLeadOut, value);
            }
        }


        private bool _enableClipping;
        public bool EnableClipping
        {
            get { return _enableClipping; }
            set
            {
                _enableClipping = value;
                Invoke((int)InvokeID.SetEnableClipping, value);
            }
        }

    }
}
