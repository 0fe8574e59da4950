/*
 * Collects timing data from the native profiler and turns it into roughly one-second Interval
 * summaries for the UI. Setting Level or calling StartStop starts a worker thread when the native
 * profiler reports running, and stops it otherwise. The worker polls native event batches every
 * 250 ms and feeds them to AddEvents, which routes them to a ThreadState per native thread. Each
 * ThreadState builds a tree of named Range statistics under root ranges, whose names come from the
 * static root object map. When an interval closes it is completed, posted to the
 * SynchronizationContext captured at start, kept in a bounded history and announced through
 * IntervalAvailable.
 */
namespace Obvolio.Core
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public class Profiler : IProfileProvider, IDisposable
    {
        CoreEngine _owner;

        public Profiler(CoreEngine owner)
        {
            Level = 1;
            _owner = owner;

            // The native time factor and queue size are read once here and cached for the getters
            // below.
            Interop.GetProfileTimeFactor(out _timeFactorNum, out _timeFactorDen);
            _profilerQueueSize = Interop.GetProfilerQueueSize();
        }

        public long timeFactorNum
        {
            get
            {
                return _timeFactorNum;
            }
        }

        public long timeFactorDen
        {
            get
            {
                return _timeFactorDen;
            }
        }

        public int profilerQueueSize
        {
            get
            {
                return _profilerQueueSize;
            }
        }

        int _level = 1;

        /// <summary>
        /// Every set forwards the level to native and then calls StartStop, so a level change that
        /// makes native start or stop profiling also starts or stops the managed worker.
        /// </summary>
        public int Level
        {
            get { return _level; }
            set
            {
                _level = value;
                Interop.SetProfileLevel(_level);
                StartStop();
            }
        }

        /// <summary>
        /// True exactly while a worker exists, since _stopEvent is created just before the thread
        /// starts and cleared only after the thread has been joined.
        /// </summary>
        public bool IsStarted 
        { 
            get 
            {
                return _stopEvent != null;
            }
        }

        /// <summary>
        /// Brings the managed worker in line with the native profiler, returning at once when both
        /// already agree. It should be called on the thread whose SynchronizationContext is to
        /// receive interval callbacks, because that context is captured on start.
        /// </summary>
        internal void StartStop()
        {
            bool isRunning = Interop.IsProfilerRunning();
            bool isWorkerRunning = _workerThread != null;

            if (isRunning == isWorkerRunning)
                return;

            if (isRunning)
            {
                // Reset state
                _currentInterval = null;
                // The cpu and memory snapshots taken next are the baselines for the first
                // interval's page-fault and cpu deltas.
                _threadStates.Clear();

                // Capture cpu times
                CoreEngine.GetCpuTimes(out _cpuTimes);

                // Capture memory usage
                CoreEngine.GetMemoryUsage(out _memoryCounters);

                // Capture current audio settings
                _sampleRate = _owner.AudioDriver.ActualSampleRate;
                _bufferSize = _owner.AudioDriver.ActualBufferSize;
                _bufferCount = _owner.BufferCount;

                // The worker posts completed intervals and the final idle marker through this
                // context, so OnIntervalDataFromWorker runs here rather than on the worker.
                _uiContext = SynchronizationContext.Current;

                Log.WriteLine("Starting managed profiler thread");
                // Created before the thread starts because WorkerThreadProc waits on it
                // immediately and IsStarted reads it.
                _stopEvent = new AutoResetEvent(false);
                _workerThread = new Thread(WorkerThreadProc);
                _workerThread.Priority = ThreadPriority.Normal;
                _workerThread.Name = "Obvolio Core Managed Profiler Thread";
                _workerThread.Start();
                Log.WriteLine("Started");
            }
            else
            {
                Log.WriteLine("Stopping managed profiler thread");
                // Signalling ends the worker's 250 ms wait loop; Join returns only after the final
                // idle interval has been posted, and the event is disposed after that.
                _stopEvent.Set();
                _workerThread.Join();
                _workerThread = null;
                _stopEvent.Dispose();
                _stopEvent = null;

                // Reset state
                _currentInterval = null;
                // Cleared only after Join, so the worker can no longer be touching these
                // dictionaries.
                _threadStates.Clear();

                Log.WriteLine("Stopped");
            }
        }

        /// <summary>
        /// Provides the display name and sort order of a root object
        /// </summary>
        public interface IRootObjectName
        {
            string Name { get; }
            int SortOrder { get; }
        }

        /// <summary>
        /// A root object with a fixed name and sort order
        /// </summary>
        public class SimpleNamedRootObject : IRootObjectName
        {
            public SimpleNamedRootObject(string name, int sortOrder)
            {
                _name = name;
                _sortOrder = sortOrder;
            }

            string _name;
            int _sortOrder;

            string IRootObjectName.Name
            {
                get
                {
                    return _name;
                }
            }

            int IRootObjectName.SortOrder
            {
                get
                {
                    return _sortOrder;
                }
            }
        }

        /// <summary>
        /// A handle based list of IRootObjectName
        /// </summary>
        static Dictionary<IntPtr, WeakReference<IRootObjectName>> _rootObjectMap = new Dictionary<IntPtr, WeakReference<IRootObjectName>>();

        /// <summary>
        /// Registers a root object with a native handle given to the native profiler
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="referenceObject"></param>
        public static void RegisterRootObject(IntPtr handle, IRootObjectName referenceObject)
        {
            // Locked because GetRootRange reads the map from the profiler worker thread while
            // other threads may register or revoke; registering a handle again replaces the
            // earlier entry.
            lock (_rootObjectMap)
            {
                // Only a weak reference is stored, so registration alone does not keep the object
                // alive.
                _rootObjectMap[handle] = new WeakReference<IRootObjectName>(referenceObject);
            }
        }

        /// <summary>
        /// Revokes a previously registered root object. You must call this on Dispose for Any object registered
        /// else there will be a memory leak 
        /// </summary>
        /// <param name="handle"></param>
        public static void RevokeRootObject(IntPtr handle)
        {
            lock (_rootObjectMap)
            {
                _rootObjectMap.Remove(handle);
            }
        }

        /// <summary>
        /// Looks up a previously registered root object
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public static IRootObjectName GetRootObject(IntPtr handle)
        {
            lock (_rootObjectMap)
            {
                // Lookup
                WeakReference<IRootObjectName> wr;
                if (!_rootObjectMap.TryGetValue(handle, out wr))
                    return null;

                // Check weak ref still valid
                IRootObjectName target;
                // If the object has been collected, the stale entry is removed and target is null,
                // so callers get the same result as for an unknown handle.
                if (!wr.TryGetTarget(out target))
                {
                    _rootObjectMap.Remove(handle);
                }

                return target;
            }
        }


        /// <summary>
        /// Named timing statistic that can nest: count, total, min and max of the samples given to
        /// Update, plus optional child ranges. Times are in the native timestamp units of the
        /// profiler events.
        /// </summary>
        public class Range
        {
            public string name;
            public int sortOrder;
            public uint count;
            public uint totalTime;
            public uint minTime;
            public uint maxTime;
            public List<Range> subRanges;

            /// <summary>
            /// Serialises depth-first: the six scalar fields, then the child count and each child
            /// in order. A null name is written as an empty string and a null child list as count
            /// 0.
            /// </summary>
            public virtual void Write(BinaryWriter b)
            {
                b.Write(name ?? "");
                b.Write(sortOrder);
                b.Write(count);
                b.Write(totalTime);
                b.Write(minTime);
                b.Write(maxTime);
                if (subRanges != null)
                {
                    b.Write(subRanges.Count);
                    foreach (var i in subRanges)
                    {
                        i.Write(b);
                    }
                }
                else
                {
                    b.Write(0);
                }
            }


            /// <summary>
            /// Mirrors Write in the same field order. A child count of 0 leaves subRanges null
            /// rather than an empty list, children are always read as plain Range, and version is
            /// only passed down.
            /// </summary>
            public virtual void Read(BinaryReader b, int version)
            {
                name = b.ReadString();
                sortOrder = b.ReadInt32();
                count = b.ReadUInt32();
                totalTime = b.ReadUInt32();
                minTime = b.ReadUInt32();
                maxTime = b.ReadUInt32();
                int subRangeCount = b.ReadInt32();
                if (subRangeCount > 0)
                {
                    subRanges = new List<Range>();
                    for (int i=0; i<subRangeCount; i++)
                    {
                        var r = new Range();
                        r.Read(b, version);
                        subRanges.Add(r);
                    }
                }
            }

            /// <summary>
            /// Min and max are forced on the first sample because both start at zero; samples 5
            /// then 3 give count 2, total 8, min 3, max 5.
            /// </summary>
            public void Update(uint time)
            {
                count++;

                totalTime += time;

                if (time < minTime || count==1)
                    minTime = time;

                if (time > maxTime  || count == 1)
                    maxTime = time;
            }

            /// <summary>
            /// Integer mean, 0 when there are no samples; total 10 over count 3 gives 3.
            /// </summary>
            public uint avgTime
            {
                get
                {
                    return count == 0 ? 0 : totalTime / count;
                }
            }

            public override string ToString()
            {
                return $"ProfileRange: '{name}' count:{count} avg:{avgTime} min:{minTime} max:{maxTime}";
            }

            /// <summary>
            /// Recursively appends an "(Other)" child holding the part of this range's total, min
            /// and max that its children do not cover, clamped at zero, with this range's count.
            /// For example, total 100 with children totalling 30 and 50 gives Other total 20, and
            /// children summing to 120 give 0. Ranges without children are left unchanged.
            /// </summary>
            public void CalculateExclusive()
            {
                if (subRanges == null || subRanges.Count == 0)
                    return;

                // Sum up all subranges
                uint subRangeTotalTime = 0;
                uint subRangeMaxTime = 0;
                uint subRangeMinTime = 0;
                foreach (var sub in subRanges)
                {
                    // Children are processed first; the (Other) entries they gain do not change
                    // the child totals summed here.
                    sub.CalculateExclusive();
                    subRangeTotalTime += sub.totalTime;
                    // These are sums of each child's own extreme, not an extreme observed across
                    // the children together.
                    subRangeMaxTime += sub.maxTime;
                    subRangeMinTime += sub.minTime;
                }

                // Create an 'Other' sub range
                var other = new Range()
                {
                    name = "(Other)",
                    maxTime = maxTime > subRangeMaxTime ? maxTime - subRangeMaxTime : 0,
                    minTime = minTime > subRangeMinTime ? minTime - subRangeMinTime : 0,
                    totalTime = totalTime > subRangeTotalTime ? totalTime - subRangeTotalTime : 0,
                    count = count,
                };
                // Appended after the sums, so (Other) is not counted in them and sits last in the
                // list, after any earlier sort.
                subRanges.Add(other);
            }
        }

        /// <summary>
        /// One profiling window. As a Range it accumulates per-cycle durations from EndCycle
        /// events, and its children are the root ranges seen in the window. The extra fields carry
        /// audio settings, resource deltas and application counts.
        /// </summary>
        public class Interval : Range
        {
            public uint elapsedTime;
            public DateTime systemTime;
            public int sampleRate;
            public int bufferSize;
            public int bufferCount;
            public MEMORYCOUNTERS memoryCounters;
            public CPUTIMES cpuTimes;
            public uint pageFaultDelta;

            public string songName;
            public string stateName;

            public int coreObjectCount;
            public int lockedZombieCount;
            public int loadedRackCount;
            public int runningRackCount;

            public int profilerQueueUsage;

            /// <summary>
            /// Orders root ranges by sortOrder, then by name, and then adds (Other) entries beneath
            /// each; the interval itself gets none. Needs a non-null subRanges, which every
            /// Interval created in this class has.
            /// </summary>
            public void Complete()
            {
                subRanges.Sort((a, b) =>
                {
                    if (a.sortOrder != b.sortOrder)
                    {
                        return a.sortOrder - b.sortOrder;
                    }
                    return string.Compare(a.name, b.name);
                });


                foreach (var sub in subRanges)
                    sub.CalculateExclusive();

            }

            /// <summary>
            /// Interval fields are written before the Range part, and Read consumes them in the
            /// same order, including running before loaded rack count.
            /// </summary>
            public override void Write(BinaryWriter b)
            {
                b.Write(elapsedTime);
                b.Write(systemTime.ToBinary());
                b.Write(sampleRate);
                b.Write(bufferSize);
                b.Write(bufferCount);
                memoryCounters.Write(b);
                cpuTimes.Write(b);
                b.Write(pageFaultDelta);
                b.Write(songName ?? "");
                b.Write(stateName ?? "");
                b.Write(coreObjectCount);
                b.Write(lockedZombieCount);
                b.Write(runningRackCount);
                b.Write(loadedRackCount);
                b.Write(profilerQueueUsage);
                base.Write(b);
            }

            public override void Read(BinaryReader b, int version)
            {
                elapsedTime = b.ReadUInt32();
                systemTime = DateTime.FromBinary(b.ReadInt64());
                sampleRate = b.ReadInt32();
                bufferSize = b.ReadInt32();
                bufferCount = b.ReadInt32();
                memoryCounters.Read(b, version);
                cpuTimes.Read(b, version);
                pageFaultDelta = b.ReadUInt32();
                songName = b.ReadString();
                stateName = b.ReadString();
                coreObjectCount = b.ReadInt32();
                lockedZombieCount = b.ReadInt32();
                runningRackCount = b.ReadInt32();
                loadedRackCount = b.ReadInt32();
                profilerQueueUsage = b.ReadInt32();
                base.Read(b, version);
            }
        }

        /// <summary>
        /// Audio settings captured by StartStop and copied into every interval the worker creates.
        /// </summary>
        int _bufferSize;
        int _bufferCount;
        int _profilerQueueSize;
        int _sampleRate;
        long _timeFactorDen;
        long _timeFactorNum;

        /// <summary>
        /// Baselines for the next interval's page-fault and cpu deltas, replaced each time an
        /// interval starts.
        /// </summary>
        MEMORYCOUNTERS _memoryCounters;
        CPUTIMES _cpuTimes;

        Thread _workerThread;
        AutoResetEvent _stopEvent;
        Interval _currentInterval;
        /// <summary>
        /// Timestamp of the StartCycle that opened the current interval, used for its elapsedTime.
        /// </summary>
        ulong _intervalStartTime;
        /// <summary>
        /// StartCycle payload value when the current interval opened; a cycle whose payload is more
        /// than _intervalLengthMS past it closes the interval.
        /// </summary>
        uint _intervalSystemTime;
        const uint _intervalLengthMS = 1000;
        /// <summary>
        /// Timestamp of the latest StartCycle; EndCycle measures the cycle's duration from it.
        /// </summary>
        ulong _cycleStartTime;
        SynchronizationContext _uiContext;

        /// <summary>
        /// Once the history holds more than this many intervals, the oldest are dropped.
        /// </summary>
        public int MaxHistoryLength { get; set; } = 300;

        /// <summary>
        /// Keyed by the native thread id from SetThreadId events.
        /// </summary>
        private Dictionary<IntPtr, ThreadState> _threadStates = new Dictionary<IntPtr, ThreadState>();
        /// <summary>
        /// Root ranges of the current interval, keyed by object pointer. It is cleared whenever a
        /// new interval starts, so each interval gets its own Range objects.
        /// </summary>
        private Dictionary<IntPtr, Range> _rootRanges = new Dictionary<IntPtr, Range>();
        /// <summary>
        /// Thread chosen by the latest SetThreadId; range events before the first one are ignored.
        /// </summary>
        private ThreadState _currentThreadState;


        /// <summary>
        /// Called on the captured context for each live interval (non-zero bufferSize) before it is
        /// stored.
        /// </summary>
        public Action<Interval> PopulateApplicationIntervalData;

        /// <summary>
        /// Returns this interval's Range for a root object, creating it on first use. The name and
        /// sort order come from the registered object, or the name is "Unknown" when the handle is
        /// not registered or the object was collected. New ranges are also added to the current
        /// interval's children, so _currentInterval must be non-null.
        /// </summary>
        Range GetRootRange(IntPtr objectPtr)
        {
            Range range;
            if (_rootRanges.TryGetValue(objectPtr, out range))
                return range;

            range = new Range();

            var obj = GetRootObject(objectPtr);
            if (obj != null)
            {
                range.name = obj.Name;
                range.sortOrder = obj.SortOrder;
            }
            else
            {
                range.name = "Unknown";
            }

            _rootRanges.Add(objectPtr, range);
            _currentInterval.subRanges.Add(range);
            return range;
        }

        /// <summary>
        /// Creates a state lazily on the first event for a thread id; states live until StartStop
        /// clears them.
        /// </summary>
        private ThreadState GetThreadState(IntPtr threadId)
        {
            ThreadState state;
            if (_threadStates.TryGetValue(threadId, out state))
                return state;

            state = new ThreadState(this);
            _threadStates.Add(threadId, state);
            return state;
        }


        /// <summary>
        /// Per native thread, tracks the open range and a stack of enclosing ones as enter, leave
        /// and way point events arrive, updating a Range's statistics when it closes.
        /// </summary>
        class ThreadState
        {
            public ThreadState(Profiler owner)
            {
                _owner = owner;
            }

            public void StartCycle(Interval currentInterval)
            {
                _currentInterval = currentInterval;
            }

            /// <summary>
            /// Pushes the current state even when it is null, so leaving the root returns to that
            /// outer state.
            /// </summary>
            public unsafe void EnterRootRange(PROFILEEVENT* pEvent)
            {
                _stack.Push(_currentState);
                _currentState = new State()
                {
                    enterTime = pEvent->timeStamp,
                    range = _owner.GetRootRange(pEvent->objectRef),
                    isWayPoint = false,
                    isRootGroup = true,
                    subRangeIndex = 0,
                };
            }

            /// <summary>
            /// Any open way point is closed first. If the current state is then not a root group,
            /// for example because an EnterRange is still open, the event is ignored and nothing is
            /// popped.
            /// </summary>
            public unsafe void LeaveRootRange(PROFILEEVENT* pEvent)
            {
                if (_currentState == null)
                    return;

                if (_currentState.isWayPoint)
                {
                    closeWayPoint(pEvent);
                }

                if (!_currentState.isRootGroup)
                    return;

                _currentState.range.Update((uint)(pEvent->timeStamp - _currentState.enterTime));
                _currentState = _stack.Pop();
            }

            /// <summary>
            /// Events outside any root range, when there is no current state, are dropped. The
            /// child is looked up by name among the current range's children, starting at the
            /// previous match, so siblings entered in the same order each time are found without
            /// rescanning.
            /// </summary>
            public unsafe void EnterRange(PROFILEEVENT* pEvent)
            {
                if (_currentState == null)
                    return;

                var name = GetString(pEvent->stringPtr);

                Range sub = null;

                if (_currentState.range.subRanges == null)
                {
                    _currentState.range.subRanges = new List<Range>();
                }
                else
                { 
                    while (_currentState.subRangeIndex < _currentState.range.subRanges.Count)
                    { 
                        // Reference comparison is enough because GetString returns the same cached
                        // string instance for the same native pointer.
                        if ((object)_currentState.range.subRanges[_currentState.subRangeIndex].name == (object)name)
                        {
                            sub = _currentState.range.subRanges[_currentState.subRangeIndex];
                            break;
                        }

                        // The index is kept on the parent State and restarts at 0 only when the
                        // parent is entered again, so an earlier-listed name is not found from
                        // here and gets a new Range appended.
                        _currentState.subRangeIndex++;
                    }
                }

                if (sub == null)
                {
                    sub = new Range() { name = name };
                    _currentState.range.subRanges.Add(sub);
                }

                _stack.Push(_currentState);
                _currentState = new State()
                {
                    range = sub,
                    enterTime = pEvent->timeStamp,
                    isRootGroup = false,
                    isWayPoint = false,
                    subRangeIndex = 0
                };
            }

            /// <summary>
            /// Closes any open way point first; if that leaves an ordinary range current, that
            /// range is closed too. For example, EnterRange A, WayPoint W, LeaveRange closes W and
            /// then A. Root groups are never closed here.
            /// </summary>
            public unsafe void LeaveRange(PROFILEEVENT* pEvent)
            {
                if (_currentState == null)
                    return;

                if (_currentState.isWayPoint)
                {
                    closeWayPoint(pEvent);
                }

                if (_currentState.isRootGroup || _currentState.isWayPoint)
                    return;

                _currentState.range.Update((uint)(pEvent->timeStamp - _currentState.enterTime));
                _currentState = _stack.Pop();

            }

            /// <summary>
            /// Closes the previous way point and opens a range named by the event, marked as a way
            /// point, so consecutive way points time the segments between them. The last one stays
            /// open until the next way point or a leave event.
            /// </summary>
            public unsafe void WayPoint(PROFILEEVENT* pEvent)
            {
                if (_currentState == null)
                    return;

                if (_currentState.isWayPoint)
                {
                    closeWayPoint(pEvent);
                }

                EnterRange(pEvent);
                _currentState.isWayPoint = true;
            }

            /// <summary>
            /// Records the elapsed time for the current state and pops it; callers check isWayPoint
            /// before calling.
            /// </summary>
            unsafe void closeWayPoint(PROFILEEVENT* pEvent)
            {
                _currentState.range.Update((uint)(pEvent->timeStamp - _currentState.enterTime));
                _currentState = _stack.Pop();
            }



            class State
            {
                public UInt64 enterTime;
                public Range range;      // Pointer to range currently
                public bool isWayPoint;
                public bool isRootGroup;

                // Built during profile gathering
                public int subRangeIndex;
            }

            Profiler _owner;
            Interval _currentInterval;
            State _currentState;
            Stack<State> _stack = new Stack<State>();
        }

        /// <summary>
        /// Native strings are read as UTF-16 once and cached by pointer in a static map that this
        /// class never clears, so events with the same pointer share one instance. A null pointer
        /// gives null.
        /// </summary>
        static string GetString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            string str;
            if (_stringMap.TryGetValue(ptr, out str))
                return str;

            str = Marshal.PtrToStringUni(ptr);
            _stringMap.Add(ptr, str);
            return str;
        }


        static Dictionary<IntPtr, string> _stringMap = new Dictionary<IntPtr, string>();




        /// <summary>
        /// Appended to and trimmed only by OnIntervalDataFromWorker, on the captured context.
        /// </summary>
        public IReadOnlyList<Interval> IntervalHistory => _intervalHistory;
        List<Interval> _intervalHistory = new List<Interval>();


        /// <summary>
        /// Raised on the captured context after the interval has been added to the history.
        /// </summary>
        public event Action<Interval> IntervalAvailable;

        /// <summary>
        /// Walks a native event array. SetThreadId and SetQueueUtil are handled for every event;
        /// the other kinds apply only after a thread has been chosen, and only to that thread's
        /// state.
        /// </summary>
        private unsafe void AddEvents(PROFILEEVENT* pEvents, int count)
        {
            for (; count > 0; pEvents++, count--)
            {
                switch (pEvents->eventKind)
                {
                    case ProfileEventKind.SetThreadId:
                        _currentThreadState = GetThreadState(pEvents->objectRef);
                        break;

                    case ProfileEventKind.SetQueueUtil:
                        if (_currentInterval != null)
                        {
                            // Keeps the peak queue usage reported during the interval.
                            var usage = pEvents->objectRef.ToInt32();
                            if (usage > _currentInterval.profilerQueueUsage)
                                _currentInterval.profilerQueueUsage = usage;
                        }
                        break;
                }

                if (_currentThreadState != null)
                {
                    switch (pEvents->eventKind)
                    {
                        case ProfileEventKind.StartCycle:
                            // This payload is compared against _intervalLengthMS and treated as
                            // milliseconds when systemTime is backdated.
                            var seconds = (uint)pEvents->objectRef.ToInt64();
                            var currentSystemTime = CoreEngine.SystemTimeMS();
                            // A new interval starts on the first cycle, or when the payload has
                            // moved more than _intervalLengthMS past the interval's start; an
                            // interval opened at 5000 closes on a cycle at 6001 but not at 6000.
                            if (_currentInterval == null || (seconds - _intervalSystemTime) > _intervalLengthMS)
                            {
                                // Post the old data
                                if (_currentInterval != null)
                                {
                                    // elapsedTime spans from the opening StartCycle to the
                                    // StartCycle that closes the interval.
                                    _currentInterval.elapsedTime = (uint)(pEvents->timeStamp - _intervalStartTime);

                                    _currentInterval.Complete();

                                    // The worker drops its reference to the posted object, because
                                    // _currentInterval is replaced just below.
                                    _uiContext.Post(OnIntervalDataFromWorker, _currentInterval);
                                }

                                // Start a new data set
                                _intervalStartTime = pEvents->timeStamp;
                                _intervalSystemTime = seconds;
                                // systemTime is backdated by how far the current system time is
                                // past the cycle's payload, so it marks when the cycle began
                                // rather than when it was processed.
                                _currentInterval = new Interval()
                                {
                                    systemTime = DateTime.Now - TimeSpan.FromMilliseconds(currentSystemTime - seconds),
                                    sampleRate = _sampleRate,
                                    bufferSize = _bufferSize,
                                    bufferCount = _bufferCount,
                                    subRanges = new List<Range>()
                                };

                                // Fetch current memory/cpu times
                                MEMORYCOUNTERS memoryCounters;
                                CoreEngine.GetMemoryUsage(out memoryCounters);

                                CPUTIMES cpuTimes;
                                CoreEngine.GetCpuTimes(out cpuTimes);

                                _currentInterval.memoryCounters = memoryCounters;
                                // Page faults and cpu times are stored as deltas from the previous
                                // snapshot, which is then replaced; the first interval measures
                                // from the snapshot taken in StartStop.
                                _currentInterval.pageFaultDelta = memoryCounters.PageFaultsTotal - _memoryCounters.PageFaultsTotal;
                                _currentInterval.cpuTimes = CPUTIMES.CalculateDelta(_cpuTimes, cpuTimes);

                                _memoryCounters = memoryCounters;
                                _cpuTimes = cpuTimes;

                                // Cleared so the first root event of each interval creates fresh
                                // ranges under the new interval.
                                _rootRanges.Clear();
                            }
                            _cycleStartTime = pEvents->timeStamp;

                            // Every known thread is given the current interval at each cycle
                            // start.
                            foreach (var i in _threadStates.Values)
                            {
                                i.StartCycle(_currentInterval);
                            }

                            break;

                        case ProfileEventKind.EndCycle:
                            if (_currentInterval != null)
                            {
                                // Each EndCycle adds one sample to the interval itself: the time
                                // since the latest StartCycle.
                                _currentInterval.Update((uint)(pEvents->timeStamp - _cycleStartTime));
                            }
                            break;

                        case ProfileEventKind.EnterRootRange:
                            _currentThreadState.EnterRootRange(pEvents);
                            break;

                        case ProfileEventKind.LeaveRootRange:
                            _currentThreadState.LeaveRootRange(pEvents);
                            break;

                        case ProfileEventKind.EnterRange:
                            _currentThreadState.EnterRange(pEvents);
                            break;

                        case ProfileEventKind.LeaveRange:
                            _currentThreadState.LeaveRange(pEvents);
                            break;

                        case ProfileEventKind.WayPoint:
                            _currentThreadState.WayPoint(pEvents);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Processes native profile data after each 250 ms wait until the stop event is signalled.
        /// It then posts an empty interval with bufferSize 0, which OnIntervalDataFromWorker treats
        /// as the idle marker.
        /// </summary>
        private unsafe void WorkerThreadProc(object param)
        {
            while (!_stopEvent.WaitOne(250))
            {
                // Get the data
                int count;
                // The returned block is handed to AddEvents before the next poll.
                var pEvent = (PROFILEEVENT*)Interop.GetProfileData(out count);

                // Process
                AddEvents(pEvent, count);
            }

            // Post a final event to tell the UI we've stopped
            _uiContext.Post(OnIntervalDataFromWorker, new Interval()
            {
                systemTime = DateTime.Now,
                sampleRate = 0,

                // Mark the interval as 'off'
                bufferSize = 0,

                bufferCount = 0,
                subRanges = new List<Range>()
            });
        }

        /// <summary>
        /// Adds the owner's object counts and lets the application add data to live intervals. It
        /// drops an idle marker when the history is still empty; otherwise it appends the interval,
        /// trims the history and raises IntervalAvailable.
        /// </summary>
        private void OnIntervalDataFromWorker(object state)
        {
            var intervalData = (Interval)state;


            // Fetch some extra data from the app
            intervalData.coreObjectCount = _owner.CoreObjectCount;
            intervalData.lockedZombieCount = _owner.LockedZombieCount;



            if (intervalData.bufferSize != 0)
            {
                // Populate the interval with application specific stuff
                PopulateApplicationIntervalData?.Invoke(intervalData);
            }
            else
            {
                // If no history, then we can ignore engine going idle (eg: because audio settings dialog opened)
                if (_intervalHistory.Count == 0)
                    return;
            }

            _intervalHistory.Add(intervalData);
            // With MaxHistoryLength 300 and 301 stored intervals, the oldest one is removed.
            while (_intervalHistory.Count > MaxHistoryLength)
            {
                _intervalHistory.RemoveAt(0);
            }

            IntervalAvailable?.Invoke(intervalData);
        }


        public void Dispose()
        {
        }
    }
}
