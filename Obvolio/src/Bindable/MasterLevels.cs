/*
 * Exposes the master input and output gains, the master input and output peak levels and the gain
 * of each enabled audio port as one single-instance binding class. Master gains and peak levels
 * use the fixed ID values. Ports get IDs from 1000 upward, handed out the first time a port key is
 * seen and kept in two matching dictionaries for the object's lifetime. Engine start and stop
 * attach and detach per-port gain handlers, and gain changes are reported through the shared value
 * change source under the matching ID. Peak levels are events: listeners are grouped per
 * direction, and each group is subscribed to the peak manager only while it has listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
    public class MasterLevels : IBindingClass, IBindableValue, IBindableIdRemapping, IBindableEventSource, IBindableValueChangeSource
    {
        ObvolioApp _application;

        public MasterLevels(ObvolioApp owner)
        {
            _application = owner;

            // Per-port gain handlers are attached on each engine start and removed on stop, while
            // master gain changes are always reported under the fixed enum IDs.
            _application.Environment.DidStart += OnEngineStart;
            _application.Environment.DidStop += OnEngineStop;
            _application.Environment.MasterInputGainChanged += () => _valueChangeSource.Fire((int)ID.InputGain);
            _application.Environment.MasterOutputGainChanged += () => _valueChangeSource.Fire((int)ID.OutputGain);

            // Set up current
            if (_application.Environment.IsStarted)
                OnEngineStart();
        }

        void OnEngineStart()
        {
            foreach (var port in _application.Environment.AudioPorts)
            {
                port.GainChanged += OnAudioPortGainChanged;
            }
        }
        void OnEngineStop()
        {
            foreach (var port in _application.Environment.AudioPorts)
            {
                port.GainChanged -= OnAudioPortGainChanged;
            }
        }

        /// <summary>
        /// Looking up the ID also assigns one to a port seen for the first time, so the change is
        /// still reported under a stable ID.
        /// </summary>
        void OnAudioPortGainChanged(EnvironmentAudioPort port)
        {
            var id = IdOfPort(port);
            if (id != -1)
                _valueChangeSource.Fire(id);
        }

        /// <summary>
        /// Values 0 to 3 are the fixed binding points; port IDs start at 1000, so they never
        /// collide with these.
        /// </summary>
        public enum ID
        {
            OutputGain,
            InputGain,
            OutputAudioLevels,
            InputAudioLevels
        }

        public const string ClassName = "global.masterLevels";


        string IBindingClass.Name => ClassName;
        string IBindingClass.DisplayName => DisplayName;
        IEnumerable<string> IBindingClass.AliasNames { get { yield break; } }
        /// <summary>
        /// Using these levels as binding sources depends on the edition feature, while as a target
        /// the class is always available.
        /// </summary>
        bool IBindingClass.IsSource => Edition.Has(Feature.VariableBindings);
        bool IBindingClass.IsTarget => true;

        /// <summary>
        /// There are no indexes, so CreateInstance hands back this one shared object.
        /// </summary>
        int IBindingClass.GetIndexCount() => 0;
        string IBindingClass.GetIndexDisplayName(int index) => throw new NotImplementedException();
        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues) => throw new NotImplementedException();
        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable) => throw new NotImplementedException();
        object IBindingClass.ParseIndex(int index, string indexValue) => throw new InvalidOperationException();
        IBindable IBindingClass.CreateInstance(object[] indicies) => this;

        IBindingClass IBindable.Class => this;
        public string DisplayName => Translation.T("Master Levels");
        public string GetBindingPointPickerTitle(bool target) => Translation.T("Target Parameter");

        /// <summary>
        /// The master gains are always listed. The peak levels are listed only when sources are
        /// asked for, and are marked as events because they are pushed through IBindableEventSource
        /// rather than read. Port names use the "audioPort.in.X" form that IdFromUnique parses; for
        /// example, input port Mic gives "audioPort.in.Mic", with ID 1000 if it is the first port
        /// seen.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)ID.OutputGain, "outputGain", Translation.T("Output Gain"), BindingPointKind.Gain);
            yield return new BindingPoint((long)ID.InputGain, "inputGain", Translation.T("Input Gain"), BindingPointKind.Gain);

            if (sources)
            {
                yield return new BindingPoint((long)ID.OutputAudioLevels, "outputAudioLevel", Translation.T("Output Audio Level"), BindingPointKind.GainSourceOnly) { IsEvent = true };
                yield return new BindingPoint((long)ID.InputAudioLevels, "inputAudioLevel", Translation.T("Input Audio Level"), BindingPointKind.GainSourceOnly) { IsEvent = true };
            }

            foreach (var port in _application.Environment.AudioInputPorts.Where(x => x.Enabled))
            {
                yield return new BindingPoint(IdOfPort(port), string.Format("audioPort.in.{0}", port.Name), string.Format(Translation.T("Port '{0}' Input Gain"), port.Name), BindingPointKind.Gain);
            }

            foreach (var port in _application.Environment.AudioOutputPorts.Where(x => x.Enabled))
            {
                yield return new BindingPoint(IdOfPort(port), string.Format("audioPort.out.{0}", port.Name), string.Format(Translation.T("Port '{0}' Output Gain"), port.Name), BindingPointKind.Gain);
            }
        }

        public IEnumerable<string> AliasNames
        {
            get
            {
                yield break;
            }
        }

        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        public BindingValueChangeSource ValueChangeSource
        {
            get
            {
                return _valueChangeSource;
            }
        }

        /// <summary>
        /// Port IDs cast to ID fall to the default branch, where an ID with no mapped enabled port,
        /// including the two peak-level IDs, is silently ignored.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            switch ((ID)bindingPoint)
            {
                case ID.OutputGain:
                    _application.Environment.MasterOutputGain = value;
                    break;

                case ID.InputGain:
                    _application.Environment.MasterInputGain = value;
                    break;

                default:
                {
                    var port = PortFromID(bindingPoint);
                    if (port != null)
                    {
                        port.Gain = value;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Two-way map between port IDs and keys of the form "in.Name" or "out.Name". Entries are
        /// added only by IdOfPort and never removed, so an ID keeps its key even after the port is
        /// disabled.
        /// </summary>
        public Dictionary<long, string> _idToPortMap = new Dictionary<long, string>();
        public Dictionary<string, long> _portToIdMap = new Dictionary<string, long>();

        long IdOfPort(EnvironmentAudioPort port)
        {
            string key = string.Format("{0}.{1}", port.IsInput ? "in" : "out", port.Name);
            long id;
            if (_portToIdMap.TryGetValue(key, out id))
                return id;

            // IDs are handed out in order of first sight as the map count plus 1000, so the first
            // port gets 1000 and the second 1001. Since entries are never removed, IDs are not
            // reused.
            id = _portToIdMap.Count + 1000;
            _portToIdMap.Add(key, id);
            _idToPortMap.Add(id, key);

            return id;
        }

        EnvironmentAudioPort PortFromID(long id)
        {
            string key;
            if (!_idToPortMap.TryGetValue(id, out key))
                return null;

            return PortFromKey(key);
        }

        EnvironmentAudioPort PortFromKey(string key)
        {
            string name;
            IEnumerable<EnvironmentAudioPort> ports;
            // Strip the direction prefix with its dot: "in.Mic" gives "Mic" from index 3, and
            // "out.Main" gives "Main" from index 4. Any key not starting with "in" is treated as
            // an output key.
            if (key.StartsWith("in"))
            {
                ports = _application.Environment.AudioInputPorts;
                name = key.Substring(3);
            }
            else
            {
                ports = _application.Environment.AudioOutputPorts;
                name = key.Substring(4);
            }

            // Only enabled ports resolve; a disabled or missing port gives null, which callers
            // treat as no port.
            var port = ports.FirstOrDefault(x => x.Enabled && x.Name == name);
            if (port == null)
            {
                // Maybe this is an alias?
                port = ports.FirstOrDefault(x => x.Enabled && x.AliasNames.Contains(name));
            }

            return port;
        }

        /// <summary>
        /// Unlike SetBindableValue, an ID without an enabled port throws here, and that includes
        /// the peak-level IDs.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.OutputGain:
                    return _application.Environment.MasterOutputGain;

                case ID.InputGain:
                    return _application.Environment.MasterInputGain;

                default:
                {
                    var port = PortFromID(bindingPoint);
                    if (port != null)
                    {
                        return port.Gain;
                    }

                    throw new NotImplementedException("MasterLevels::GetBindableValue()");
                }
            }
        }

        public VariableRange GetBindableRange(long bindingPoint)
        {
            throw new NotImplementedException("MasterLevels::GetRange()");
        }


        /// <summary>
        /// Turns a stored unique name back into a runtime ID. For example, "audioPort.in.Mic" loses
        /// its 10-character prefix to become "in.Mic", which is resolved to an enabled port and
        /// then given that port's ID, so an alias match yields the ID of the port's real name.
        /// Anything else returns -1.
        /// </summary>
        long IBindableIdRemapping.IdFromUnique(bool target, string uniqueID)
        {
            if (!uniqueID.StartsWith("audioPort."))
                return -1;

            var port = PortFromKey(uniqueID.Substring(10));
            if (port == null)
                return -1;

            return IdOfPort(port);
        }

        string IBindableIdRemapping.UniqueFromId(bool target, long id)
        {
            // Fixed enum IDs have no port name to store, so they produce null.
            if (id < 1000)
                return null;

            var port = PortFromID(id);
            if (port == null)
            {
                // Port isn't enabled any more, keep original key
                string key;
                if (!_idToPortMap.TryGetValue(id, out key))
                    return null;
                return string.Format("audioPort.{0}", key);
            }
            else
            {
                // Uses the port's current name, so a key that resolved through an alias is saved
                // under the real name.
                return string.Format("audioPort.{0}.{1}", port.IsInput ? "in" : "out", port.Name);
            }
        }

        /// <summary>
        /// Only the two peak-level points are events; registrations for any other ID are ignored.
        /// </summary>
        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            switch ((MasterLevels.ID)bindingPoint)
            {
                case MasterLevels.ID.OutputAudioLevels:
                    _outputPeakListeners.Add(listener);
                    break;

                case MasterLevels.ID.InputAudioLevels:
                    _inputPeakListeners.Add(listener);
                    break;
            }
        }

        /// <summary>
        /// The listener's direction isn't passed in, so it is removed from both groups.
        /// </summary>
        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            _inputPeakListeners.Remove(listener);
            _outputPeakListeners.Remove(listener);
        }

        PeakListener _outputPeakListeners = new PeakListener(true);
        PeakListener _inputPeakListeners = new PeakListener(false);
        /// <summary>
        /// Fans one peak feed, master output or master input as chosen at construction, out to
        /// every registered binding listener.
        /// </summary>
        class PeakListener : IAudioPeakBindingListener
        {
            bool _outputs;
            List<IBindableEventListener> _listeners = new List<IBindableEventListener>();

            public PeakListener(bool outputs)
            {
                _outputs = outputs;
            }

            public void Add(IBindableEventListener listener)
            {
                _listeners.Add(listener);
                // The first listener subscribes the group to the peak manager; later listeners
                // only join the list.
                if (_listeners.Count == 1)
                    ObvolioApp.Instance.AudioPeakBindingsManager.Register(_outputs ? ObvolioApp.Instance.Environment.MasterOutputPeaks : ObvolioApp.Instance.Environment.MasterInputPeaks, this);
            }

            public void Remove(IBindableEventListener listener)
            {
                _listeners.Remove(listener);
                // When the list empties, the group unsubscribes, so peaks stop arriving until Add
                // runs again.
                if (_listeners.Count == 0)
                    ObvolioApp.Instance.AudioPeakBindingsManager.Revoke(this);
            }

            void IAudioPeakBindingListener.OnAudioPeakChanged(float value)
            {
                for (int i=0; i<_listeners.Count; i++)
                {
                    _listeners[i].OnInvokeBinding(value);
                }
            }
        }
    }
}
