/*
 * Builds the MIDI output chain for one environment output port, and exposes its entry muxer as a
 * bindable MIDI target. Each source added to Sources gets its own MidiBuffer in the muxer, at the
 * same position in the list. Start chains the muxer to the recorder hook, the port's MidiFilter,
 * an optional channel-map filter, a new controller hook and a new router. That router has one
 * entry per named device, and each entry is added to that device's output muxer. Stop clears
 * groups, then disconnects and disposes what Start created; it returns early when no router
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio
{
    public class EnvironmentMidiOutputPort : EnvironmentMidiPort
        , IBindingClass
        , IBindableMidiTarget
    {
        public EnvironmentMidiOutputPort()
        {
            _muxer = new MidiMuxer(true);
            // A Channel of -1 means no fixed output channel, which corresponds to a mask of
            // 0xFFFF.
            Channel = -1;
            // These callbacks keep muxer inputs aligned with _sources index for index. The removal
            // callback depends on that alignment to find the buffer at pos and cast it to
            // MidiBuffer.
            _sources.onItemAdded = (pos, item) =>
            {
                var buffer = new MidiBuffer();
                buffer.MidiSource = item;
                _muxer.Inputs.Insert(pos, buffer);
            };
            _sources.onItemRemoved = (pos, item) =>
            {
                var buffer = (MidiBuffer)_muxer.Inputs[pos];
                _muxer.Inputs.RemoveAt(pos);
                buffer.MidiSource = null;
                buffer.Dispose();
            };
        }

        MidiMuxer _muxer;
        public MidiMuxer Muxer { get { return _muxer; } }

        MidiControllerHook _controllerHook;
        public MidiControllerHook MidiControllerHook { get { return _controllerHook; } }

        [Json("channel")]
        public int Channel { get; set; }

        public override ushort ChannelMask
        {
            // A fixed channel becomes a single bit; for example, Channel 3 gives 0x0008.
            get { return (ushort)(Channel == -1 ? 0xFFFF : (1 << Channel)); }
            set
            {
                // Only one channel is kept. 0xFFFF or 0 gives -1, and any other mask keeps its
                // lowest set bit, so 0x0014 gives Channel 2.
                if (value == 0xFFFF)
                {
                    Channel = -1;
                    return;
                }
                for (int i=0; i<16; i++)
                {
                    if ((value & (1 << i)) != 0)
                    {
                        Channel = i;
                        return;
                    }
                }
                Channel = -1;
            }
        }

        MidiRecorderHook _recorderHook = new MidiRecorderHook();
        public override MidiRecorderHook RecorderHook { get { return _recorderHook; } }


        ObservableList<IMidiSource> _sources = new ObservableList<IMidiSource>();
        public ObservableList<IMidiSource> Sources
        {
            get { return _sources; }
        }

        public override MidiActivityLevel ReadActivity()
        {
            // The muxer is created in the constructor, so its activity can be read even before
            // Start.
            if (_muxer != null)
                return _muxer.ReadActivity();
            else
                return MidiActivityLevel.None;
        }


        /*  Overall flow diagram
         * 
         * MidiMuxer --> MidiRecorder --> MidiFilter --> ChannelMask MidiFilter --> MidiControllerHook ---\     
         *         ^   MidiSource Muxer                                                                   |     /---> MidiRouterEntry (Device#1)
         *         |                                                                                      --> MidiRouter
         *     MidiBuffer(s)                                                                                    \---> MidiRouterEntry (Device#2)
         */
        internal void Start(Environment env, ExecutionGroup group)
        {
            Log.WriteLine("MidiOutputPort Start - {0}", Name);

            // Create chain..
            _recorderHook.MidiSource = _muxer;
            _recorderHook.DebugName = Name;
            _recorderHook.TrackName = Name;
            // The recorder hook sits before the MidiFilter, so recording captures the merged
            // stream before user filtering.
            MidiFilter.MidiSource = _recorderHook;
            MidiMonitor.MidiSource = MidiFilter.PostMonitorSource;

            // The filter maps every incoming channel onto the one selected channel. For example,
            // Channel 9 sets TargetChannels to 0x200.
            if (Channel != -1 && Edition.Has(Feature.PortFilter))
            {
                _channelFilter = new MidiFilter();
                _channelFilter.Items.Add(new MidiFilterItemChannelMap()
                {
                    SourceChannels = 0xFFFF,
                    TargetChannels = (uint)1 << Channel
                });
                _channelFilter.MidiSource = (MidiFilter);
            }

            // Controller Hook -----> routers
            _controllerHook = new MidiControllerHook();
            // The controller hook reads from the channel filter when one exists, and from the
            // MidiFilter otherwise.
            _controllerHook.MidiSource = _channelFilter ?? (IMidiSource)MidiFilter;
            
            // Create routers
            _deviceRouter = new MidiRouter();
            // A new router is built on each Start. Stop checks whether it is null to know whether
            // the chain is live.
            _deviceRouter.MidiSource = (_controllerHook);
            _deviceRouter.DebugName = Name;
            foreach (var deviceName in MidiDevices)
            {
                // One entry per device: each entry is added to this router and also becomes an
                // input of that device's output muxer, which is how events reach the hardware.
                var entry = new MidiRouterEntry();
                _deviceRouter.Entries.Add(entry);

                var muxer = env.GetMidiOutMuxer(deviceName);
                muxer.Inputs.Add(entry);
            }


            // Assign to config
            _deviceRouter.Group = group;
            // The chain objects join the start group here, after all the links above have been
            // made.
            _controllerHook.Group = group;
            if (_channelFilter != null)
                _channelFilter.Group = group;
            MidiMonitor.Group = group;
            MidiFilter.Group = group;
            _recorderHook.Group = group;
            _muxer.Group = group;
            _muxer.DebugName = Name;

            // Store environment
            _environment = env;
        }

        internal void Stop()
        {
            // Calling Stop before Start, or calling it twice, does nothing because the router is
            // null.
            if (_deviceRouter == null)
                return;

            // Unassign from config
            _muxer.Group = null;
            _recorderHook.Group = null;
            MidiFilter.Group = null;
            MidiMonitor.Group = null;
            if (_channelFilter != null)
                _channelFilter.Group = null;
            _controllerHook.Group = null;
            _deviceRouter.Group = null;


            // Disconnect
            MidiFilter.MidiSource = null;
            // The monitor is disconnected along with the filter, so any monitoring started earlier
            // stops receiving events.
            MidiMonitor.MidiSource = null;
            if (_channelFilter != null)
            {
                _channelFilter.MidiSource = null;
                _channelFilter.Dispose();
                _channelFilter = null;
            }

            // Dispose config objects
            if (_controllerHook != null)
            {
                _controllerHook.MidiSource = null;
                // The controller hook is disposed and nulled because Start creates a new one each
                // time.
                _controllerHook.Dispose();
                _controllerHook = null;
            }
            if (_deviceRouter != null)
            {
                _deviceRouter.MidiSource = null;
                // Nulling the router marks the port as stopped.
                _deviceRouter.Dispose();
                _deviceRouter = null;
            }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        // IBindingClass
        string IBindingClass.Name
        {
            get { return $"globalMidiOutPort.{Name}"; }
        }

        string IBindingClass.DisplayName
        {
            get { return Name; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { return AliasNames; }
        }

        bool IBindingClass.IsSource
        {
            get { return false; }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        // IBindable
        string IBindable.DisplayName
        {
            get { return Name; }
        }

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return T("MIDI Channel");
        }

        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            // Offered only for targets. There is no omni point here; indices 0 to 15 are labelled
            // Ch1 to Ch16.
            if (targets)
            {
                for (int i = 0; i < 16; i++)
                {
                    yield return new BindingPoint(i, $"Ch{i+1}", $"Ch: {i+1}", BindingPointKind.Midi);
                }
            }
        }

        IBindingClass IBindable.Class
        {
            get { return this; }
        }

        /// <summary>
        /// The class has no indices, so every index accessor below throws.
        /// </summary>
        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new InvalidOperationException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new InvalidOperationException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new InvalidOperationException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            // The port acts as both its binding class and its only instance.
            return this;
        }

        IMidiTarget IBindableMidiTarget.GetMidiTarget()
        {
            // Returns the entry muxer, which is created in the constructor, so a binding can be
            // made before Start.
            return _muxer;
        }

        Environment _environment;
        MidiFilter _channelFilter;
        MidiRouter _deviceRouter;

        protected override IMidiSource GetMonitorProbePoint(int probePoint)
        {
            // When a channel filter exists, probe point 1 reads the stream after channel mapping.
            // Otherwise the base class returns the MidiFilter's post-monitor source.
            if (probePoint == 1 && _channelFilter != null)
            {
                return _channelFilter.PostMonitorSource;
            }

            return base.GetMonitorProbePoint(probePoint);
        }
    }
}
