/*
 * Wraps one natively loaded audio plugin behind a handle and forwards queries and commands to it,
 * largely through Invoke with an InvokeID, converting the returned IntPtr to int, bool, string or
 * enum. The constructor loads the module as VST 3 or VST 2 based on the path's extension and
 * attaches the handle. It then registers managed callbacks that the plugin raises for display,
 * program, parameter and modification changes, and builds wrappers for the MIDI ports and
 * parameters. Parameters are cached in two collections, by index and by id, which are rebuilt
 * whenever the plugin reports that its parameter set changed. Program selection and the Load
 * methods raise flags that handlers can read through IsSelectingProgram, IsLoading and
 * InBatchParameterUpdate. Editor windows are tracked by reference and closed before the handle is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    public partial class PluginHost : ExecutionNode, IAudioSource, IMidiFilterAutomationTarget
    {
        /// <summary>
        /// Editor window attached to a host through GuiEditor or ParameterEditor. CloseEditors
        /// calls Close and SaveEditorLayout calls SaveLayout on whichever of the two are set.
        /// </summary>
        public interface IEditor
        {
            void Close();
            void Activate();
            void SaveLayout();
        }

        /// <summary>
        /// Operation codes passed to Invoke and to the GetString, GetDouble, GetByteArray and
        /// SetByteArray helpers. Members take implicit sequential values from 0, so inserting or
        /// reordering an entry renumbers every entry after it.
        /// </summary>
        enum InvokeID
        {
            AsIAudioSource = 0,
            AsIMidiFilterAutomationTarget,
            SetAudioSource,
            Close,
            GetInputChannelCount,
            GetOutputChannelCount,
            GetHasEditor,
            GetCompatibilityFlags,
            GetProgramCount,
            SetProgramCount,
            GetSelectedProgram,
            SetSelectedProgram,
            GetParameterCount,
            GetParameter,
            GetParameterValue,
            FireParameterChanged,
            CanParameterBeAutomated,
            GetParameterSteps,
            SaveBankToFile,
            SaveProgramToFile,
            SaveBankToByteArray,
            SaveProgramToByteArray,
            LoadBankFromFile,
            LoadProgramFromFile,
            LoadBankFromByteArray,
            LoadProgramFromByteArray,
            GetPath,
            GetPluginID,
            GetUpgradeIDs,
            GetTechnology,
            GetVendor,
            GetPluginName,
            GetIsBridged,
            GetIsIsolated,
            GetCanIsolate,
            SetOnParameterChanged,
            SetOnParameterSetChanged,
            SetOnUpdateDisplay,
            SetOnProgramChanged,
            SetOnModified,
            CreateView,
            CanHaveMultipleViews,
            SetKnobMode,
            SetPresetName,
            SetPresetNameIsCustom,
            GetPresetNameIsCustom,
            CanSetPresetName,
            ClearPreset,
            GetPresetIsUsed,
            GetPresetIsLocked,
            SetPresetIsLocked,
            LockAllPresets,
            UnlockAllPresets,
            UpdateLockedPreset,
            GetMidiInputPortCount,
            GetMidiOutputPortCount,
            GetAudioInputPortCount,
            GetAudioOutputPortCount,
            GetMidiOutputSource,
            GetMidiInputTarget,
            SetShouldFlushTailSounds,
            GetSelectedProgramName,
            GetProgramName,
            GetParameterName,
            GetParameterLabel,
            GetParameterUnits,
            GetParameterDisplayValue,
            GetInputChannelName,
            GetOutputChannelName,
            GetNativeBankExtension,
            GetNativeProgramExtension,
            GetPresetModel,
            SetPresetModel,
            IsDefaultPresetModelName,

            /// <summary>
            /// The native-program group continues the same numbering after
            /// IsDefaultPresetModelName; the blank line does not reset it.
            /// </summary>
            GetNativeProgramCount,
            GetSelectedNativeProgram,
            SetSelectedNativeProgram,
            GetNativeProgramName,
            GetNativeSelectedProgramName,
        }

        /// <summary>
        /// pluginFile may carry a shell id after a '&gt;' character, for example
        /// "Synth.vst3&gt;{guid}". The part before '&gt;' is the module path and selects the loader
        /// by its .vst3 extension, and the part after is parsed as the class Guid, so a .vst3 path
        /// must carry a Guid after '&gt;' or Guid.Parse throws. Other paths go whole, suffix
        /// included, to the VST 2 loader, and flags passes through unchanged.
        /// </summary>
        public PluginHost(string pluginFile, uint flags)
        {
            int err;
            IntPtr h;
            if (PluginUtils.StripShellId(pluginFile).EndsWith(".vst3", StringComparison.InvariantCultureIgnoreCase))
            {
                // Checked before any native call, so turning off the static switch in PluginUtils
                // rejects VST 3 files without loading them.
                if (!PluginUtils.EnableVst3Support)
                {
                    throw new InvalidOperationException("VST 3 plugins are not supported");
                }

                var id = Guid.Parse(PluginUtils.ExtractShellId(pluginFile));
                h = Interop.Vst3Plugin_construct(PluginUtils.StripShellId(pluginFile), id, flags, out err);
            }
            else
            {
                h = Interop.Vst2Plugin_construct(pluginFile, flags, out err);
            }
            // A zero handle means the load failed; err holds the native error code, shown both as
            // text from GetErrorString and as the raw number.
            if (h == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    string.Format(T("Failed to load plugin '{0}' - {1} (error code {2})"), pluginFile, Interop.GetErrorString(err), err)
                );
            }

            // Every call below goes through Invoke on this object, so the handle is attached
            // first.
            Attach(h);

            // The debug name is the module file name without folder, extension or shell id, e.g.
            // "Synth" for "plugins/Synth.vst3>id".
            DebugName = System.IO.Path.GetFileNameWithoutExtension(PluginUtils.StripShellId(pluginFile));

            // Each callback delegate is stored in a field before it is handed to native code; the
            // field keeps the delegate reachable, so the garbage collector cannot reclaim it while
            // the plugin may still call it.
            _fireUpdateDisplay = FireUpdateDisplay;
            Invoke(InvokeID.SetOnUpdateDisplay, _fireUpdateDisplay);

            _fireProgramChange = FireProgramChange;
            Invoke(InvokeID.SetOnProgramChanged, _fireProgramChange);

            _fireParameterChanged = FireParameterChanged;
            Invoke(InvokeID.SetOnParameterChanged, _fireParameterChanged);

            _fireParameterSetChanged = FireParameterSetChanged;
            Invoke(InvokeID.SetOnParameterSetChanged, _fireParameterSetChanged);

            // The plugin's modified callback is routed to OnModified, which reports the change as
            // not significant.
            _fireModified = OnModified;
            Invoke(InvokeID.SetOnModified, _fireModified);

            // MIDI port wrappers are created once here; GetMidiPortCount and the port getters use
            // these lists and never query the plugin again.
            int count = Invoke(InvokeID.GetMidiOutputPortCount).ToInt32();
            for (int i = 0; i < count; i++)
            {
                _midiOutputSources.Add(new MidiSource(this, Invoke(InvokeID.GetMidiOutputSource, i)));
            }

            count = Invoke(InvokeID.GetMidiInputPortCount).ToInt32();
            for (int i = 0; i < count; i++)
            {
                _midiInputTargets.Add(new MidiTarget(this, Invoke(InvokeID.GetMidiInputTarget, i)));
            }

            // Fills the parameter caches; until this runs, parameter-changed callbacks find no
            // entry and are ignored.
            InitParameters();
        }

        private Action _fireUpdateDisplay;
        private Action _fireProgramChange;
        private Action _fireParameterSetChanged;
        private ActionIntDouble _fireParameterChanged;
        private Action _fireModified;
        private IAudioSource _audioSource;
        /// <summary>
        /// True while a program change is in progress, whether started by the SelectedProgram
        /// setter or raised by the plugin's own program-change callback; exposed as
        /// IsSelectingProgram.
        /// </summary>
        private bool _isSelectingProgram;
        /// <summary>
        /// Only the Load methods set _isLoading; InBatchParameterUpdate reports true if either of
        /// these two flags is set.
        /// </summary>
        private bool _inBatchParameterUpdate;
        private bool _isLoading;
        private List<MidiSource> _midiOutputSources = new List<MidiSource>();
        private List<MidiTarget> _midiInputTargets = new List<MidiTarget>();
        /// <summary>
        /// Both caches hold the same PluginParameter objects and are cleared and refilled together
        /// by InitParameters.
        /// </summary>
        private List<PluginParameter> _parametersByIndex = new List<PluginParameter>();
        private Dictionary<int, PluginParameter> _parametersById = new Dictionary<int, PluginParameter>();
        /// <summary>
        /// Last knob mode sent to the plugin; it starts as Unknown and is never read back from
        /// native code.
        /// </summary>
        private KnobMode _knobMode = KnobMode.Unknown;

        void FireUpdateDisplay()
        {
            if (UpdateDisplay!=null)
                UpdateDisplay();
        }

        /// <summary>
        /// Saves and restores the previous flag value instead of clearing it. When the plugin
        /// raises this during the SelectedProgram setter, the flag therefore stays true until the
        /// setter itself resets it. ProgramChange handlers always see IsSelectingProgram as true.
        /// </summary>
        void FireProgramChange()
        {
            bool orgIsSelecting = _isSelectingProgram;
            _isSelectingProgram = true;
            if (ProgramChange!=null)
                ProgramChange();
            _isSelectingProgram = orgIsSelecting;
        }

        /// <summary>
        /// The value argument is ignored; the event carries the cached PluginParameter. Ids missing
        /// from the cache, such as before InitParameters has run, raise nothing.
        /// </summary>
        void FireParameterChanged(int id, double value)
        {
            if (_parametersById.TryGetValue(id, out var p))
            {
                if (ParameterChanged != null)
                    ParameterChanged(p);
            }
        }

        /// <summary>
        /// Rebuilds the caches before raising ParameterSetChanged, so handlers already see the new
        /// Parameters and ParameterCount. PluginParameter objects from before the rebuild are no
        /// longer in either cache.
        /// </summary>
        void FireParameterSetChanged()
        {
            InitParameters();

            if (ParameterSetChanged != null)
                ParameterSetChanged();
        }

        /// <summary>
        /// significant passes straight to Modified handlers; changes reported by the plugin itself,
        /// and preset renames, arrive as false through OnModified.
        /// </summary>
        public void FireModified(bool significant)
        {
            if (Modified!=null)
                Modified(significant);
        }

        public void OnModified()
        {
            FireModified(false);
        }

        public event Action UpdateDisplay;
        public event Action ProgramChange;
        public event Action ParameterSetChanged;
        public event Action<PluginParameter> ParameterChanged;
        public event Action<bool> Modified;

        /// <summary>
        /// Editors are closed before the base disposes the handle, and both steps run inside one
        /// BusyState section.
        /// </summary>
        public override void Dispose()
        {
            using (BusyState.EnterSection())
            {
                CloseEditors();
                base.Dispose();
            }
        }

        // IAudioSource
        IntPtr IAudioSource.ItfHandle
        {
            get
            {
                // Native interface pointer for this plugin acting as an audio source; the
                // AudioSource setter passes such a pointer to the plugin receiving the audio.
                return Invoke(InvokeID.AsIAudioSource);
            }
        }

        int IAudioSource.ChannelCount
        {
            get
            {
                // Consumers of this plugin as a source see its output channel count.
                return this.OutputChannelCount;
            }
        }

        public void CloseEditors()
        {
            if (_guiEditor != null)
                _guiEditor.Close();

            if (_parameterEditor != null)
                _parameterEditor.Close();
        }

        public void SaveEditorLayout()
        {
            if (_guiEditor != null)
                _guiEditor.SaveLayout();

            if (_parameterEditor != null)
                _parameterEditor.SaveLayout();
        }

        public IAudioSource AudioSource
        {
            get
            {
                return _audioSource;
            }
            set
            {
                _audioSource = value;
                // Null clears the native source by passing a zero pointer; otherwise the source's
                // own interface handle is passed. The managed reference is kept so the getter can
                // return it.
                Invoke(InvokeID.SetAudioSource, value == null ? IntPtr.Zero : value.ItfHandle);
            }
        }

        public int InputChannelCount
        {
            get { return Invoke(InvokeID.GetInputChannelCount).ToInt32(); }
        }

        public int OutputChannelCount
        {
            get { return Invoke(InvokeID.GetOutputChannelCount).ToInt32(); }
        }

        public string GetInputChannelName(int index)
        {
            var name = GetString(InvokeID.GetInputChannelName, index);
            // Null or empty names fall back to a translated one-based label, e.g. index 0 gives
            // "Ch #1".
            if (string.IsNullOrEmpty(name))
                return string.Format(T("Ch #{0}"), index + 1);
            else
                return name;
        }

        public string GetOutputChannelName(int index)
        {
            // The name is trimmed before the check, so a whitespace-only name also falls back to
            // "Ch #n" with n = index + 1.
            var name = GetString(InvokeID.GetOutputChannelName, index).Trim();
            if (string.IsNullOrEmpty(name))
                return string.Format(T("Ch #{0}"), index + 1);
            else
                return name;
        }

        /// <summary>
        /// True if the plugin has an editor window
        /// </summary>
        public bool HasEditor
        {
            get { return Invoke(InvokeID.GetHasEditor).ToInt32() != 0; }
        }

        /// <summary>
        /// Flags to indicate any compatibility concerns to be warned about when adding this plugin
        /// </summary>
        public uint CompatibilityFlags
        {
            // The native int is reinterpreted bit for bit, so a set top bit yields a value above
            // int.MaxValue rather than a negative one.
            get { return (uint)Invoke(InvokeID.GetCompatibilityFlags).ToInt32(); }
        }

        public string NativeBankExtension
        {
            get { return GetString(InvokeID.GetNativeBankExtension, 0); }
        }

        public string NativeProgramExtension
        {
            get { return GetString(InvokeID.GetNativeProgramExtension, 0); }
        }

        public PresetModel PresetModel
        {
            get { return (PresetModel)Invoke(InvokeID.GetPresetModel).ToInt32(); }
            set { Invoke(InvokeID.SetPresetModel, (int)value); }
        }


        // MIDI port handling

        public int GetMidiPortCount(bool input)
        {
            // Counts come from the wrappers built in the constructor, not from the plugin.
            return input ? _midiInputTargets.Count : _midiOutputSources.Count;
        }

        public MidiPortInfo GetMidiPortInfo(bool input, int index)
        {
            // The native call reports the info through a callback that copies it into r; if the
            // callback never runs, the default value is returned.
            MidiPortInfo r = default(MidiPortInfo);
            Interop.Plugin_GetMidiPortInfo(Handle, input, index, (i) => { r = i;  });
            return r;
        }

        public int FindMidiPort(bool input, string name)
        {
            // Linear scan with an exact, case-sensitive name comparison that returns the first
            // match's index, or -1 when nothing matches. Each step asks the plugin for port info
            // again.
            for (int i = 0; i < GetMidiPortCount(input); i++)
            {
                if (GetMidiPortInfo(input, i).Name == name)
                    return i;
            }
            return -1;
        }

        public int GetAudioPortCount(bool input)
        {
            // Unlike the MIDI port counts, audio port counts are queried from the plugin on every
            // call.
            return Invoke(input ? InvokeID.GetAudioInputPortCount : InvokeID.GetAudioOutputPortCount).ToInt32();
        }

        public AudioPortInfo GetAudioPortInfo(bool input, int index)
        {
            AudioPortInfo r = default(AudioPortInfo);
            Interop.Plugin_GetAudioPortInfo(Handle, input, index, (i) => { r = i; });
            return r;
        }

        public MidiSource GetMidiOutputPortSource(int portIndex)
        {
            // The list indexer throws ArgumentOutOfRangeException for an index outside 0 to
            // count-1 of the cached ports.
            return _midiOutputSources[portIndex];
        }

        public MidiTarget GetMidiInputPortTarget(int portIndex)
        {
            return _midiInputTargets[portIndex];
        }

        // Programs
        public int ProgramCount
        {
            get
            {
                return Invoke(InvokeID.GetProgramCount).ToInt32();
            }

            set
            {
                Invoke(InvokeID.SetProgramCount, value);
            }
        }

        public int SelectedProgram
        {
            get
            {
                return Invoke(InvokeID.GetSelectedProgram).ToInt32();
            }

            set
            {
                // No call is made when the program is already selected. The flag is raised around
                // the native call, so callbacks fired during the switch see IsSelectingProgram as
                // true.
                if (SelectedProgram != value)
                {
                    _isSelectingProgram = true;
                    Invoke(InvokeID.SetSelectedProgram, value);
                    _isSelectingProgram = false;
                }
            }
        }

        public bool IsSelectingProgram
        {
            get 
            {
                return _isSelectingProgram;
            }
        }


        // Parameters

        void InitParameters()
        {
            // Both caches are cleared first, so a rebuild never mixes old and new parameters.
            _parametersByIndex.Clear();
            _parametersById.Clear();

            int count = Invoke(InvokeID.GetParameterCount).ToInt32();
            for (int i = 0; i < count; i++)
            {
                // Each wrapper gets this host, its position i, and the integer the plugin returns
                // for that position; prop.Id then keys the id map.
                var prop = new PluginParameter(
                    this,
                    i,
                    Invoke(InvokeID.GetParameter, i).ToInt32()
                );
                _parametersByIndex.Add(prop);
                // Dictionary.Add throws ArgumentException if two parameters report the same Id.
                // The by-index list then already holds the second one, while the id map does not.
                _parametersById.Add(prop.Id, prop);
            }
        }

        public int ParameterCount
        {
            get { return _parametersByIndex.Count; }
        }

        public IEnumerable<PluginParameter> Parameters
        {
            get
            {
                return _parametersByIndex;
            }
        }

        public PluginParameter ParameterByIndex(int index)
        {
            // index is the parameter's position; an out-of-range index throws from the list
            // indexer.
            return _parametersByIndex[index];
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        public PluginParameter ParameterById(int id)
        {
            PluginParameter p;
            if (_parametersById.TryGetValue(id, out p))
                return p;
            return null;
        }


        /// <summary>
        /// The internal accessors below take the plugin's parameter id and go straight to native
        /// code without using the caches.
        /// </summary>
        internal double getParameterValue(int id)
        {
            return GetDouble(InvokeID.GetParameterValue, id);
        }

        internal void fireParameterChanged(int id)
        {
            Invoke(InvokeID.FireParameterChanged, id);
        }

        internal void setParameterValue(int id, double value)
        {
            // Setting a value uses a dedicated interop entry rather than Invoke and passes the
            // double directly.
            Interop.Plugin_SetParameterValue(Handle, id, value);
        }

        internal string getParameterName(int id)
        {
            return GetString(InvokeID.GetParameterName, id).Trim();
        }

        internal string getParameterLabel(int id)
        {
            return GetString(InvokeID.GetParameterLabel, id).Trim();
        }

        internal int getParameterSteps(int id)
        {
            return Invoke(InvokeID.GetParameterSteps, id).ToInt32();
        }

        internal string getParameterUnits(int id)
        {
            // The null-conditional keeps a null string from the plugin as null instead of calling
            // Trim on it.
            return GetString(InvokeID.GetParameterUnits, id)?.Trim();
        }

        internal string getParameterDisplayValue(int id)
        {
            return GetString(InvokeID.GetParameterDisplayValue, id)?.Trim();
        }

        // Chunks
        public void SaveBank(string filename)
        {
            // The save methods write the plugin's state to a file, or return it as bytes through
            // GetByteArray; they do not set IsLoading.
            Invoke(InvokeID.SaveBankToFile, filename);
        }
        
        public void SaveProgram(string filename)
        {
            Invoke(InvokeID.SaveProgramToFile, filename);
        }

        public byte[] SaveBank()
        {
            return GetByteArray(InvokeID.SaveBankToByteArray);
        }

        public byte[] SaveProgram()
        {
            return GetByteArray(InvokeID.SaveProgramToByteArray);
        }

        public bool InBatchParameterUpdate
        {
            get
            {
                // Reports true during any Load call even if the flag itself was never set, so
                // handlers can treat parameter changes during a load as one batch.
                return _inBatchParameterUpdate || _isLoading;
            }
            set
            {
                _inBatchParameterUpdate = value;
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
        }

        /// <summary>
        /// Each Load method runs in a BusyState section and sets IsLoading around the native call.
        /// The finally block clears the flag even when the load throws, and it resets the flag to
        /// false rather than restoring an earlier value.
        /// </summary>
        public void LoadBank(string filename)
        {
            using (BusyState.EnterSection())
            {
                _isLoading=true;
                try
                {
                    Invoke(InvokeID.LoadBankFromFile, filename);
                }
                finally
                {
                    _isLoading=false;
                }
            }
        }

        public void LoadBank(byte[] data)
        {
            using (BusyState.EnterSection())
            {
                _isLoading = true;
                try
                {
                    SetByteArray(InvokeID.LoadBankFromByteArray, data);
                }
                finally
                {
                    _isLoading = false;
                }
            }
        }

        public void LoadProgram(string filename)
        {
            using (BusyState.EnterSection())
            {
                _isLoading = true;
                try
                {
                    Invoke(InvokeID.LoadProgramFromFile, filename);
                }
                finally
                {
                    _isLoading = false;
                }
            }
        }

        public void LoadProgram(byte[] data)
        {
            using (BusyState.EnterSection())
            {
                _isLoading = true;
                try
                {
                    SetByteArray(InvokeID.LoadProgramFromByteArray, data);
                }
                finally
                {
                    _isLoading = false;
                }
            }
        }

        public string Path
        {
            get { return GetString(InvokeID.GetPath, 0); }
        }

        public string PluginID
        {
            get { return GetString(InvokeID.GetPluginID, 0); }
        }

        public string UpgradeIDs
        {
            get { return GetString(InvokeID.GetUpgradeIDs, 0); }
        }

        public PluginTechnology Technology
        {
            get
            {
                return (PluginTechnology)Invoke(InvokeID.GetTechnology).ToInt32();
            }
        }

        public string Vendor
        {
            get
            {
                return GetString(InvokeID.GetVendor, 0);
            }
        }

        public string PluginName
        {
            get { return GetString(InvokeID.GetPluginName, 0); }
        }

        public bool IsBridged
        {
            get
            {
                return Invoke(InvokeID.GetIsBridged).ToInt32() != 0;
            }
        }

        public bool IsIsolated
        {
            get
            {
                return Invoke(InvokeID.GetIsIsolated).ToInt32() != 0;
            }
        }

        public bool CanIsolate
        {
            get
            {
                return Invoke(InvokeID.GetCanIsolate).ToInt32() != 0;
            }
        }

        public string SelectedProgramName
        {
            get
            {
                return GetString(InvokeID.GetSelectedProgramName, 0);
            }
        }

        /// <summary>
        /// Sets the name first, then whether it is custom, then reports a non-significant
        /// modification.
        /// </summary>
        public void SetPresetName(string value, bool isCustom)
        {
            Invoke(InvokeID.SetPresetName, value);
            Invoke(InvokeID.SetPresetNameIsCustom, isCustom);
            OnModified();
        }

        public string GetProgramName(int programIndex)
        {
            // Unused slots show a translated placeholder instead of asking the plugin for a name.
            if (!IsPresetUsed(programIndex))
            {
                return T("(unused)");
            }
            else
            {
                return GetString(InvokeID.GetProgramName, programIndex);
            }
        }

        public bool PresetLocked
        {
            get
            {
                return Invoke(InvokeID.GetPresetIsLocked).ToInt32() != 0;
            }

            set
            {
                // The plugin is called, and UpdateDisplay raised, only when the lock state
                // actually changes.
                if (PresetLocked != value)
                {
                    Invoke(InvokeID.SetPresetIsLocked, value);
                    FireUpdateDisplay();
                }
            }
        }

        // Clear a program
        public void ClearProgram(int program)
        {
            Invoke(InvokeID.ClearPreset, program);
        }

        public void UpdateLockedPreset()
        {
            Invoke(InvokeID.UpdateLockedPreset);
        }

        /// <summary>
        /// Locking and unlocking all presets raise UpdateDisplay every time, whether or not any
        /// preset changed state.
        /// </summary>
        public void LockAllPresets()
        {
            Invoke(InvokeID.LockAllPresets);
            FireUpdateDisplay();
        }

        public void UnlockAllPresets()
        {
            Invoke(InvokeID.UnlockAllPresets);
            FireUpdateDisplay();
        }


        // IMidiFilterAutomationTarget
        IntPtr IMidiFilterAutomationTarget.ItfHandle
        {
            get 
            {
                return Invoke(InvokeID.AsIMidiFilterAutomationTarget);
            }
        }

        string IMidiFilterAutomationTarget.GetParameterNameById(long id)
        {
            // The long id is cast to int to match the cache key; an unknown id returns the literal
            // "n/a".
            if (_parametersById.TryGetValue((int)id, out var p))
                return p.Name;
            else
                return "n/a";
        }

        /// <summary>
        /// Lazy iterator that reads the cache as enumeration proceeds and yields pairs in
        /// parameter-index order.
        /// </summary>
        IEnumerable<KeyValuePair<long, string>> IMidiFilterAutomationTarget.GetParametersById()
        {
            for (int i = 0; i < _parametersByIndex.Count; i++)
            {
                var p = _parametersByIndex[i];
                yield return new KeyValuePair<long, string>(p.Id, p.Name);
            }
        }

        public PluginView CreateView()
        {
            // A zero pointer means the plugin offers no view, which is reported as null. Otherwise
            // the handle is wrapped in a PluginView that keeps a reference to this host.
            var v = Invoke(InvokeID.CreateView);
            if (v == IntPtr.Zero)
                return null;
            else
                return new PluginView(this, v);

        }

        public bool CanHaveMultipleViews
        {
            get
            {
                return Invoke(InvokeID.CanHaveMultipleViews).ToInt32() != 0;
            }
        }

        public KnobMode KnobMode
        {
            get
            {
                // Returns the last value set here, not a value read from the plugin.
                return _knobMode;
            }
            set
            {
                _knobMode = value;
                Invoke(InvokeID.SetKnobMode, (int)value);
            }
        }

        public IEditor GuiEditor
        {
            get
            {
                return _guiEditor;
            }
            set
            {
                _guiEditor = value;
            }
        }

        public IEditor ParameterEditor
        {
            get
            {
                return _parameterEditor;
            }
            set
            {
                _parameterEditor = value;
            }
        }


        IEditor _guiEditor;
        IEditor _parameterEditor;





        public string[] GetFactoryPresetFiles()
        {
            var presets = new List<string>();

            // Adds the .vstpreset files of one folder and skips folders that do not exist.
            void ScanPath(string path)
            {
                if (Utils.SafeFileSystem.DirectoryExists(path))
                    presets.AddRange(Utils.SafeFileSystem.EnumerateFiles(path, "*.vstpreset"));
            }

            // Only VST 3 plugins are scanned; for any other technology the result is empty. The
            // folders are per-user documents, per-user application data and machine-wide
            // application data, each followed by "VST3 Presets", the vendor and the plugin name,
            // and the results keep that order.
            if (Technology == PluginTechnology.Vst3)
            {
                ScanPath(System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VST3 Presets", Vendor, PluginName));
                ScanPath(System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VST3 Presets", Vendor, PluginName));
                ScanPath(System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VST3 Presets", Vendor, PluginName));
            }

            return presets.ToArray();
        }

        public VST2INFO GetVst2Info()
        {
            // Both VST 2 queries require a VST 2 plugin and throw InvalidOperationException
            // otherwise.
            if (Technology != PluginTechnology.Vst2)
                throw new InvalidOperationException("Plugin host is not a VST 2 host");

            VST2INFO result = default;
            Interop.Vst2Plugin_GetPluginInfo(Handle, (r) => { result = r; });
            return result;
        }

        public List<VST2SHELLINFO> GetVst2ShellPlugins()
        {
            if (Technology != PluginTechnology.Vst2)
                throw new InvalidOperationException("Plugin host is not a VST 2 host");

            var result = new List<VST2SHELLINFO>();
            // Each result the native enumeration reports is appended in the order received.
            Interop.Vst2Plugin_EnumShellPlugins(Handle, (r) =>
            {
                result.Add(r);
            });
            return result;
        }

        public bool ShouldFlushTailSounds
        {
            get
            {
                return _shouldFlushTailSounds;
            }
            set
            {
                // The assignment stores the value in the field and passes that same value to the
                // plugin in one expression.
                Invoke(InvokeID.SetShouldFlushTailSounds, _shouldFlushTailSounds = value);
            }
        }

        bool _shouldFlushTailSounds;

        /// <summary>
        /// The native-program members use their own operation codes, separate from ProgramCount and
        /// SelectedProgram. Their setter has no equality check and does not set IsSelectingProgram.
        /// </summary>
        public int NativeProgramCount
        {
            get
            {
                return Invoke(InvokeID.GetNativeProgramCount).ToInt32();
            }
        }

        public int NativeSelectedProgram
        {
            get
            {
                return Invoke(InvokeID.GetSelectedNativeProgram).ToInt32();
            }
            set
            {
                Invoke(InvokeID.SetSelectedNativeProgram, value);
            }
        }

        public string GetNativeProgramName(int programIndex)
        {
            return GetString(InvokeID.GetNativeProgramName, programIndex);
        }

        public string NativeSelectedProgramName
        {
            get
            {
                return GetString(InvokeID.GetNativeSelectedProgramName, 0);
            }
        }
    }
}
