using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Topten.JsonKit;
using Obvolio.Core;
using Obvolio.Ports;
using static Obvolio.Translation;

namespace Obvolio
{
    /// <summary> 
    /// Represents a MIDI input or output port
    /// </summary>
    public abstract class EnvironmentMidiPort : Port, Obvolio.Ports.IMidiPort
        , IJsonWriting 
        , IObjectWithMidiMonitor
        , IObjectWithDescription
    {
        /// <summary>
        /// Null until first read through MidiDevices or set from JSON.
        /// </summary>
        [Json("midiDevices")]
        List<string> _midiDevices;
        public abstract ushort ChannelMask { get; set; }
       
        /// <summary>
        /// Register JSON type factories for MIDI ports
        /// </summary>
        public static void RegisterJson()
        {
            // Chooses the concrete port class from the "kind" key that OnJsonWriting writes; any
            // other kind value throws.
            Json.RegisterTypeFactory(typeof(EnvironmentMidiPort), (reader, key) =>
            {
                if (key != "kind")
                    return null;

                return reader.ReadLiteral(literal =>
                {
                    switch ((string)literal)
                    {
                        case "inputPort":
                            return new EnvironmentMidiInputPort();
                        case "outputPort":
                            return new EnvironmentMidiOutputPort();
                        default:
                            throw new InvalidDataException(string.Format("Unknown set list entry kind: '{0}'", literal));
                    }
                });
            });
        }

        public EnvironmentMidiPort()
        {
        }

        /// <summary>
        /// KeepInstance loads settings into the existing filter, so references to MidiFilter taken
        /// before loading stay valid.
        /// </summary>
        [Json("midiFilter", KeepInstance = true)]
        MidiFilter _midiFilter = new MidiFilter();

        MidiMonitor _midiMonitor = new MidiMonitor();

        public override bool IsMidi
        {
            get
            {
                return true;
            }
        }

        public override bool IsInput
        {
            get { return this is EnvironmentMidiInputPort; }
        }

        /// <summary>
        /// Read-only legacy key: a single device name becomes a one-item device list, and writing
        /// always yields null.
        /// </summary>
        [Json("midiPort")]
        string xMidiDevice
        {
            get { return null; }
            set 
            {
                if (value != null)
                {
                    MidiDevices = new List<string>() { value };
                }
            }
        }

        [Json("color")]
        public BasicColor Color { get; set; }

        /// <summary>
        /// Check if this port is connected to a specific single MIDI device
        /// </summary>
        public bool IsUniqueDevice(string deviceName)
        {
            // A nonzero channel restriction means the port is not just a plain alias of the
            // device.
            return _midiDevices != null && _midiDevices.Count == 1 && _midiDevices[0] == deviceName
                && this.ChannelMask == 0xFFFF;
        }

        /// <summary>
        /// A list of MIDI device names for this port
        /// </summary>
        public List<string> MidiDevices
        {
            get
            {
                if (_midiDevices == null)
                    _midiDevices = new List<string>();

                return _midiDevices;
            }
            set
            {
                _midiDevices = value;
            }
        }

        /// <summary>
        /// Get's the MIDI Filter for this port
        /// </summary>
        public MidiFilter MidiFilter
        {
            get { return _midiFilter; }
        }

        /// <summary>
        /// Get's the MIDI Monitor for this port
        /// </summary>
        public MidiMonitor MidiMonitor
        {
            get { return _midiMonitor; }
        }

        /// <summary>
        /// Check if this object supports aliases
        /// </summary>
        public bool SupportsAliases
        {
            get { return true; }
        }

        /// <summary>
        /// Check if this object supports enabling and disabling
        /// </summary>
        public bool SupportsEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Check if this object is a source
        /// </summary>
        public bool IsSource
        {
            get { return this is EnvironmentMidiInputPort; }
        }

        /// <summary>
        /// Get the assignments for a specified configuration of this object
        /// </summary>
        public List<string> GetAssignments(object config)
        {
            return MidiDevices;
        }

        /// <summary>
        /// Set the assignments for a specified configuration of this object
        /// </summary>
        public void SetAssignments(object config, List<string> value)
        {
            MidiDevices = value;
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            w.WriteKey("kind");
            w.WriteStringLiteral(this is EnvironmentMidiInputPort ? "inputPort" : "outputPort");
        }

        protected override void OnNameChanged()
        {
            DescriptionChanged?.Invoke();
            base.OnNameChanged();
        }

        public event Action DescriptionChanged;

        public event Action Detached;

        /// <summary>
        /// Get a description of this object
        /// </summary>
        public string Description
        {
            get { return (IsInput ? T("Input Port") : T("Output Port")) + " - " + Name; }
        }

        /// <summary>
        /// Enumerate the different monitor probe points
        /// </summary>
        public IEnumerable<string> EnumProbePointNames()
        {
            yield return T("Pre MIDI Filter");
            yield return T("Post MIDI Filter");
        }

        /// <summary>
        /// Gets the index of the default probe point
        /// </summary>
        public int DefaultProbePoint
        {
            // Index 1 matches "Post MIDI Filter" in EnumProbePointNames.
            get { return 1; }
        }

        /// <summary>
        /// Any index other than 0 is treated as post-filter.
        /// </summary>
        protected virtual IMidiSource GetMonitorProbePoint(int probePoint)
        {
            if (probePoint != 0)
            {
                return _midiFilter.PostMonitorSource;
            }
            return _midiFilter.PreMonitorSource;
        }

        /// <summary>
        /// Start monitoring a particular probe point
        /// </summary>
        public void StartMonitoring(int probePoint, Action<MidiEvent> callback)
        {
            _midiMonitor.MidiSource = GetMonitorProbePoint(probePoint);
            _midiMonitor.Callback = callback;
        }

        /// <summary>
        /// Stop monitoring from a particular probe point
        /// </summary>
        public void StopMonitoring(int probePoint)
        {
            _midiMonitor.MidiSource = null;
            _midiMonitor.Callback = null;
        }


        public void OnLoad()
        {
        }

        public void OnUnload()
        {
            Detached?.Invoke();
        }

        public abstract MidiRecorderHook RecorderHook { get; }

        public abstract MidiActivityLevel ReadActivity();
    }
}
