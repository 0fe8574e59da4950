/*
 * Builds and runs the audio/MIDI environment around a single CoreEngine: the constructor creates
 * the engine, registers it with the profiler and publishes monitoring variables, and the
 * JSON-attributed members hold the driver, port, gain, metronome and engine settings. Start turns
 * that configuration into a running graph: it creates the driver, enables and renumbers channels,
 * builds input and output execution groups, chains mixer, optional limiter and peak reader into
 * the engine output, starts the ports and MIDI devices, and hooks up the metronome. Stop tears the
 * same graph down and tolerates a half-built one, which is why Start calls it when any step
 * throws. Profiler intervals or periodic calls to UpdateTimeBasedVariables keep the load, memory
 * and CPU variables current between those calls, and the master transport group setter keeps the
 * metronome and the transport events bound to the current transport.
 */
using Obvolio.Core;
using static Obvolio.Core.Profiler;
using Obvolio.Drivers;
using Obvolio.Ports;
using Obvolio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio
{
	/// <summary>
	/// The main execution environment
	/// </summary>
	public class Environment : IDisposable, IRootObjectName
	{
		#region Initialization

		// Constructor
		public Environment()
		{
			// A -1 start means the first update raises VariableChanged for any non-negative count,
			// so listeners always get an initial value.
			_coreObjectCount = -1;
			_lockedZombieCount = -1;

			// These readers exist for the whole lifetime of the environment; Start only points
			// them at sources and groups, and Stop clears both, so references handed out through
			// OutputPeaks and InputPeaks stay valid across restarts.
			_outputPeaks = new AudioPeakReader() { DebugName = "Master Output" };
			_inputPeaks = new AudioPeakReader() { DebugName = "Master Input" };
			// These named roots are kept across restarts and handed to each new ExecutionGroup
			// that Start creates, so the groups keep the same names from run to run.
			_inputExecutionGroupName = new SimpleNamedRootObject(T("Input Processing"), -91);
			_outputExecutionGroupName = new SimpleNamedRootObject(T("Output Processing"), -90);

			_midiInDevices = new List<MidiDeviceIn>();
			_midiOutDevices = new List<MidiDeviceOut>();
			MultiDriverConfigs = new ObservableList<MultiDriverConfig>();
			AudioInputPorts = new List<EnvironmentAudioInputPort>();
			AudioOutputPorts = new List<EnvironmentAudioOutputPort>();
			MidiInputPorts = new List<EnvironmentMidiInputPort>();
			MidiOutputPorts = new List<EnvironmentMidiOutputPort>();
			MidiInputClockDevices = new List<string>();
			MidiOutputClockDevices = new List<string>();

			_audioDriverSettings = new Dictionary<string, AudioDriverSettings>();
			_masterInputPeaks = new CoalescedAudioPeakReader();
			_masterOutputPeaks = new CoalescedAudioPeakReader();
			_masterOutputGain = 1.0f;
			_songOutputGain = 1.0f;
			_masterInputGain = 1.0f;
			_songInputGain = 1.0f;
			_metronomeSounds = new MetronomeSounds();
			SharedMetronomeSoundsGain = 1.0f;
			SharedEnableMetronomeMeasureSounds = true;

			// The port types register their JSON handling here, before any configuration
			// containing port lists can be read into this object.
			EnvironmentAudioPort.RegisterJson();
			EnvironmentMidiPort.RegisterJson();

			// Create the engine
			_engine = new CoreEngine();

			// Register root object name
			Profiler.RegisterRootObject(_engine.Handle, this);

			// Default Settings
			EnableAudioLimiter = true;
			// The limiter is only built when Start runs, so changing these two settings takes
			// effect on the next Start.
			AudioLimiterThreshold = 0.8f;

			// Setup variable resolver
			GlobalScope = new GlobalScope();
			// The onscreen keyboard device is exposed to the variable system under the ".osk"
			// prefix, with its members read through reflection.
			OnscreenKeyboardDevice = new OnscreenKeyboardDevice(this);
			GlobalScope.Add(".osk", new ReflectionScope(OnscreenKeyboardDevice));
			// VariableScope is the global scope's own scope, so the variables registered below
			// resolve through VariableResolver without any further prefix.
			VariableResolver = new VariableResolver(GlobalScope);
			// VariableScope has to be assigned before RegisterVariables runs, and the engine and
			// GlobalScope have to exist before UpdateTimeBasedVariables runs, which fixes the
			// order of the steps below.
			VariableScope = GlobalScope.VariableScope;

			// Register variables
			RegisterVariables();

			// Profiler interval event
			Engine.Profiler.IntervalAvailable += OnProfilerIntervalAvailable;

			// Initialize time based variables
			UpdateTimeBasedVariables();

			// MIDI Injector
			_midiInjector = new MidiInjector() { DebugName = "Shared Midi Injector" };

			// Only initial values are set here; a later JSON load can overwrite any of them.
			MidiClockSensitivity = MidiClockSensitivity.Normal;
		}

		/// <summary>
		/// Disposes the engine without calling Stop; after this Engine returns null, and
		/// OnProfilerIntervalAvailable returns early on that.
		/// </summary>
		public void Dispose()
		{
			// The MIDI ports get their unload notification while the engine still exists.
			OnUnloadMidiPorts();

			_engine.Dispose();
			_engine = null;
		}
		#endregion

		#region Variable System
		/// <summary>
		/// Each variable is a getter over a cached field; the fields are refreshed by
		/// OnProfilerIntervalAvailable or UpdateTimeBasedVariables, which also raise
		/// VariableChanged. 1048576 is 1024 × 1024, so the memory values are shown in MiB with one
		/// decimal place.
		/// </summary>
		private void RegisterVariables()
		{
			VariableScope.Register("MemoryUsage", () => (_memoryCounters.MemoryUsage / 1048576.0).ToString("F1"));
			VariableScope.Register("MemoryWorkingSet", () => (_memoryCounters.WorkingSetSize / 1048576.0).ToString("F1"));
			VariableScope.Register("MemoryPageFaults", () => _pageFaultDelta.ToString());
			VariableScope.Register("Load", () => _load.ToString("F1"));
			VariableScope.Register("SystemCpuLoad", () => _cpuTimesDeltas.SystemCpuLoad.ToString("F1"));
			VariableScope.Register("ProcessCpuLoad", () => _cpuTimesDeltas.ProcessCpuLoad.ToString("F1"));
			VariableScope.Register("CoreObjectCount", () => _coreObjectCount.ToString());
			VariableScope.Register("LockedZombieCount", () => _lockedZombieCount.ToString());
		}

		// Current load
		public double CurrentLoad => _load;

		/// <summary>
		/// Last sampled values that back the registered variables; each update path compares new
		/// readings against these so that a change notification goes out only when a value actually
		/// moved.
		/// </summary>
		MEMORYCOUNTERS _memoryCounters;
		uint _pageFaultDelta;
		double _load;
		CPUTIMES _cpuTimesTotal;
		CPUTIMES _cpuTimesDeltas;
		int _coreObjectCount;
		int _lockedZombieCount;

		/// <summary>
		/// Profiler callback. While the profiler runs this is the path that feeds the monitoring
		/// variables, and UpdateTimeBasedVariables then only refreshes the time-based ones.
		/// </summary>
		public void OnProfilerIntervalAvailable(Interval interval)
		{
			// A zero buffer size would make the load division below divide by zero, so such
			// intervals are ignored.
			if (Engine == null || interval.bufferSize == 0)
				return;

			// Start variable resolver bulk update
			GlobalScope.StartUpdates();

			// Details of an interval
			var prev = _memoryCounters;
			// The interval carries its own memory counters; the copy in prev lets the code below
			// notify only the values that changed.
			_memoryCounters = interval.memoryCounters;

			// Calculate load
			double load = (interval.maxTime * Engine.Profiler.timeFactorNum) * interval.sampleRate * 100.0 / (Engine.Profiler.timeFactorDen * interval.bufferSize);
			// Load is the interval's longest processing time (maxTime scaled by
			// timeFactorNum/timeFactorDen) as a percentage of the buffer's duration,
			// bufferSize/sampleRate. Example: a scaled time of 0.0025 at 48000 Hz with 256-sample
			// buffers gives 0.0025 × 48000 × 100 / 256 = 46.875.
			if (load != _load)
			{
				_load = load;
				VariableScope.VariableChanged("Load");
			}

			if (_memoryCounters.MemoryUsage != prev.MemoryUsage)
			{
				VariableScope.VariableChanged("MemoryUsage");
			}

			if (_memoryCounters.WorkingSetSize != prev.WorkingSetSize)
			{
				VariableScope.VariableChanged("MemoryWorkingSet");
			}

			if (interval.pageFaultDelta != _pageFaultDelta)
			{
				_pageFaultDelta = interval.pageFaultDelta;
				VariableScope.VariableChanged("MemoryPageFaults");
			}

			var c = _engine.CoreObjectCount;
			if (c != _coreObjectCount)
			{
				_coreObjectCount = c;
				VariableScope.VariableChanged("CoreObjectCount");
			}

			var l = _engine.LockedZombieCount;
			if (l != _lockedZombieCount)
			{
				_lockedZombieCount = l;
				VariableScope.VariableChanged("LockedZombieCount");
			}

			// The interval already supplies CPU deltas, so both CPU variables are notified every
			// interval without a comparison.
			_cpuTimesDeltas = interval.cpuTimes;
			VariableScope.VariableChanged("SystemCpuLoad");
			VariableScope.VariableChanged("ProcessCpuLoad");

			// The running total is refreshed even though it is not used here, so that when the
			// profiler stops the delta in UpdateTimeBasedVariables is measured from a recent
			// snapshot.
			CoreEngine.GetCpuTimes(out _cpuTimesTotal);

			// End variable resolver bulk update
			GlobalScope.EndUpdates();
		}

		/// <summary>
		/// Periodic update that callers invoke. When the profiler is running, the interval callback
		/// handles the counters and only the time-based variables are refreshed here; otherwise
		/// this method polls the engine itself.
		/// </summary>
		public void UpdateTimeBasedVariables()
		{
			if (Engine.Profiler.IsStarted == true)
			{
				// Start variable resolver bulk update
				GlobalScope.StartUpdates();
				VariableScope.UpdateTimeBasedVariables();
				GlobalScope.EndUpdates();
			}
			else
			{
				// Without profiler intervals the memory counters are read directly, keeping the
				// previous sample for the change checks.
				var prev = _memoryCounters;
				CoreEngine.GetMemoryUsage(out _memoryCounters);

				// Start variable resolver bulk update
				GlobalScope.StartUpdates();
				VariableScope.UpdateTimeBasedVariables();
				// Load here comes from the engine's own CPU load reading, converted to a
				// percentage, instead of the interval formula.
				var load = Engine.ConvertCpuLoadToPercentage(Engine.ReadCpuLoad());
				if (load != _load)
				{
					_load = load;
					VariableScope.VariableChanged("Load");
				}

				if (_memoryCounters.MemoryUsage != prev.MemoryUsage)
				{
					VariableScope.VariableChanged("MemoryUsage");
				}
				if (_memoryCounters.WorkingSetSize != prev.WorkingSetSize)
				{
					VariableScope.VariableChanged("MemoryWorkingSet");
				}
				// The page-fault delta is the growth of the cumulative total since the previous
				// poll, e.g. totals 1200 then 1250 give 50.
				var pageFaultDelta = _memoryCounters.PageFaultsTotal - prev.PageFaultsTotal;
				if (pageFaultDelta != _pageFaultDelta)
				{
					_pageFaultDelta = pageFaultDelta;
					VariableScope.VariableChanged("MemoryPageFaults");
				}

				var c = _engine.CoreObjectCount;
				if (c != _coreObjectCount)
				{
					_coreObjectCount = c;
					VariableScope.VariableChanged("CoreObjectCount");
				}

				var l = _engine.LockedZombieCount;
				if (l != _lockedZombieCount)
				{
					_lockedZombieCount = l;
					VariableScope.VariableChanged("LockedZombieCount");
				}

				// CPU load is derived from two cumulative snapshots: the previous total is kept, a
				// new total is read, and CPUTIMES.CalculateDelta produces the per-period values
				// that the CPU variables read.
				var prevTimesTotal = _cpuTimesTotal;
				CoreEngine.GetCpuTimes(out _cpuTimesTotal);
				_cpuTimesDeltas = CPUTIMES.CalculateDelta(prevTimesTotal, _cpuTimesTotal);

				VariableScope.VariableChanged("SystemCpuLoad");
				VariableScope.VariableChanged("ProcessCpuLoad");

				// End variable resolver bulk update
				GlobalScope.EndUpdates();
			}
		}
		#endregion

		/// <summary>
		/// Set in the constructor and set to null by Dispose; most members use it without a null
		/// check, so they are only usable before Dispose.
		/// </summary>
		CoreEngine _engine;

		// Engine
		public CoreEngine Engine => _engine;

		/// <summary>
		/// The input execution group
		/// </summary>
		public ExecutionGroup InputExecutionGroup => _inputExecutionGroup;

		/// <summary>
		/// The output execution group
		/// </summary>
		public ExecutionGroup OutputExecutionGroup => _outputExecutionGroup;

		// Advanced setting: Fast forward metrics
		[JsonAttribute("fastForwardMetrics")]
		FastForwardMetrics FastForwardMetrics
		{
			// Pure pass-through to the engine, so the JSON value lives in the engine and not in
			// this object.
			get { return _engine.FastForwardMetrics; }
			set { _engine.FastForwardMetrics = value; }
		}

		// Advanced setting: Profiler Level
		[JsonAttribute("profilerLevel")]
		public int ProfilerLevel
		{
			get { return _engine.Profiler.Level; }
			set { _engine.Profiler.Level = value; }
		}

		// Advanced setting: Profiler history length
		[JsonAttribute("profilerHistoryLength")]
		public int ProfilerHistoryLength
		{
			get { return _engine.Profiler.MaxHistoryLength; }
			set { _engine.Profiler.MaxHistoryLength = value; }
		}

		// Advanced setting: MIDI Clock Sensitivity
		[JsonAttribute("midiClockSensitivity")]
		public MidiClockSensitivity MidiClockSensitivity
		{
			get;
			set;
		}

		/// <summary>
		/// Peak meter for final mixed output
		/// </summary>
		public IAudioPeaks OutputPeaks => _outputPeaks;
		/// <summary>
		/// The backing reader is also the engine's output audio source while running (see Start),
		/// not just a meter.
		/// </summary>
		AudioPeakReader _outputPeaks;

		/// <summary>
		/// Peak meter for input audio from sound card
		/// </summary>
		public IAudioPeaks InputPeaks => _inputPeaks;
		AudioPeakReader _inputPeaks;

		// Event to be triggered before/after engine starts/stops
		public event Action WillStart;
		public event Action DidStart;
		public event Action WillStop;
		public event Action DidStop;
		public event Action StartedStateChange;

		/// <summary>
		/// Changed only through the IsStarted setter, so StartedStateChange fires exactly when the
		/// value flips.
		/// </summary>
		bool _isStarted;

		// Detect state
		public bool IsStarted
		{
			get { return _isStarted; }
			// The setter is private: only Start and Stop change the state, and the event is raised
			// only on a real transition.
			private set
			{
				if (_isStarted != value)
				{
					_isStarted = value;
					if (StartedStateChange != null)
						StartedStateChange();
				}
			}
		}

		/// <summary>
		/// Null except between a successful part of Start and the matching Stop.
		/// </summary>
		internal AudioMixer OutputMixer => _outputMixer;

		/// <summary>
		/// The input peak reader doubles as the input audio source, since Start feeds it from the
		/// engine input.
		/// </summary>
		internal IAudioSource InputAudioSource => _inputPeaks;


		/// <summary>
		/// Built in Start only when EnableAudioLimiter is set; otherwise null and the mixer feeds
		/// the output peak reader directly.
		/// </summary>
		AudioLimiter _outputLimiter;
		AudioMixer _outputMixer;

		/// <summary>
		/// Created fresh by each Start and disposed by Stop; null while stopped, which
		/// GetMidiOutMuxer relies on when assigning a group.
		/// </summary>
		ExecutionGroup _inputExecutionGroup;
		ExecutionGroup _outputExecutionGroup;
		SimpleNamedRootObject _inputExecutionGroupName;
		SimpleNamedRootObject _outputExecutionGroupName;

		/// <summary>
		/// The currently active audio driver key
		/// </summary>
		public string DriverKey
		{
			// Throws instead of returning null, so callers such as Start must check
			// AudioDriverSpec first.
			get
			{
				if (AudioDriverSpec == null)
					throw new InvalidOperationException("AudioDriverSpec is null");
				return AudioDriverSpec.Key;
			}
		}


		/// <summary>
		/// Port names compare case-insensitively; the earliest enabled port keeps its name and each
		/// later match is disabled and logged. The break limits each pass to one disable, but later
		/// passes compare against the disabled port too, so three ports called "Main" still end
		/// with only the first enabled.
		/// </summary>
		void DisableDuplicatePorts(IEnumerable<Port> ports)
		{
			bool wereDuplicates = false;
			// The snapshot holds only ports enabled on entry; the Enabled check inside the loop
			// skips those already disabled during this call.
			var portList = ports.Where(x => x.Enabled).ToList();
			for (int i = 0; i < portList.Count - 1; i++)
			{
				for (int j = i + 1; j < portList.Count; j++)
				{
					if (portList[j].Enabled && string.Compare(portList[i].Name, portList[j].Name, true) == 0)
					{
						Log.WriteLine("Disabled port '{0}' because it has the same name as another port of the same kind", portList[j].Name);
						portList[j].Enabled = false;
						wereDuplicates = true;
						break;
					}
				}
			}

			// Listeners hear about the change only when at least one port was actually disabled.
			if (wereDuplicates)
				OnPortConfigurationChanged?.Invoke();
		}

		public event Action OnPortConfigurationChanged;

		// Start
		public void Start()
		{
			// A second Start while running does nothing; Stop has no matching guard.
			if (_isStarted)
				return;

			// Any exception from here on runs Stop to undo whatever was built, then is rethrown to
			// the caller.
			try
			{
				// Check for duplicate port names
				DisableDuplicatePorts(AudioInputPorts);
				// Each port kind is checked separately, so an audio and a MIDI port may share a
				// name.
				DisableDuplicatePorts(AudioOutputPorts);
				DisableDuplicatePorts(MidiInputPorts);
				DisableDuplicatePorts(MidiOutputPorts);

				// Create audio driver
				if (AudioDriverSpec == null)
				{
					// Without a selected driver nothing can start; CreateDefaults normally picks
					// the first discovered driver.
					throw new CoreException("no audio driver selected");
				}

				// Create audio driver instance
				Engine.AudioDriver = CreateAudioDriver(AudioDriverSpec);
				// Precision is applied on each Start, so changing DoublePrecisionAudio needs a
				// restart.
				Engine.Audio64 = DoublePrecisionAudio;

				// Every driver channel is first reset to disabled with index -1, so only channels
				// that ports enable below are used.
				AudioDriver driver = Engine.AudioDriver;

				// Disable all channels on the driver and assign sequential selected channel indicies based on order
				// enabled in routes configuration
				for (int i = 0; i < driver.OutputChannels.Length; i++)
				{
					driver.OutputChannels[i].Enabled = false;
					driver.OutputChannels[i].EnabledIndex = -1;
				}
				for (int i = 0; i < driver.InputChannels.Length; i++)
				{
					driver.InputChannels[i].Enabled = false;
					driver.InputChannels[i].EnabledIndex = -1;
				}

				// Each enabled port turns on the driver channels it maps to, using the current
				// driver key to pick its channel mapping.
				AudioInputPorts.ForEach(x => x.EnableDriverChannels(driver, DriverKey));
				AudioOutputPorts.ForEach(x => x.EnableDriverChannels(driver, DriverKey));

				// About to start
				_engine.WillStart();
				// WillStart listeners run before the channel renumbering and after the ports have
				// enabled their channels.
				if (WillStart != null)
					WillStart();

				// Renumber the selected output channels starting from zero
				int selectedOutputIndex = 0;
				// Enabled channels get dense indices in driver order. Example: with outputs 2, 3
				// and 6 enabled they get 0, 1 and 2, and selectedOutputIndex ends at 3.
				for (int i = 0; i < driver.OutputChannels.Length; i++)
				{
					if (driver.OutputChannels[i].Enabled)
						driver.OutputChannels[i].EnabledIndex = selectedOutputIndex++;
				}

				// Renumber the selected input channels starting from zero
				int selectedInputIndex = 0;
				for (int i = 0; i < driver.InputChannels.Length; i++)
				{
					if (driver.InputChannels[i].Enabled)
						driver.InputChannels[i].EnabledIndex = selectedInputIndex++;
				}

				// Setup input and output execution groups
				_inputExecutionGroup = new ExecutionGroup(_inputExecutionGroupName) { DebugName = "Environment Input" };
				// New groups are built on every Start around the persistent name objects, so the
				// profiler sees the same names each run.
				_outputExecutionGroup = new ExecutionGroup(_outputExecutionGroupName) { DebugName = "Environment Output" };

				// Setup output mixer
				_outputMixer = new AudioMixer();
				_outputMixer.Group = _outputExecutionGroup;
				_outputMixer.DebugName = "Main Output Mixer";
				// The mixer applies master and song output gain as its two alternate gains; the
				// setters below update it live while running.
				_outputMixer.AltGain1 = _masterOutputGain;
				_outputMixer.AltGain2 = _songOutputGain;
				// The main mixer gets one channel per enabled output channel, matching the dense
				// indices just assigned.
				for (int i = 0; i < selectedOutputIndex; i++)
				{
					_outputMixer.Channels.Add(new AudioMixerChannel() { ResolvePendingGain = true, DebugName = _outputMixer.DebugName });
				}

				// Give each audio out port access to the gains
				foreach (var ap in AudioOutputPorts)
				{
					// Output ports get both gains so their peak readings can be scaled to match
					// what the mixer outputs.
					ap.SetPeakScale(_masterOutputGain, _songOutputGain);
				}

				// Input port
				_inputPeaks.AudioSource = Engine.InputAudioSource;

				// Create limiter
				if (EnableAudioLimiter)
				{
					// The limiter sits between the mixer and the peak reader, so the meters read
					// the limited signal.
					_outputLimiter = new AudioLimiter { Group = _outputExecutionGroup, Gain = 1.0f, Threshold = AudioLimiterThreshold };
					_outputLimiter.AudioSource = _outputMixer;
					_outputPeaks.AudioSource = _outputLimiter;
				}
				else
				{
					_outputPeaks.AudioSource = _outputMixer;
				}

				// The engine pulls its output through the peak reader, giving the chain mixer →
				// (limiter) → peaks → engine.
				Engine.OutputAudioSource = _outputPeaks;

				// Start audio ports
				AudioInputPorts.Where(x => x.Enabled).ForEach(x => x.Start(this, _inputExecutionGroup, _outputExecutionGroup));
				// Only enabled ports start; audio ports get both groups, while MIDI input ports
				// join the input group and MIDI output ports the output group.
				AudioOutputPorts.Where(x => x.Enabled).ForEach(x => x.Start(this, _inputExecutionGroup, _outputExecutionGroup));

				// Start MIDI ports
				MidiInputPorts.Where(x => x.Enabled).ForEach(x => x.Start(this, _inputExecutionGroup));
				MidiOutputPorts.Where(x => x.Enabled).ForEach(x => x.Start(this, _outputExecutionGroup));

				// Setup MIDI clocks
				if (Edition.Has(Feature.MidiClock))
				{
					// Listing a device as a clock device creates its MIDI device entry here even
					// if no port uses it, so clock connections have a device to attach to.
					MidiInputClockDevices.ForEach(x => GetMidiInRouter(x));
					MidiOutputClockDevices.ForEach(x => GetMidiOutMuxer(x));
				}

				// Devices created by ports or clock setup are moved into the input group, together
				// with each device's router and injector.
				_midiInDevices.ForEach(x =>
				{
					x.Router.Group = _inputExecutionGroup;
					x.Injector.Group = _inputExecutionGroup;
					x.Group = _inputExecutionGroup;
				});

				// Output devices join the output group; their muxers got a group when
				// GetMidiOutMuxer created them.
				_midiOutDevices.ForEach(x =>
				{
					x.Group = _outputExecutionGroup;
				});

				// The shared injector is driven by the input group, alongside the per-device
				// injectors.
				_midiInjector.Group = _inputExecutionGroup;

				// Metronome
				SetupMetronomeSounds();
				// Sound selection is applied on each Start, so a metronome kind change takes
				// effect on restart.
				_metronomeSounds.Group = _outputExecutionGroup;

				// Connect metronome to metronome output (if it exists)
				var metronomeOutputPort = AudioOutputPorts.Where(x => x.Enabled && x.Name == "Metronome").FirstOrDefault();
				// The metronome port is found by the literal, untranslated name "Metronome", as
				// created by CreateMetronomePort.
				if (metronomeOutputPort != null)
				{
					foreach (var channel in metronomeOutputPort.AudioMixer.Channels)
					{
						// Each channel of the metronome port's mixer takes channel 0 of the
						// metronome sounds at full mix and soft gain, so every port channel
						// carries the same click.
						var e = new AudioMixerEntry()
						{
							Channel = 0,
							Source = _metronomeSounds,
							MixLevel = 1.0f,
							SoftGainLevel = 1.0f,
						};
						channel.Entries.Add(e);
					}
				}

				// Output peak reader
				_outputPeaks.Group = _outputExecutionGroup;

				// Input peak reader
				_inputPeaks.Group = _inputExecutionGroup;

				// Activate input and output
				_inputExecutionGroup.Start(_engine);
				// The input group is started before the output group, and both before the engine
				// itself starts.
				_outputExecutionGroup.Start(_engine);

				// Start driver
				_engine.Start();

				// Started
				IsStarted = true;
				// DidStart listeners run after the engine is started and IsStarted is true.
				if (DidStart != null)
					DidStart();

				// Setup master peak meters
				AudioInputPorts.Where(x => x.Enabled && x.IncludeInMasterIndicator).ForEach(x => _masterInputPeaks.AddSource(x.Peaks));
				// Master meters collect the peaks of enabled ports flagged for the master
				// indicator; Stop resets them so the next Start rebuilds the source list.
				AudioOutputPorts.Where(x => x.Enabled && x.IncludeInMasterIndicator).ForEach(x => _masterOutputPeaks.AddSource(x.Peaks));
			}
			catch (Exception)
			{
				// Stop copes with partial setup through its null checks, so it can undo a Start
				// that failed at any step.
				Stop();
				throw;
			}
		}

		// Stop
		public void Stop()
		{
			// Stopping...
			if (WillStop != null)
				WillStop();

			// Stop the engine
			_engine.Stop();

			// Disconnect metronome to metronome output (if it exists)
			var metronomeOutputPort = AudioOutputPorts.Where(x => x.Enabled && x.Name == "Metronome").FirstOrDefault();
			// The metronome mixer entries added in Start are removed here; the mixer null check
			// covers a port that was never started.
			if (metronomeOutputPort != null && metronomeOutputPort.AudioMixer != null)
			{
				// The engine is already stopped at this point, so nothing is processing while the
				// graph is taken apart.
				metronomeOutputPort.AudioMixer.DisconnectSource(_metronomeSounds);
			}

			// Stop the input/output execution groups
			if (_outputExecutionGroup != null)
				_outputExecutionGroup.Stop();
			// Groups are stopped here but disposed only after DidStop, so listeners can still
			// reach them.
			if (_inputExecutionGroup != null)
				_inputExecutionGroup.Stop();

			// Remove metronome sounds group
			_metronomeSounds.Group = null;

			// Remove injector from group
			_midiInjector.Group = null;

			// Remove ports from their groups
			_midiInDevices.ForEach(x =>
			{
				// Each device and its router and injector leave their groups before disposal, and
				// the lists are cleared so the next Start creates new devices.
				x.Injector.Group = null;
				x.Router.Group = null;
				x.Group = null;
				x.Dispose();
			});
			_midiOutDevices.ForEach(x =>
			{
				x.Muxer.Group = null;
				x.Group = null;
				x.Dispose();
			});
			// After this FindMidiInDevice and FindMidiOutDevice return null until the next Start
			// recreates devices.
			_midiInDevices.Clear();
			_midiOutDevices.Clear();

			// Remove ports from their groups
			MidiInputPorts.ForEach(x => x.Stop());
			// Ports are stopped whether or not they were enabled, since Start may have failed
			// after starting only some of them.
			MidiOutputPorts.ForEach(x => x.Stop());
			AudioInputPorts.ForEach(x => x.Stop());
			AudioOutputPorts.ForEach(x => x.Stop());

			// Remove outputs
			Engine.OutputAudioSource = null;

			// Clear groups from output peaks
			if (_outputPeaks != null)
			{
				// Peak readers are kept but unhooked from source and group, ready for the next
				// Start.
				_outputPeaks.Group = null;
				_outputPeaks.AudioSource = null;
			}

			// Clear groups from input peaks
			if (_inputPeaks != null)
			{
				_inputPeaks.Group = null;
				_inputPeaks.AudioSource = null;
			}

			// Remove mixers
			if (_outputMixer != null)
			{
				// Mixer and limiter are disposed and set to null; the gain setters check
				// _outputMixer for null and skip it while stopped.
				_outputMixer.Group = null;
				_outputMixer.Dispose();
				_outputMixer = null;
			}

			// Remove limiter
			if (_outputLimiter != null)
			{
				_outputLimiter.Group = null;
				_outputLimiter.Dispose();
				_outputLimiter = null;
			}

			// Remove output driver
			if (Engine.AudioDriver != null)
			{
				// The driver is detached from the engine before it is disposed.
				var driver = Engine.AudioDriver;
				Engine.AudioDriver = null;
				driver.Dispose();
			}

			// Update state
			IsStarted = false;
			// DidStop runs after IsStarted becomes false and before the execution groups are
			// disposed.
			if (DidStop != null)
				DidStop();

			// Delete execution groups
			if (_inputExecutionGroup != null)
			{
				// Disposing and nulling the groups lets a later Start or GetMidiOutMuxer see that
				// nothing is running.
				_inputExecutionGroup.Dispose();
				_inputExecutionGroup = null;
			}
			if (_outputExecutionGroup != null)
			{
				_outputExecutionGroup.Dispose();
				_outputExecutionGroup = null;
			}

			// Reset master peaks
			_masterOutputPeaks.Reset();
			// Resets the master readers, removing the sources that Start added.
			_masterInputPeaks.Reset();
		}
		#region Ports

		/// <summary>
		/// MIDI devices live only while running: they are created by GetMidiInRouter and
		/// GetMidiOutMuxer and disposed and cleared by Stop, with names unique within each list.
		/// </summary>
		List<MidiDeviceIn> _midiInDevices;
		List<MidiDeviceOut> _midiOutDevices;

		// Get the list of currently active midi devices
        public IEnumerable<MidiDeviceIn> ActiveMidiDevices => _midiInDevices;

		// Connect/disconnect midi clock listeners
		public void ConnectMidiClockListener(MidiClockListener listener)
		{
			// Without the clock feature every clock call below returns at once.
			if (!Edition.Has(Feature.MidiClock))
				return;

			// Only devices that exist now and are listed as clock inputs get the listener, so this
			// needs to run after Start has created them.
			_midiInDevices.Where(x => MidiInputClockDevices.Contains(x.Name)).ForEach(x => x.MidiClockTarget = listener);
		}
		public void DisconnectMidiClockListener(MidiClockListener listener)
		{
			if (!Edition.Has(Feature.MidiClock))
				return;

			// Clears the clock target on every clock input device; the listener argument is not
			// checked.
			ConnectMidiClockListener(null);
		}

		// Connect/disconnect midi clock targets
		public void ConnectMidiClockTargets(MidiClockGenerator generator)
		{
			if (!Edition.Has(Feature.MidiClock))
				return;

			// Adds each existing clock output device to the generator's targets; calling it twice
			// adds them twice.
			_midiOutDevices.Where(x => MidiOutputClockDevices.Contains(x.Name)).ForEach(x => generator.Targets.Add(x));
		}
		public void DisconnectMidiClockTargets(MidiClockGenerator generator)
		{
			if (!Edition.Has(Feature.MidiClock))
				return;

			// Clears every target of the generator, including any not added by
			// ConnectMidiClockTargets.
			generator.Targets.Clear();
		}

		// Find a MIDI in device by name
		public MidiDeviceIn FindMidiInDevice(string name)
		{
			// Exact, case-sensitive name match over the devices created by the current Start.
			return _midiInDevices.FirstOrDefault(x => x.Name == name);
		}

		// Find a MIDI out device by name
		public MidiDeviceOut FindMidiOutDevice(string name)
		{
			return _midiOutDevices.FirstOrDefault(x => x.Name == name);
		}

		// Get or create a MIDI in device
		internal MidiRouter GetMidiInRouter(string deviceName)
		{
			// Find the device
			MidiDeviceIn ds = _midiInDevices.FirstOrDefault(x => x.Name == deviceName);
			// Get-or-create: the first request for a name builds the device, and later requests
			// reuse its router.
			if (ds == null)
			{
				ds = new MidiDeviceIn(deviceName);
				ds.DebugName = deviceName;
				_midiInDevices.Add(ds);
				ds.Injector = new MidiInjector();
				ds.Injector.DebugName = deviceName;
				// Input goes injector → router, and the injector is set to delay injected events
				// by one buffer.
				ds.Injector.DelayOneBuffer = true;
				ds.Router = new MidiRouter();
				ds.Router.MidiSource = ds.Injector;
				ds.Router.DebugName = deviceName;
			}

			return ds.Router;
		}

		// Get or create a MIDI out device
		internal MidiMuxer GetMidiOutMuxer(string deviceName)
		{
			// Get-or-create, matching GetMidiInRouter; the muxer becomes the device's MIDI source.
			MidiDeviceOut ds = _midiOutDevices.FirstOrDefault(x => x.Name == deviceName);
			if (ds == null)
			{
				// Create the out device
				ds = new MidiDeviceOut(deviceName);
				_midiOutDevices.Add(ds);

				// Need a muxer for clocks
				ds.Muxer = new MidiMuxer(false);
				ds.Muxer.DebugName = "MIDI Out Device Muxer";
				// Takes whatever output group exists now, which is null while stopped.
				ds.Muxer.Group = _outputExecutionGroup;

				// Link to the actual MIDI source
				ds.MidiSource = ds.Muxer;
			}
			// Returns the existing muxer for a known name, so several callers share one muxer per
			// device.
			return ds.Muxer;
		}

		// Fire all sounds off messages
		public void FireAllSoundsOff()
		{
			// Does nothing while stopped, since the device list is empty then.
			if (IsStarted == true)
			{
				// Send a sustain off, all notes off and all sounds off to each MIDI out device on each channel
				_midiOutDevices.ForEach(x =>
				{
					// Covers all 16 MIDI channels, 0 to 15, with controllers 64, 123 and 120 at
					// value 0.
					for (int i = 0; i < 16; i++)
					{
						MidiInjector.Inject(x, true, MidiEvent.MakeController(i, 64, 0, 0));
						MidiInjector.Inject(x, true, MidiEvent.MakeController(i, 123, 0, 0));
						MidiInjector.Inject(x, true, MidiEvent.MakeController(i, 120, 0, 0));
					}
				});
			}
		}
		#endregion

		/// <summary>
		/// Shared injector that Start places in the input group; separate from the per-device
		/// injectors.
		/// </summary>
		MidiInjector _midiInjector;
		public MidiInjector MidiInjector => _midiInjector;

		#region Configuration Serialization

		// List of driver specifications
		List<AudioDriverSpec> _audioDrivers;
		/// <summary>
		/// Builds a new list on every access: "Null Audio" first, then one Multi entry per
		/// configuration, then the discovered drivers.
		/// </summary>
		public List<AudioDriverSpec> AudioDrivers 
		{ 
			get
			{
				_audioDrivers = new List<AudioDriverSpec>();
				_audioDrivers.Add(new AudioDriverSpec(AudioDriverType.Null, "Null Audio", T("Null Audio")));
				_audioDrivers.AddRange(MultiDriverConfigs.Select(x => new AudioDriverSpec(AudioDriverType.Multi, x.Name, x.Name)));
				// Discovery runs on each access, so repeated reads can be slow and can reflect
				// changes in the installed drivers.
				_audioDrivers.AddRange(AudioDriverSpec.DiscoverAll());
				return _audioDrivers;
			}
		}

		// List of ASIO driver configurations for Multi-drivers
		[JsonAttribute("multiDriverConfigs")]
		public ObservableList<MultiDriverConfig> MultiDriverConfigs;

		// List of input ports ports
		[JsonAttribute("audioInputPorts")]
		public List<EnvironmentAudioInputPort> AudioInputPorts;

		// List of output ports ports
		[JsonAttribute("audioOutputPorts")]
		public List<EnvironmentAudioOutputPort> AudioOutputPorts;

		// List of MIDI input ports ports
		[JsonAttribute("midiInputPorts")]
		public List<EnvironmentMidiInputPort> MidiInputPorts;

		// List of MIDI output ports ports
		[JsonAttribute("midiOutputPorts")]
		public List<EnvironmentMidiOutputPort> MidiOutputPorts;

		// MIDI Clock devices
		[JsonAttribute("midiInputClockDevices")]
		public List<string> MidiInputClockDevices;

		[JsonAttribute("midiOutputClockDevices")]
		public List<string> MidiOutputClockDevices;

		// The global global plugin path
		[JsonAttribute("vstPluginPath")]
		string _vstPluginPath;

		// Configuration settings for each audio driver
		[JsonAttribute("audioDriverSettings")]
		Dictionary<string, AudioDriverSettings> _audioDriverSettings;

		// Get config data for an audio driver
		public object GetAudioDriverConfigData(AudioDriverSpec driverSpec)
		{
			// MultiDrivers...
			if (driverSpec.Type == AudioDriverType.Multi)
			{
				// Multi drivers are resolved by name against the saved configurations; an unknown
				// name throws instead of returning null.
				var driverConfig = MultiDriverConfigs.FirstOrDefault(x => x.Name == driverSpec.Name);
				if (driverConfig == null)
					throw new InvalidOperationException(string.Format(T("Failed to create audio driver, unknown multi-driver configuration '{0}'"), driverSpec.Name));
				return driverConfig;
			}

			// Other driver types need no extra configuration data.
			return null;
		}

		// Getter/Setter for audio driver settings
		public AudioDriverSettings GetDriverSettings(AudioDriverSpec driver)
		{
			AudioDriverSettings settings;
			// Settings are keyed by driver key; a missing entry returns null and CreateAudioDriver
			// then keeps the driver's defaults.
			if (_audioDriverSettings.TryGetValue(driver.Key, out settings))
			{
				return settings;
			}

			return null;
		}


		public void SetDriverSettings(AudioDriverSpec driver, AudioDriverSettings settings)
		{
			// Adds or replaces the entry for this key, which is serialized with the rest of the
			// configuration.
			_audioDriverSettings[driver.Key] = settings;
		}

		// Create and configure an audio driver
		public AudioDriver CreateAudioDriver(AudioDriverSpec driverSpec)
		{
			// Saved sample rate, buffer size and shared mode are only requests; the driver gets
			// them before Start uses it.
			var driver = new AudioDriver(_engine, driverSpec);

			// Setup driver parameters
			var settings = GetDriverSettings(driverSpec);
			if (settings != null)
			{
				driver.RequestedSampleRate = settings.SampleRate;
				driver.RequestedBufferSize = settings.BufferSize;
				driver.SharedMode = settings.SharedMode;
			}

			return driver;
		}


		/// <summary>
		/// Forwards an unload notification to every MIDI port, enabled or not.
		/// </summary>
		public void OnUnloadMidiPorts()
		{
			MidiPorts.ForEach(x => x.OnUnload());
		}

		public void OnLoadMidiPorts()
		{
			MidiPorts.ForEach(x => x.OnLoad());
		}


		/// <summary>
		/// These are lazy concatenations: each enumeration reads the current lists, inputs before
		/// outputs.
		/// </summary>
		public IEnumerable<EnvironmentAudioPort> AudioPorts => AudioInputPorts.Cast<EnvironmentAudioPort>().Concat(AudioOutputPorts);
		public IEnumerable<EnvironmentMidiPort> MidiPorts => MidiInputPorts.Cast<EnvironmentMidiPort>().Concat(MidiOutputPorts);

		/// <summary>
		/// MIDI ports come before audio ports in these sequences.
		/// </summary>
		public IEnumerable<Port> InputPorts => MidiInputPorts.Cast<Port>().Concat(AudioInputPorts);
		public IEnumerable<Port> OutputPorts => MidiOutputPorts.Cast<Port>().Concat(AudioOutputPorts);

		/// <summary>
		/// Order: MIDI inputs, audio inputs, MIDI outputs, audio outputs.
		/// </summary>
		public IEnumerable<Port> AllPorts => InputPorts.Concat(OutputPorts);

		public string VstPluginPath
		{
			get { return _vstPluginPath; }
			set { _vstPluginPath = value; }
		}

		// Advanced settings...

		// Thread pool size
		[JsonAttribute("threadPoolSize")]
		public int ThreadPoolSize
		{
			get { return Engine.ThreadPoolSize; }
			set { Engine.ThreadPoolSize = value; }
		}

		// Paging thread mode
		[JsonAttribute("pagingThreadMode")]
		public PagingThreadMode PagingThreadMode
		{
			// PagingThreadMode is static on CoreEngine, so this setting applies to every engine,
			// not just this one.
			get { return CoreEngine.PagingThreadMode; }
			set { CoreEngine.PagingThreadMode = value; }
		}

		// Thread affinity mode
		[JsonAttribute("threadAffinityMode")]
		public ThreadAffinityMode ThreadAffinityMode
		{
			get { return Engine.ThreadAffinityMode; }
			set { Engine.ThreadAffinityMode = value; }
		}

		[Obfuscation(Exclude = true)]
		bool SecretProperty { get; set; }

		// Multi-processor mode
		[JsonAttribute("multiProcessorMode")]
		public MultiProcessorMode MultiProcessorMode
		{
			get { return Engine.MultiProcessorMode; }
			set { Engine.MultiProcessorMode = value; }
		}

		// SRC Quality
		[JsonAttribute("sampleRateConversionQuality")]
		public SrcQuality SampleRateConversionQuality
		{
			get { return Engine.SampleRateConversionQuality; }
			set { Engine.SampleRateConversionQuality = value; }
		}

		// Use audio limiter
		[JsonAttribute("enableAudioLimiter")]
		public bool EnableAudioLimiter { get; set; }

		// Audio limiter threshold
		[JsonAttribute("audioLimiterThreshold")]
		public float AudioLimiterThreshold { get; set; }

		// Buffer count
		[JsonAttribute("bufferCount")]
		public int BufferCount
		{
			get { return _engine.BufferCount; }
			set { _engine.BufferCount = value; }
		}

		// Power plan management
		[JsonAttribute("powerPlan")]
		public string PowerPlan
		{
			get { return _engine.PowerPlan; }
			set { _engine.PowerPlan = value; }
		}

		// Double precision audio
		[JsonAttribute("doublePrecisionAudio")]
		public bool DoublePrecisionAudio { get; set; }

        /// <summary>
        /// The current audio driver
        /// </summary>
        [JsonAttribute("audioDriver")]
		public AudioDriverSpec AudioDriverSpec { get; set; }

		// Peak metering

		// The peaks of all (currently) enabled inputs/outputs that are flagged as able to contribute to a master vu meter for mic clipping warnings etc...
		CoalescedAudioPeakReader _masterInputPeaks;
		/// <summary>
		/// Coalesced readers combine several port peak sources; sources are added in Start and
		/// removed by Reset in Stop.
		/// </summary>
		CoalescedAudioPeakReader _masterOutputPeaks;

        /// <summary>
        /// Returns an IAudioPeaks tracking the master audio input
        /// </summary>
        public IAudioPeaks MasterInputPeaks => _masterInputPeaks;

        /// <summary>
        /// Returns an IAudioPeaks tracking the master audio output
        /// </summary>
        public IAudioPeaks MasterOutputPeaks => _masterOutputPeaks;

        /// <summary>
        /// Read the MIDI activity for all output devices that are flagged as able to contribute to a master indicator
        /// </summary>
        public MidiActivityLevel ReadMidiOutputActivity()
        {
            // Returns the highest activity over enabled ports flagged for the master indicator, or
            // None if there are none.
            MidiActivityLevel level = MidiActivityLevel.None;

            // Scanning stops as soon as the level reaches Command.
            for (int i=0; i<MidiOutputPorts.Count && level != MidiActivityLevel.Command; i++)
            {
                var port = MidiOutputPorts[i];
                if (port.Enabled && port.IncludeInMasterIndicator)
                {
                    var a = port.ReadActivity();
                    if (a > level)
                        level = a;
                }
            }

            return level;
        }

        /// <summary>
        /// Read the MIDI activity for all input devices that are flagged as able to contribute to a master indicator
        /// </summary>
        public MidiActivityLevel ReadMidiInputActivity()
        {
            MidiActivityLevel level = MidiActivityLevel.None;

            // Same scan as the output version, over MIDI input ports.
            for (int i = 0; i < MidiInputPorts.Count && level != MidiActivityLevel.Command; i++)
            {
                var port = MidiInputPorts[i];
                if (port.Enabled && port.IncludeInMasterIndicator)
                {
                    var a = port.ReadActivity();
                    if (a > level)
                        level = a;
                }
            }

            return level;
        }

        /// <summary>
        /// Fired when the master output gain changes
        /// </summary>
        public event Action MasterOutputGainChanged;
        public event Action MasterInputGainChanged;

		/// <summary>
		/// Applied to the live mixer when one exists and kept for the next Start otherwise.
		/// </summary>
		float _masterOutputGain;
        /// <summary>
        /// Sets the master output gain
        /// </summary>
        [JsonAttribute("masterOutputGain")]
        public float MasterOutputGain
        {
            get { return _masterOutputGain; }
            set
            {
                // The value is stored before the mixer, listeners and port peak scales are
                // updated, so all of them read the new gain.
                _masterOutputGain = value;
                if (_outputMixer != null)
                {
                    _outputMixer.AltGain1 = value;
                }
                if (MasterOutputGainChanged != null)
                    MasterOutputGainChanged();

                // Peak scaling uses both gains, so each gain setter pushes the pair.
                foreach (var ap in AudioOutputPorts)
                {
                    ap.SetPeakScale(_masterOutputGain, _songOutputGain);
                }
            }
        }

		/// <summary>
		/// Only the master gains raise change events; song gain changes update the mixer and ports
		/// without notification.
		/// </summary>
		float _songOutputGain;
		public float SongOutputGain
        {
            get { return _songOutputGain; }
            set
            {
                _songOutputGain = value;
                if (_outputMixer != null)
                {
                    _outputMixer.AltGain2 = value;
                }
                foreach (var ap in AudioOutputPorts)
                {
                    ap.SetPeakScale(_masterOutputGain, _songOutputGain);
                }
            }
        }

		/// <summary>
		/// Input gains are pushed straight to the ports, not to a mixer, so they apply whether or
		/// not the environment is running.
		/// </summary>
		void ApplyInputGain()
		{
			for (int i = 0; i < AudioInputPorts.Count; i++)
				AudioInputPorts[i].SetInputGains(_masterInputGain, _songInputGain);
		}

		float _masterInputGain;
		[JsonAttribute("masterInputGain")]
		public float MasterInputGain
		{
			get { return _masterInputGain; }
			set
			{
				// MasterInputGainChanged fires after the ports have the new value.
				_masterInputGain = value;
				ApplyInputGain();
				if (MasterInputGainChanged != null)
					MasterInputGainChanged();
			}
		}

		float _songInputGain;
		public float SongInputGain
		{
			get { return _songInputGain; }
			set
			{
				_songInputGain = value;
				ApplyInputGain();
			}
		}

		/// <summary>
		/// Create any default ports that don't exist
		/// </summary>
		public void CreateDefaults()
		{
			// Only fills gaps, so a loaded configuration is never overwritten.
			if (AudioDriverSpec == null)
			{
				// Select first audio driver
				var driverSpec = AudioDrivers.FirstOrDefault(x => x.Type != AudioDriverType.Null && x.Type != AudioDriverType.Multi);
				// If only Null and Multi drivers exist, AudioDriverSpec stays null and Start will
				// throw.
				if (driverSpec != null)
				{
					AudioDriverSpec = driverSpec;
				}
			}

			// Each list gets its defaults only when empty; a configuration with any port of a kind
			// keeps exactly what it has.
			if (AudioOutputPorts.Count == 0)
			{
				var p = new EnvironmentAudioOutputPort
				{
					Name = T("Main Speakers"),
					Enabled = true,
					Default = true,
				};
				p.Channels.Add(new EnvironmentAudioPortChannel() { Name = T("Left") });
				p.Channels.Add(new EnvironmentAudioPortChannel() { Name = T("Right") });
				AudioOutputPorts.Add(p);
				// The metronome port is added only alongside the default speakers, or by direct
				// calls to CreateMetronomePort.
				CreateMetronomePort();
			}

			if (AudioInputPorts.Count == 0)
			{
				var p = new EnvironmentAudioInputPort
				{
					Name = T("Main Microphone"),
					Enabled = true,
				};
				p.Channels.Add(new EnvironmentAudioPortChannel() { Name = T("Left") });
				p.Channels.Add(new EnvironmentAudioPortChannel() { Name = T("Right") });
				AudioInputPorts.Add(p);
			}

			if (MidiInputPorts.Count == 0)
			{
				MidiInputPorts.Add(new EnvironmentMidiInputPort
				{
					Name = T("Main Keyboard"),
					Enabled = true,
					Default = true,
				});
                // The onscreen keyboard port is added only when defaults are created; the method
                // itself skips it if the name is already present.
                CreateOnscreenKeyboardInPort();
			}

			if (MidiOutputPorts.Count == 0)
			{
				MidiOutputPorts.Add(new EnvironmentMidiOutputPort
				{
					Name = T("External Synth"),
					Enabled = true,
				});
                CreateOnscreenKeyboardOutPort();
            }
		}

		public void CreateOnscreenKeyboardInPort()
		{
            // Matches the translated name, so the check depends on the current language.
            if (!MidiInputPorts.Any(x => x.Name == T("Onscreen Keyboard")))
            {
                MidiInputPorts.Add(new EnvironmentMidiInputPort
                {
                    Name = T("Onscreen Keyboard"),
                    Enabled = true,
                    MidiDevices = new List<string> { T("Onscreen Keyboard") },
                });
            }
        }

		public void CreateOnscreenKeyboardOutPort()
		{
            if (!MidiOutputPorts.Any(x => x.Name == T("Onscreen Keyboard")))
            {
                MidiOutputPorts.Add(new EnvironmentMidiOutputPort
                {
                    Name = T("Onscreen Keyboard"),
                    Enabled = true,
                    MidiDevices = new List<string> { T("Onscreen Keyboard") },
                });
            }
        }

		public void CreateMetronomePort()
		{
            // Uses the literal name "Metronome" because Start and Stop look the port up by that
            // exact name.
            if (!AudioOutputPorts.Any(x => x.Name == "Metronome"))
            {
                var p = new EnvironmentAudioOutputPort
                {
                    Name = "Metronome",
                    Enabled = true
                };
                p.Channels.Add(new EnvironmentAudioPortChannel() { Name = T("Signal") });
                AudioOutputPorts.Add(p);
            }
        }

		#endregion

		/// <summary>
		/// Set once in the constructor; the private setters keep them fixed for the object's
		/// lifetime.
		/// </summary>
		public GlobalScope GlobalScope { get; private set; }
		public OnscreenKeyboardDevice OnscreenKeyboardDevice { get; private set; }
		public VariableResolver VariableResolver { get; private set; }
		public VariableScope VariableScope { get; private set; }

		/// <summary>
		/// Raises StatusText; with no subscribers the message is dropped.
		/// </summary>
		public void WriteStatusText(string message, LogLevel level = LogLevel.Info)
		{
			// Send to anything interested
			if (StatusText != null)
				StatusText(message, level);
		}
		public event Action<string, LogLevel> StatusText;

		// Metronome sounds
		void SetupMetronomeSounds()
		{
			// Kinds other than the three listed leave the previous sound names in place.
			switch (MetronomeSoundsKind)
			{
				case MetronomeSoundsKind.Classic:
					_metronomeSounds.MeasureSound = "DING";
					_metronomeSounds.BeatSound = "TICK";
					break;

				case MetronomeSoundsKind.Modern:
					_metronomeSounds.MeasureSound = "PINGHI";
					_metronomeSounds.BeatSound = "PINGLO";
					break;

				case MetronomeSoundsKind.Custom:
					_metronomeSounds.MeasureSound = MetronomeMeasureSound;
					_metronomeSounds.BeatSound = MetronomeBeatSound;
					break;
			}
		}
		[JsonAttribute("metronomeSoundsKind")]
		public MetronomeSoundsKind MetronomeSoundsKind { get; set; }

		[JsonAttribute("metronomeBeatSound")]
		public string MetronomeBeatSound { get; set; }
		[JsonAttribute("metronomeMeasureSound")]
		public string MetronomeMeasureSound { get; set; }
		/// <summary>
		/// Created once in the constructor and reused across restarts; Start assigns its group and
		/// OnMasterTransportChanged its transport.
		/// </summary>
		MetronomeSounds _metronomeSounds;
		public MetronomeSounds MetronomeSounds => _metronomeSounds;

		/// <summary>
		/// Plain serialized fields; nothing in this class reads them.
		/// </summary>
		[JsonAttribute("metronomeSoundsGain")]
		public float SharedMetronomeSoundsGain;
		[JsonAttribute("metronomeSoundsMeasureBeatBalance")]
		public float SharedMetronomeSoundsMeasureBeatBalance;
		[JsonAttribute("metronomeSoundsEnabled")]
		public bool SharedMetronomeSoundsEnabled;
		[JsonAttribute("metronomeMeasureSoundsEnabled")]
		public bool SharedEnableMetronomeMeasureSounds;
		[JsonAttribute("metronomePerSongSounds")]
		public bool MetronomePerSongSounds;

		#region Master Transport Group

		/// <summary>
		/// The group is stored in the engine; this setter moves the MasterTransportChanged
		/// subscription from the old group to the new one, so only one group is subscribed at a
		/// time.
		/// </summary>
		public TransportGroup MasterTransportGroup
		{
			get { return Engine.MasterTransportGroup; }
			set
			{
				// Unsubscribing before the assignment stops an old group from calling back after
				// it is replaced.
				if (Engine.MasterTransportGroup != null)
					Engine.MasterTransportGroup.MasterTransportChanged -= OnMasterTransportChanged;

				Engine.MasterTransportGroup = value;

				if (Engine.MasterTransportGroup != null)
					Engine.MasterTransportGroup.MasterTransportChanged += OnMasterTransportChanged;

				// Listeners hear about the group change before the transport rebinding below.
				if (MasterTransportGroupChanged != null)
					MasterTransportGroupChanged();

				// Called directly so the transport binding and metronome follow the new group at
				// once, even if it never raises MasterTransportChanged.
				OnMasterTransportChanged();
			}
		}

		public event Action MasterTransportGroupChanged;
		public event Action MasterTransportChanged;
		public event Action MasterTransportStateChanged;

		/// <summary>
		/// Transport whose StateChanged is currently subscribed; kept so the handler can be removed
		/// when the transport changes.
		/// </summary>
		Transport _prevMasterTransport;
		void OnMasterTransportChanged()
		{
			// To avoid having to declare ObvolioMasterTransportGroup.MasterTransportStateChanged,
			// we rebind events when it changes
			if (_prevMasterTransport != null)
			{
				_prevMasterTransport.StateChanged -= OnMasterTransportStateChanged;
			}
			// Rebinding moves the StateChanged subscription from the old transport to the current
			// one, or to none when MasterTransport is null.
			_prevMasterTransport = MasterTransport;
			if (_prevMasterTransport != null)
			{
				_prevMasterTransport.StateChanged += OnMasterTransportStateChanged;
			}

			// Notify listeners
			if (MasterTransportChanged != null)
				MasterTransportChanged();
			// A transport change is also reported as a state change, since the new transport's
			// state may differ from the old one's.
			OnMasterTransportStateChanged();

			// Update the metronome to the new master transport
			_metronomeSounds.Transport = _prevMasterTransport;
		}

		/// <summary>
		/// Relays the current transport's StateChanged to MasterTransportStateChanged.
		/// </summary>
		void OnMasterTransportStateChanged()
		{
			// Notify listeners
			if (MasterTransportStateChanged != null)
				MasterTransportStateChanged();
		}

		// If a master transport group is assigned, this will return
		// the active song's transport.  A null return indicates either
		// there is no assigned transport group, or the transport group 
		// returned no transport.
		public Transport MasterTransport
		{
			// Null when no group is assigned or the group reports no transport.
			get
			{
				if (Engine.MasterTransportGroup == null)
					return null;

				return Engine.MasterTransportGroup.MasterTransport;
			}
		}
		#endregion

		/// <summary>
		/// Name and sort order the profiler shows for this object, which the constructor registers
		/// as the root for the engine handle.
		/// </summary>
		string IRootObjectName.Name => T("Engine Cycle");
		int IRootObjectName.SortOrder => -100;
	}
}
