using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obvolio.Core
{
	/// <summary>
	/// Sequential layout lets this struct be passed to and from the native engine; field order and
	/// types must not change.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TimeInfo
	{
		public TimeInfoFlags flags;

		public long samplePos;	    ///< Time position (in samples) 
									///< #kVstTransportPlaying must be locked for valid values.

		public double ppqPos;		///< Time position (in quarters)
									///< #kVstTransportPlaying must be locked for valid values.

		public double ppqPosNext;   ///< Beat position of the following bar in quarters
									///< #kVstTransportPlaying must be locked for valid values.


		public double tempo;		///< Tempo (in beats per minute)

		public double barStartPos;	///< Bar start position (in quarters)

		public double cycleStartPos;	///< First cycle position (in quarters)
									///< #kVstCyclePosValid and #kVstTransportPlaying must be locked for valid values.

		public double cycleEndPos;	///< Last cycle (in quarters)
									///< #kVstCyclePosValid and #kVstTransportPlaying must be locked for valid values.

		double playbackSpeed;		///< Play back speed multiplier ( = 1.0 for normal speed) #kVstPlaybackSpeedValid for valid values

		public int timeSigNumerator;		///< Time signature numerator 

		public int timeSigDenominator;		///< Time signature denominator

		public int barNumber;		///< Bar number

		public long playRangeStart;	///< Position of the play range start (only set if #kVstTransportPlaying is locked) 
									///< #kVstLoopActive in #flags should be set for valid values.

		public long playRangeEnd;	///< Position of the play range end (only set if #kVstTransportPlaying is locked) 
									///< #kVstLoopActive in #flags should be set for valid values.

		/*-------------------------------------------------------------------------------
		 End of version 2 parts (VST 2.3.0 backward compatible)
		-------------------------------------------------------------------------------*/

		/*-------------------------------------------------------------------------------
		 The following are not a strictly defined part of VST and should not be relied upon. 
		 They are used by the internal clock generator and should be considered private.
		-------------------------------------------------------------------------------*/

		public long nativePosition;
		public long nativeLength;

		public int loopIteration;

		// Contains the current beat of the given bar, time signature will be needed
		// in order to compare against the returned value. 
		// Generally useful to know beats 1-4 in a 4/4 bar in the case of step
		// sequencers and computer controlled preset changes based on step.
		public int CurrentBeat => (int)((ppqPos - barStartPos) * timeSigDenominator / 4.0);

		/// <summary>
		/// The upper bits hold the numerator minus two and the low four bits hold the current beat,
		/// so 4/4 on beat 2 gives (2 &lt;&lt; 4) | 2 = 34; the beat must stay below 16.
		/// </summary>
		public int TempoLeds => ((timeSigNumerator - 2) << 4) | CurrentBeat;
	}

    class TimeScale
    {
        public TimeScale()
        {
        }
    }
}
