/*
 * Coordinates the application's lifetime and its current documents. Init chooses and migrates the
 * settings folder, reads the raw settings and builds the environment and managers. Start loads
 * plugins, the background rack, the engine and the network server, and Close tears them down. One
 * active song and an optional set list are swapped through ActivateSong and the private SetList
 * setter, which hook and unhook their events, block controller MIDI during the switch and refresh
 * dependent state. Named variables are lazily evaluated providers whose change notifications are
 * batched between StartUpdates and EndUpdates, and settings persist as a dictionary of named
 * roots.
 */
using Ease;
using Obvolio.Core;
using Obvolio.Network;
using Obvolio.Plugins;
using Obvolio.Racks;
using Obvolio.Recordings;
using Obvolio.SetLists;
using Obvolio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Topten.GuiKit;
using Topten.JsonKit;
using Environment = Obvolio.Environment;
using Timer = Topten.GuiKit.Timer;


namespace Obvolio
{
    public class ObvolioApp
    {
        /// <summary>
        /// Runs once before the class is first used, so the JSON registrations of routable objects,
        /// routes and set-list entries exist before any settings, song or set list is parsed.
        /// </summary>
        static ObvolioApp()
        {
            // Ensure all serializable Classes register themselves
            RoutableObject.RegisterJson();
            Route.RegisterJson();
            SetListEntry.RegisterJson();
        }

        // Constructor
        public ObvolioApp()
        {
            // These defaults all derive from the edition's user folder. Songs and set lists share
            // that folder itself, while racks, resources and templates get subfolders. The
            // JSON-mapped fields behind them can be overwritten later when the "application" root
            // is reparsed from settings.
            SongsFolder = Edition.UserFolder;
            RacksFolder = Path.Combine(Edition.UserFolder, "Racks");
            ResourceFolder = Path.Combine(Edition.UserFolder, "Resources");
            TemplatesFolder = Path.Combine(Edition.UserFolder, "Templates");
            SetListsFolder = Edition.UserFolder;

            // Roots are keyed by name in a dictionary, so each name can be registered only once; a
            // second registration with the same name throws. The application is the "application"
            // root, which is why its JsonAttribute members become the persisted application
            // settings.
            RegisterSettingsRoot("application", this);

            // The plugin database is created here so it can be registered as the "plugins" root.
            // _recorder is already set by its field initializer, which runs before this
            // constructor body.
            _pluginDatabase = new PluginDatabase(this);
            RegisterSettingsRoot("plugins", _pluginDatabase);

            RegisterSettingsRoot("recorder", _recorder);

            // From here on, plugins that look up other plugins by id are resolved through this
            // database.
            Plugin.LocatePlugin = _pluginDatabase.FindById;

            // Renaming the set list refreshes the set-list variables. Renaming or switching the
            // song refreshes the song variables and, when per-song recording sets are on, loads
            // the recording set that belongs to the song's file.
            SetListNameChanged += SetListVariablesChanged;
            SongNameChanged += SongVariablesChanged;
            SongNameChanged += LoadPerSongRecSet;

            // A change of the shared transpose only republishes the "Transpose" variable.
            SharedTranspose.ValueChanged += OnGlobalTransposeChanged;

            // These are constructor defaults only; values read from settings replace them.
            DefaultSoloControlOn = true;
            MouseWheelMode = MouseWheelMode.Wheel | MouseWheelMode.EditOnly;

            // UIBlock reports nesting as a delta. Exactly 1 enters the busy state and any other
            // value leaves it, so the busy state and UI blocking stay in step through the handler
            // below.
            Obvolio.Core.UIBlock.Callback = delta =>
            {
                if (delta == 1)
                    BusyState.Enter();
                else
                    BusyState.Leave();
            };

            // While busy, both the callback queue and UIBlock are blocked so posted work cannot
            // run in the middle of a busy section. Both are released together when the busy state
            // ends.
            BusyState.Changed += busy =>
            {
                if (busy)
                {
                    CallbackQueue.Block();
                    Obvolio.Core.UIBlock.Block();
                }
                else
                {
                    CallbackQueue.Unblock();
                    Obvolio.Core.UIBlock.Unblock();
                }
            };
        }


        /// <summary>
        /// Static slot for the running application. Nothing in this class assigns it, so the host
        /// sets it.
        /// </summary>
        public static ObvolioApp Instance { get; set; }

        // Route manager
        public RouteManager RouteManager => _routeManager;
        public RackManager RackManager => _rackManager;

        /// <summary>
        /// Host-supplied error display. It is called directly in the error paths for config,
        /// settings, background rack, song, set list and control curves, so the host assigns it
        /// before calling Init.
        /// </summary>
        public Action<string> ShowError;

        public Action<RackBase> ShowBindingUpgradeError;

        // Transport LED indicator
        private RouteManager _routeManager;
        private RackManager _rackManager;
        /// <summary>
        /// Last transport state seen by HandleTransportStateChanges, so that triggers fire only on
        /// an actual change.
        /// </summary>
        private TransportState _previousState = TransportState.Stopped;
        /// <summary>
        /// System time in milliseconds when the tempo LED value last changed; 0 means the indicator
        /// is off. UpdateTransportVariables clears it once more than 100 ms have passed without a
        /// new change.
        /// </summary>
        uint _tempoLedsOnTime;
        public Action TempoLedsChanged;
        public Action TempoLedsOff;
        public Bindable.ITempoIndicator TempoIndicator;
        /// <summary>
        /// Starts false while _musicalTransportPosition starts true. The first
        /// UpdateTransportVariables call therefore sees a mode change and publishes the position
        /// variables.
        /// </summary>
        private bool _wasMusical = false;
        /// <summary>
        /// Cached TimeInfo values from the previous UpdateTransportVariables call. Each variable is
        /// republished only when its source differs from these.
        /// </summary>
        private double _lastTempo = 0;
        private int _lastTimeSignatureNumerator = 0;
        private int _lastTimeSignatureDenominator = 0;
        private double _lastPpqPos = 0;
        private double _lastBarStartPos = 0;
        private long _lastNativePosition = 0;
        public Func<IEnumerable<object>> ProvideCommandList;

        /// <summary>
        /// -1 makes the next comparison in UpdateTransportVariables fire TempoLedsChanged for any
        /// other LED value, which is how a transport change forces a fresh LED update.
        /// </summary>
        int _tempoLeds = -1;

        /// <summary>
        /// Host hook returning the current UI selection. The default returns null, so the Selected*
        /// variables read as empty until the host replaces it.
        /// </summary>
        public Func<object> ProvideSelectedObject = () =>
        {
            return null; // ie: none
        };



        /// <summary>
        /// The environment calls this when the master transport is replaced or changes state.
        /// Comparing against _previousState means that repeated notifications of the same state
        /// send no trigger.
        /// </summary>
        private void HandleTransportStateChanges()
        {
            // Reset tempo LED indicators
            _tempoLeds = -1;

            // Get current state
            TransportState transportState = TransportState.Stopped;
            // With no master transport the state counts as Stopped, so losing the transport sends
            // the stop trigger once.
            if (_environment.MasterTransport != null)
                transportState = _environment.MasterTransport.State;

            // Send triggers
            if (_previousState != transportState)
            {
                // Triggers go out only while a song is loaded, but _previousState is updated
                // regardless. A change that happens with no song is therefore not replayed later.
                if (Song != null)
                {
                    switch (transportState)
                    {
                        case TransportState.Playing:
                            // Playing uses binding point 7 when resuming from Paused and 5 for
                            // every other start. For example, Stopped to Playing sends 5 and
                            // Paused to Playing sends 7.
                            if (_previousState == TransportState.Paused)
                                BroadcastTrigger(Bindable.Transport.InvokeName, 7, false, 0);
                            else
                                BroadcastTrigger(Bindable.Transport.InvokeName, 5, false, 0);
                            break;

                        case TransportState.Paused:
                            BroadcastTrigger(Bindable.Transport.InvokeName, 6, false, 0);
                            break;

                        case TransportState.Stopped:
                            BroadcastTrigger(Bindable.Transport.InvokeName, 8, false, 0);
                            break;
                    }
                }

                // Remember state
                _previousState = transportState;
            }

            // Transport variables are republished on every call, even when the state is unchanged.
            TransportVariablesChanged();
        }


        #region Variable Providers

        /// <summary>
        /// A null plugin yields the empty string, so plugin variables never display null.
        /// </summary>
        private string PluginName(Plugin plugin)
        {
            if (plugin == null)
                return "";
            else
                return plugin.Name;
        }

        /// <summary>
        /// Reads the program name from the plugin's host. The First* providers pass only plugins
        /// whose PluginHost is set.
        /// </summary>
        private string PluginPresetName(Plugin plugin)
        {
            if (plugin == null)
                return "";
            else
                return plugin.PluginHost.SelectedProgramName;
        }

        /// <summary>
        /// Returns the file name without folder or extension, or the given default for null or
        /// empty input. For example, "Songs/Gig.song" yields "Gig".
        /// </summary>
        private static string FileTitle(string str, string strDefault)
        {
            if (string.IsNullOrEmpty(str))
                return strDefault;
            return Path.GetFileNameWithoutExtension(str);
        }

        /// <summary>
        /// Unlike FileTitle, null or empty input is returned unchanged rather than replaced by a
        /// default, so the *Folder variables show nothing when there is no file.
        /// </summary>
        private static string FileFolder(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;
            else
                return Path.GetDirectoryName(str);
        }

        /// <summary>
        /// Takes the first MediaPlayer among the song's objects in enumeration order. Any missing
        /// step (no song, no player or no selected file) gives null.
        /// </summary>
        private string GetFirstMediaFile()
        {
            if (Song == null)
                return null;
            var player = Song.Objects.OfType<MediaPlayer>().FirstOrDefault();
            if (player == null)
                return null;
            if (player.SelectedFile == null)
                return null;
            return player.SelectedFile.FileName;
        }

        /// <summary>
        /// Same lookup as GetFirstMediaFile, but for whatever ProvideSelectedObject returns. A
        /// selection that is not a MediaPlayer gives null.
        /// </summary>
        private string GetSelectedMediaFile()
        {
            var player = ProvideSelectedObject() as MediaPlayer;
            if (player == null)
                return null;
            if (player.SelectedFile == null)
                return null;
            return player.SelectedFile.FileName;
        }

        /// <summary>
        /// Uses the song's transport master object, which counts only when it is a MediaPlayer.
        /// </summary>
        private string GetMasterMediaFile()
        {
            if (Song == null)
                return null;
            var player = Song.TransportManager.MasterObject as MediaPlayer;
            if (player == null)
                return null;
            if (player.SelectedFile == null)
                return null;
            return player.SelectedFile.FileName;
        }

        /// <summary>
        /// Chooses bars-and-beats or real-time formatting for TransportPosition and
        /// TransportPositionShort. The setter runs UpdateTransportVariables at once, and that
        /// method sees the flip through _wasMusical and republishes the position variables.
        /// </summary>
        [JsonAttribute("musicalTransportPosition")]
        public bool MusicalTransportPosition
        {
            get => _musicalTransportPosition;
            set
            {
                _musicalTransportPosition = value;
                UpdateTransportVariables();
            }
        }
        bool _musicalTransportPosition = true;

        /// <summary>
        /// Every variable is registered as a lambda that is evaluated when it is read, so values
        /// always reflect current state. Displays still refresh only when a VariableChanged call
        /// names the variable. Init calls this once after the environment exists, because it reads
        /// Environment.VariableScope.
        /// </summary>
        private void RegisterVariableProviders()
        {
            var v = Environment.VariableScope;

            // With no song, the song variables fall back to the empty string, except SongTitle,
            // which shows the translated new-song text.
            v.Register("SongFile", () => Song == null ? "" : Song.FileName);
            v.Register("SongTitle", () => FileTitle(Song == null ? null : Song.FileName, Translation.T("NewSong")));
            v.Register("SongFolder", () => FileFolder(Song == null ? null : Song.FileName));

            // The First* plugin variables consider only plugins with a PluginHost. Instruments are
            // plugins whose category is PluginCategory.Instrument, and effects are every other
            // category, so each hosted plugin counts as exactly one of the two.
            v.Register("FirstPluginName", () => PluginName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => x.PluginHost != null)));
            v.Register("FirstPluginProgramName", () => PluginPresetName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => (x.PluginHost != null))));

            v.Register("FirstSynthPluginName", () => PluginName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => (x.PluginHost != null && x.PluginInfo.Category == PluginCategory.Instrument))));
            v.Register("FirstSynthPluginProgramName", () => PluginPresetName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => (x.PluginHost != null && x.PluginInfo.Category == PluginCategory.Instrument))));

            v.Register("FirstEffectPluginName", () => PluginName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => (x.PluginHost != null && x.PluginInfo.Category != PluginCategory.Instrument))));
            v.Register("FirstEffectPluginProgramName", () => PluginPresetName(Song == null ? null : Song.Objects.OfType<Plugin>().FirstOrDefault(x => (x.PluginHost != null && x.PluginInfo.Category != PluginCategory.Instrument))));

            // The Selected* plugin variables follow the host's current selection through
            // ProvideSelectedObject.
            v.Register("SelectedPluginName", () => PluginName(ProvideSelectedObject() as Plugin));
            v.Register("SelectedPluginProgramName", () => PluginPresetName(ProvideSelectedObject() as Plugin));

            // Each media-file family gives the full path, a title with a translated placeholder
            // when absent, and the folder. All three come from one getter so they agree.
            v.Register("FirstMediaFile", () => GetFirstMediaFile());
            v.Register("FirstMediaFileTitle", () => FileTitle(GetFirstMediaFile(), Translation.T("No Media File")));
            v.Register("FirstMediaFileFolder", () => FileFolder(GetFirstMediaFile()));

            v.Register("SelectedMediaFile", () => GetSelectedMediaFile());
            v.Register("SelectedMediaFileTitle", () => FileTitle(GetSelectedMediaFile(), Translation.T("No Media File")));
            v.Register("SelectedMediaFileFolder", () => FileFolder(GetSelectedMediaFile()));

            v.Register("MasterMediaFile", () => GetMasterMediaFile());
            v.Register("MasterMediaFileTitle", () => FileTitle(GetMasterMediaFile(), Translation.T("No Media File")));
            v.Register("MasterMediaFileFolder", () => FileFolder(GetMasterMediaFile()));

            // The set-list title and folder are derived from SetList.FileName each time they are
            // read.
            v.Register("SetListFile", () => SetList == null ? "" : SetList.FileName);
            v.Register("SetListTitle", () => SetList == null ? "" : Path.GetFileNameWithoutExtension(SetList.FileName));
            v.Register("SetListFolder", () => SetList == null ? "" : Path.GetDirectoryName(SetList.FileName));

            // Entry variables read the set list's Delayed members, not the live ones. Numeric
            // placeholders are "-" rather than the empty string.
            v.Register("SongProgram", () => SetList == null ? "" : (SetList.CurrentSongDelayed == null ? "" : ProgramNumber.Format(SetList.CurrentSongDelayed.ProgramNumber)));
            v.Register("Song", () => SetList == null ? "" : (SetList.CurrentSongDelayed == null ? "" : SetList.CurrentSongDelayed.Name));
            v.Register("NextSong", () => SetList == null ? "" : SetList.NextSongNameDelayed);
            v.Register("PreviousSong", () => SetList == null ? "" : SetList.PreviousSongNameDelayed);
            v.Register("SongNumber", () => SetList == null ? "-" : SetList.SongNumberDelayed);
            v.Register("SongCount", () => SetList == null ? "-" : SetList.SongCount);

            // Part and state variables read the current song. The next and previous state names
            // come from GetNextStateNameDelayed with offsets +1 and -1.
            v.Register("SongPart", () => Song == null ? "-" : Song.SongPartNumber);
            v.Register("SongPartCount", () => Song == null ? "-" : Song.SongPartCount);
            v.Register("StateProgram", () => Song == null ? "" : Song.CurrentStateProgramNumber);
            v.Register("StateColor", () => Song == null ? "" : Song.CurrentStateColor);
            v.Register("State", () => Song == null ? "" : Song.CurrentStateNameDelayed);
            v.Register("NextState", () => Song == null ? "" : Song.GetNextStateNameDelayed(1));
            v.Register("PreviousState", () => Song == null ? "" : Song.GetNextStateNameDelayed(-1));

            // Only Playing and Paused have their own text. Any other state, and having no master
            // transport, reads as Stopped.
            v.Register("TransportState", () =>
            {
                if (Environment.MasterTransport != null)
                {
                    switch (Environment.MasterTransport.State)
                    {
                        case TransportState.Playing:
                            return Translation.T("Playing");
                        case TransportState.Paused:
                            return Translation.T("Paused");
                    }
                }
                return Translation.T("Stopped");
            });

            // Musical mode turns the quarter-note distance from the bar start into beats of the
            // time-signature denominator: (ppqPos - barStartPos) * denominator * 0.25. With ppqPos
            // 10.5 and barStartPos 8, 4/4 gives 2.5 * 4 * 0.25 = 2.5 and 6/8 gives 2.5 * 8 * 0.25
            // = 5. Real-time mode converts the native position to microseconds and divides by
            // 1,000,000, so 2,500,000 becomes 2.5 seconds.
            v.Register("TransportPosition", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                if (_musicalTransportPosition)
                {
                    var beat = (ti.ppqPos - ti.barStartPos) * ti.timeSigDenominator * 0.25;
                    return MusicalPosition.Format(ti.barNumber, beat);
                }
                else
                {
                    return RealTime.Format(Environment.MasterTransport.ConvertPositionToMicros(ti.nativePosition) / 1000000.0);
                }
            });

            // Always musical, whatever MusicalTransportPosition says, using the same beat
            // calculation as TransportPosition.
            v.Register("TransportPositionMusical", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                var beat = (ti.ppqPos - ti.barStartPos) * ti.timeSigDenominator * 0.25;
                return MusicalPosition.Format(ti.barNumber, beat);
            });

            // Always real time, whatever the mode setting says.
            v.Register("TransportPositionRealtime", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                return RealTime.Format(Environment.MasterTransport.ConvertPositionToMicros(ti.nativePosition) / 1000000.0);
            });

            // Shows CurrentBeat plus one, so an index of 0 is displayed as "1".
            v.Register("TransportPositionBeat", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                return (ti.CurrentBeat + 1).ToString();
            });

            // Short form of TransportPosition. It uses the same mode switch and passes the values
            // to the FormatShort helpers.
            v.Register("TransportPositionShort", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                if (_musicalTransportPosition)
                {
                    var beat = (ti.ppqPos - ti.barStartPos) * ti.timeSigDenominator * 0.25;
                    return MusicalPosition.FormatShort(ti.barNumber, beat);
                }
                else
                {
                    return RealTime.FormatShort(Environment.MasterTransport.ConvertPositionToMicros(ti.nativePosition) / 1000000.0);
                }
            });

            // Formats as numerator/denominator; for example, 6 and 8 give "6/8".
            v.Register("TimeSignature", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;

                return string.Format("{0}/{1}", ti.timeSigNumerator, ti.timeSigDenominator);
            });
            v.Register("TimeSignatureNumerator", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;

                return ti.timeSigNumerator.ToString();
            });
            v.Register("TimeSignatureDenominator", () =>
            {
                if (Environment.MasterTransport == null)
                    return "-";
                var ti = Environment.MasterTransport.TimeInfo;
                return ti.timeSigDenominator.ToString();
            });

            // Tempo goes through Utils.Tempo.Format and reads "-" when there is no master
            // transport.
            v.Register("Tempo", () => Environment.MasterTransport != null ? Utils.Tempo.Format(Environment.MasterTransport.TimeInfo.tempo) : "-");

            // Driver variables read "-" until the environment is started. DoubleBuffered tests
            // BufferCount > 0. SampleRate uses "#,##0", so 44100 prints with a group separator,
            // such as "44,100" in an English culture.
            v.Register("AudioDriver", () => Environment.AudioDriverSpec == null ? "-" : Environment.AudioDriverSpec.DisplayName);
            v.Register("BufferSize", () => !Environment.IsStarted ? "-" : Environment.Engine.AudioDriver.ActualBufferSize.ToString());
            v.Register("DoubleBuffered", () => !Environment.IsStarted ? "-" : (Environment.Engine.BufferCount > 0 ? Translation.T("(Double Buffered)") : Translation.T("(Single Buffered)")));
            v.Register("SampleRate", () => !Environment.IsStarted ? "-" : Environment.Engine.AudioDriver.ActualSampleRate.ToString("#,##0"));

            // Shown only with a song loaded. It uses SharedTranspose.TotalTranspose, whose song
            // part OnSongTransposeChanged keeps current.
            v.Register("Transpose", () => Song != null ? Utils.MusicalInterval.FormatShort(SharedTranspose.TotalTranspose, "-") : "-");

            // Gains are stored as scalars and converted to decibels for display, with "-∞" passed
            // to Decibel.Format as its alternative text.
            v.Register("MasterOutputGain", () => Decibel.Format(Decibel.FromScalar(Environment.MasterOutputGain), "-∞"));
            v.Register("MasterInputGain", () => Decibel.Format(Decibel.FromScalar(Environment.MasterInputGain), "-∞"));

            // Within this method, only the two gain variables refresh themselves from environment
            // events. Every other variable relies on the *VariablesChanged methods below.
            Environment.MasterOutputGainChanged += () => v.VariableChanged("MasterOutputGain");
            Environment.MasterInputGainChanged += () => v.VariableChanged("MasterInputGain");
        }

        /// <summary>
        /// Publishes the song file variables and, nested inside the same update bracket, the state
        /// variables, because a new or renamed song also changes its state display. The constructor
        /// wires it to SongNameChanged.
        /// </summary>
        public void SongVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();
            Environment.VariableScope.VariableChanged("SongFile");
            Environment.VariableScope.VariableChanged("SongTitle");
            Environment.VariableScope.VariableChanged("SongFolder");
            StateVariablesChanged();
            Environment.GlobalScope.EndUpdates();
        }

        /// <summary>
        /// Publishes all nine media-file variables in one batch. ActivateSong calls it after each
        /// switch, because the first and master players belong to the song.
        /// </summary>
        public void MediaPlayerVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();

            Environment.VariableScope.VariableChanged("FirstMediaFile");
            Environment.VariableScope.VariableChanged("FirstMediaFileTitle");
            Environment.VariableScope.VariableChanged("FirstMediaFileFolder");

            Environment.VariableScope.VariableChanged("SelectedMediaFile");
            Environment.VariableScope.VariableChanged("SelectedMediaFileTitle");
            Environment.VariableScope.VariableChanged("SelectedMediaFileFolder");

            Environment.VariableScope.VariableChanged("MasterMediaFile");
            Environment.VariableScope.VariableChanged("MasterMediaFileTitle");
            Environment.VariableScope.VariableChanged("MasterMediaFileFolder");

            Environment.GlobalScope.EndUpdates();
        }


        /// <summary>
        /// Called from the song state events hooked in ActivateSong and from SongVariablesChanged.
        /// StartUpdates and EndUpdates group the seven notifications.
        /// </summary>
        public void StateVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();

            Environment.VariableScope.VariableChanged("StateProgram");
            Environment.VariableScope.VariableChanged("StateColor");
            Environment.VariableScope.VariableChanged("State");
            Environment.VariableScope.VariableChanged("NextState");
            Environment.VariableScope.VariableChanged("PreviousState");
            Environment.VariableScope.VariableChanged("SongPart");
            Environment.VariableScope.VariableChanged("SongPartCount");

            Environment.GlobalScope.EndUpdates();
        }

        /// <summary>
        /// Covers the variables of the set list's current entry. It runs on each current-song
        /// change and as part of SetListVariablesChanged.
        /// </summary>
        public void SetListSongVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();

            Environment.VariableScope.VariableChanged("SongProgram");
            Environment.VariableScope.VariableChanged("Song");
            Environment.VariableScope.VariableChanged("NextSong");
            Environment.VariableScope.VariableChanged("PreviousSong");
            Environment.VariableScope.VariableChanged("SongNumber");

            Environment.GlobalScope.EndUpdates();
        }

        /// <summary>
        /// Publishes the set-list file variables and SongCount, then the entry variables, all
        /// inside one outer batch.
        /// </summary>
        private void SetListVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();
            Environment.VariableScope.VariableChanged("SetListFile");
            Environment.VariableScope.VariableChanged("SetListTitle");
            Environment.VariableScope.VariableChanged("SetListFolder");
            Environment.VariableScope.VariableChanged("SongCount");

            SetListSongVariablesChanged();
            Environment.GlobalScope.EndUpdates();
        }

        /// <summary>
        /// Republishes every transport variable without comparison, unlike
        /// UpdateTransportVariables, which checks cached values first.
        /// </summary>
        private void TransportVariablesChanged()
        {
            Environment.GlobalScope.StartUpdates();
            Environment.VariableScope.VariableChanged("TransportState");
            Environment.VariableScope.VariableChanged("TransportPosition");
            Environment.VariableScope.VariableChanged("TransportPositionMusical");
            Environment.VariableScope.VariableChanged("TransportPositionRealtime");
            Environment.VariableScope.VariableChanged("TransportPositionBeat");
            Environment.VariableScope.VariableChanged("TransportPositionShort");
            Environment.VariableScope.VariableChanged("Tempo");
            Environment.VariableScope.VariableChanged("TimeSignature");
            Environment.VariableScope.VariableChanged("TimeSignatureNumerator");
            Environment.VariableScope.VariableChanged("TimeSignatureDenominator");
            Environment.GlobalScope.EndUpdates();
        }

        [JsonAttribute("preferRoutingDiagram")]
        public bool PreferRoutingDiagram { get; set; } = true;

        [JsonAttribute("delayOnResume")]
        public int DelayOnResume { get; set; } = 1500;

        /// <summary>
        /// The LED value cached from the master transport by UpdateTransportVariables, or -1 right
        /// after a transport change.
        /// </summary>
        public int TempoLeds => _tempoLeds;
        /// <summary>
        /// True from the moment the LED value changes until UpdateTransportVariables finds more
        /// than 100 ms passed without another change.
        /// </summary>
        public bool TempoIndicatorOn => _tempoLedsOnTime != 0;


        /// <summary>
        /// Republished after the engine starts or stops and after settings are saved or loaded,
        /// since the driver name, rate and buffer size can differ then.
        /// </summary>
        private void AudioDriverSettingsChanged()
        {
            Environment.GlobalScope.StartUpdates();
            Environment.VariableScope.VariableChanged("AudioDriver");
            Environment.VariableScope.VariableChanged("SampleRate");
            Environment.VariableScope.VariableChanged("BufferSize");
            Environment.VariableScope.VariableChanged("DoubleBuffered");
            Environment.GlobalScope.EndUpdates();
        }

        /// <summary>
        /// Compares the master transport's TimeInfo with cached values and publishes only the
        /// variables that differ, all inside one update batch. It also maintains the tempo LED
        /// state and fires TempoLedsChanged and TempoLedsOff.
        /// </summary>
        public void UpdateTransportVariables()
        {
            // Without a master transport, the caches are reset and the transport variables are
            // published once. _lastTempo != 0 serves as the "still populated" flag, so later calls
            // with no transport do nothing.
            if (Environment.MasterTransport == null)
            {
                if (_lastTempo != 0)
                {
                    _lastTempo = 0;
                    _lastTimeSignatureNumerator = 0;
                    _lastTimeSignatureDenominator = 0;
                    _lastPpqPos = 0;
                    _lastBarStartPos = 0;
                    _lastNativePosition = 0;
                    TransportVariablesChanged();
                }
                return;
            }

            // Get variable scope
            var v = Environment.VariableScope;

            // Signal bulk updates
            Environment.GlobalScope.StartUpdates();

            // Get current transport info
            var ti = Environment.MasterTransport.TimeInfo;

            // Changes?
            if (ti.tempo != _lastTempo)
            {
                v.VariableChanged("Tempo");
                _lastTempo = ti.tempo;
            }
            // Numerator and denominator are checked separately so each fires its own variable.
            // Either change also fires the combined TimeSignature and forces a position refresh
            // below. For example, 4/4 to 3/4 fires TimeSignatureNumerator and TimeSignature but
            // not TimeSignatureDenominator.
            bool changedTimeSignature = false;
            if (ti.timeSigNumerator != _lastTimeSignatureNumerator)
            {
                v.VariableChanged("TimeSignatureNumerator");
                _lastTimeSignatureNumerator = ti.timeSigNumerator;
                changedTimeSignature = true;
            }
            if (ti.timeSigDenominator != _lastTimeSignatureDenominator)
            {
                v.VariableChanged("TimeSignatureDenominator");
                _lastTimeSignatureDenominator = ti.timeSigDenominator;
                changedTimeSignature = true;
            }
            if (changedTimeSignature)
            {
                v.VariableChanged("TimeSignature");
            }

            // Live positions or not?
            bool changedMusical = _wasMusical != _musicalTransportPosition;
            // Storing the mode now means that one flip of MusicalTransportPosition causes exactly
            // one position refresh.
            _wasMusical = _musicalTransportPosition;

            // Check beat position
            if (_lastPpqPos != ti.ppqPos)
            {
                // Any ppq movement republishes the beat. _lastPpqPos is overwritten only at the
                // end of the method, so this check and the musical-position check below both
                // compare against the previous call.
                v.VariableChanged("TransportPositionBeat");
            }

            // Update tempo LED's
            int newTempoLeds = Environment?.MasterTransport?.TimeInfo.TempoLeds ?? 0;
            // A new LED value stamps the time and fires TempoLedsChanged. Otherwise, once more
            // than 100 ms have passed since the stamp, the stamp is cleared and TempoLedsOff fires
            // once. For example, after a change at 5000 ms, a call at 5101 ms turns the indicator
            // off, while a call at 5090 ms leaves it on.
            if (newTempoLeds != _tempoLeds)
            {
                _tempoLeds = newTempoLeds;
                _tempoLedsOnTime = CoreEngine.SystemTimeMS();
                TempoLedsChanged?.Invoke();
            }
            else if (_tempoLedsOnTime != 0 && CoreEngine.SystemTimeMS() - _tempoLedsOnTime > 100)
            {
                _tempoLedsOnTime = 0;
                TempoLedsOff?.Invoke();
            }

            // Check transport position
            if (_musicalTransportPosition)
            {
                // The musical display refreshes on any change of ppq position or bar start, on a
                // time-signature change (which alters the beat calculation) and on a mode flip.
                if ((_lastPpqPos != ti.ppqPos || _lastBarStartPos != ti.barStartPos) || changedTimeSignature || changedMusical)
                {
                    v.VariableChanged("TransportPosition");
                    v.VariableChanged("TransportPositionMusical");
                    v.VariableChanged("TransportPositionRealtime");
                    v.VariableChanged("TransportPositionShort");
                }
            }
            else
            {
                // The real-time display depends only on the native position and on a mode flip. In
                // both branches all four position variables are published together.
                if (_lastNativePosition != ti.nativePosition || changedMusical)
                {
                    v.VariableChanged("TransportPosition");
                    v.VariableChanged("TransportPositionMusical");
                    v.VariableChanged("TransportPositionRealtime");
                    v.VariableChanged("TransportPositionShort");
                }
            }

            // Save position
            _lastPpqPos = ti.ppqPos;
            // The positions are cached only after every comparison above has used the previous
            // values.
            _lastBarStartPos = ti.barStartPos;
            _lastNativePosition = ti.nativePosition;

            // Stop bulk updates
            Environment.GlobalScope.EndUpdates();
        }
        #endregion

        #region Fail State
        /// <summary>
        /// _failState marks a driver that stopped responding. _blockFailStateDepth counts nested
        /// BlockFailState(true) calls, and the engine stop waits until that count returns to zero.
        /// </summary>
        bool _failState = false;
        int _blockFailStateDepth = 0;

        /// <summary>
        /// Calls must be paired. When the last block is released with a fail state pending, the
        /// depth is raised again around StopEngine, so a failure reported during the stop starts no
        /// second stop; then the state is cleared and the user is told. FailedStopCallback uses a
        /// one-level pair, so with no outer block the stop happens at once; with an outer block
        /// (depth 2) it waits for the outer release.
        /// </summary>
        public void BlockFailState(bool block)
        {
            if (!block)
            {
                _blockFailStateDepth--;

                if (_blockFailStateDepth == 0 && _failState)
                {
                    _blockFailStateDepth++;

                    Log.WriteError("Stopping audio engine due to fail state (non responsive driver)");
                    StopEngine();

                    _blockFailStateDepth--;
                    _failState = false;

                    ShowError(Translation.T("Obvolio's audio engine has been stopped because the audio driver stopped responding"));
                }
            }
            else
            {
                _blockFailStateDepth++;
            }
        }


        #endregion

        #region Startup/Shutdown

        // Start everything
        // startEngine - start the audio engine
        // skipPluginScan - discard the plugin cache and force a full plugin scan
        public void Start(bool startEngine, bool skipPluginScan)
        {
            // Init must have run first, because it creates the environment, managers and network
            // server used here. Plugins load before the background rack is created and activated.
            Log.WriteLine("Application starting");

            using (Log.Indent())
            {
                // Load plugin cache
                PluginDatabase.Load(skipPluginScan);
            }

            // Start global rack
            InitBackgroundRack();

            // Start engine
            if (startEngine)
            {
                StartEngine();
            }

            // The network server starts even when the engine is not started.
            _networkServer.Start();

            Log.WriteLine("Application started");
        }

        public void Stop()
        {
            // The route manager hears that the application is stopping only while the engine runs.
            // StopEngine checks IsStarted itself, so it is called either way.
            Log.WriteLine("Application stopping");

            if (_environment.IsStarted)
                _routeManager.SetApplicationStopping();

            using (Log.Indent())
            {
                StopEngine();
            }

            Log.WriteLine("Application stopped");
        }

        // Close everything
        public void Close()
        {
            // The song is closed through ActivateSong while the environment still exists, because
            // switching songs stops its transport and uses its MIDI injector. The environment is
            // disposed last and set to null, after which Environment returns null.
            Log.WriteLine("Application closing");

            using (Log.Indent())
            {
                // Stop network server
                _networkServer?.Stop();

                // Close current song and setlist
                ActivateSong(null);

                // Deactivate and close the global rack
                CloseBackgroundRack();

                _shellServer?.Stop();

                // Shutdown everything
                _environment?.Dispose();
                _environment = null;
            }

            Log.WriteLine("Application closed");
            Log.WriteLine("Obvolio signing off.\n");
        }

        public Environment Environment
        {
            get { return _environment; }
        }

        public ShellServer ShellServer
        {
            get { return _shellServer; }
        }

        public NetworkServer NetworkServer
        {
            get { return _networkServer; }
        }

        public string BaseCrashName
        {
            get
            {
                // Combines the application name, build number and process bitness. For example,
                // name "App" with build 123 in a 64-bit process gives "App-b123-x64".
                return string.Format("{0}-b{1}-{2}", Edition.ApplicationName, Edition.BuildNumber, System.Environment.Is64BitProcess ? "x64" : "x86");
            }
        }

        /// <summary>
        /// Config is the configuration name passed to Init. EarlySettings is the raw dictionary
        /// that Init parsed before any root was populated.
        /// </summary>
        public string Config => _config;
        public string SettingsFolder => _settingsFolder;
        public Dictionary<string, object> EarlySettings => _settings;

        /// <summary>
        /// LoadSettings fills the object from the settings key of this name, and SaveSettings
        /// writes it back under the same name.
        /// </summary>
        public void RegisterSettingsRoot(string name, object obj)
        {
            _settingsRoots.Add(name, obj);
        }

        /// <summary>
        /// Both files live in the folder that Init chooses, so these paths have meaning only after
        /// Init.
        /// </summary>
        public string SettingsFile => Path.Combine(SettingsFolder, "settings.json");
        public string PluginsFile => Path.Combine(SettingsFolder, "plugins.json");

        /// <summary>
        /// Writes every registered root in one atomic JSON write, then announces the file through
        /// DidSaveFile and republishes the driver variables.
        /// </summary>
        public void SaveSettings()
        {
            Log.WriteLine("Saving settings");

            // Write file
            Json.WriteFileAtomic(SettingsFile, _settingsRoots);

            // Notify the app about the settings file
            FireDidSaveFile(SettingsFile);

            AudioDriverSettingsChanged();
        }

        /// <summary>
        /// Fills each registered root from the matching top-level key of the dictionary read by
        /// Init; roots whose key is absent keep their current values. It must follow Init and the
        /// registration of every root, because roots added later are not loaded.
        /// </summary>
        public void LoadSettings()
        {
            Log.WriteLine("Loading settings");

            if (_settings != null)
            {
                foreach (var kv in _settingsRoots)
                {
                    object val;
                    if (_settings.TryGetValue(kv.Key, out val))
                    {
                        Json.ReparseInto(kv.Value, val);
                    }
                }

                // Early version migrations
                if (LastRunBuildNumber >= 3000 && LastRunBuildNumber <= 3015)
                {
                    // Settings last saved by a build from 3000 to 3015 inclusive get the onscreen
                    // keyboard ports and the metronome port created.
                    Environment.CreateOnscreenKeyboardInPort();
                    Environment.CreateOnscreenKeyboardOutPort();
                    Environment.CreateMetronomePort();
                }
                // Any build below 3209 turns on the loopback and environment-port display options.
                // A LastRunBuildNumber of 0, meaning no readable last version, is excluded.
                if (LastRunBuildNumber > 0 && LastRunBuildNumber < 3209)
                {
                    ShowLoopBackPorts = true;
                    ShowEnvironmentPortsInRacks = true;
                }

            }

            // Reload recording set
            var updatedRecSet = _recorder.CreateUpdatedRecordingSet();
            // CreateUpdatedRecordingSet can return null, in which case the current recording set
            // is kept.
            if (updatedRecSet != null)
            {
                RecordingSet = updatedRecSet;
            }

            AudioDriverSettingsChanged();

            // Notify
            SettingsChanged?.Invoke();

        }

        /// <summary>
        /// Makes sure the background rack file exists, then loads and activates it when the edition
        /// has the feature. If creating the file fails, the error is shown and nothing is loaded. A
        /// load failure leaves _backgroundRack null, and the application runs without it.
        /// </summary>
        void InitBackgroundRack()
        {
            // Get file name
            var fileName = BackgroundRackFile;

            // Create it if it doesn't exist
            if (!File.Exists(fileName))
            {
                try
                {
                    var rack = new Rack();
                    rack.Save(fileName, true);
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to create background rack '" + fileName + "'", x);
                    ShowError(string.Format(Translation.T("Failed to create background rack.\n\n{0}\n\n{1}"), fileName, x.Message));
                    return;
                }
            }

            // Load it...            
            if (Edition.Has(Feature.BackgroundRack))
            {
                try
                {
                    _backgroundRack = _rackManager.Load<Rack>(fileName, null, null);
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to load background rack '" + fileName + "'", x);
                    _backgroundRack = null;
                    ShowError(string.Format(Translation.T("Failed to load background rack.\n\n{0}"), x.Message));
                }
            }

            if (_backgroundRack != null)
            {
                _rackManager.Activate(_backgroundRack);
                // int.MaxValue gives the background rack the largest sort order possible.
                _backgroundRack.SortOrder = int.MaxValue;
            }
        }

        /// <summary>
        /// AutoSave runs before deactivation and unload, so the rack is still loaded when it saves.
        /// </summary>
        void CloseBackgroundRack()
        {
            if (_backgroundRack != null)
            {
                _backgroundRack.AutoSave();
                _rackManager.Deactivate(_backgroundRack, true);
                _rackManager.Unload(_backgroundRack, null);
            }
        }

        // Engine control
        public event Action<string> EngineStartErrorChanged;

        /// <summary>
        /// The setter raises EngineStartErrorChanged only when the text actually changes; null
        /// means there is no error.
        /// </summary>
        public string EngineStartError
        {
            get => _engineStartError;
            set
            {
                if (_engineStartError != value)
                {
                    _engineStartError = value;
                    EngineStartErrorChanged?.Invoke(_engineStartError);
                }
            }
        }


        // Start the Obvolio AudioEngine
        public void StartEngine()
        {
            // Does nothing when already running. Otherwise it resets the fail flag and the block
            // depth, starts the environment, tells the route manager it is starting, and starts
            // recording.
            using (BusyState.EnterSection())
            {
                if (_environment.IsStarted)
                    return;

                _failState = false;
                EngineStartError = null;

                _blockFailStateDepth = 0;
                try
                {
                    // Start environment
                    Log.WriteLine("Environment starting");
                    using (Log.Indent())
                    {
                        _environment.Start();
                    }
                    Log.WriteLine("Environment started");

                    // Start route manager
                    Log.WriteLine("Route manager starting");
                    using (Log.Indent())
                    {
                        // _firstEngineStart makes SetApplicationStarting a one-time message per
                        // run; restarts send only SetEngineStarting.
                        if (_firstEngineStart)
                        {
                            _routeManager.SetApplicationStarting();
                            _firstEngineStart = false;
                        }
                        _routeManager.SetEngineStarting();
                        _routeManager.Start();
                    }
                    Log.WriteLine("Route manager started");

                    // Start recording
                    _recorder.Start();
                }
                catch (System.Exception x)
                {
                    // Start failures are not rethrown. They are logged and exposed through
                    // EngineStartError, and the driver variables are still republished below.
                    Log.Exception("Failed to start engine", x);

                    EngineStartError = string.Format(Translation.T("Failed to start - {0}"), x.Message);
                }

                AudioDriverSettingsChanged();
            }
        }

        // Stop the audio engine
        public void StopEngine()
        {
            // The stop order is recorder, route manager, a wait for one engine cycle, then the
            // environment, which stops the engine. The driver variables refresh and
            // EngineStartError clears even when the engine was not running.
            using (BusyState.EnterSection())
            {
                if (_environment.IsStarted)
                {
                    // Stop recording
                    _recorder.Stop();

                    // Stop route manager
                    Log.WriteLine("Route manager stopping");
                    _routeManager.SetEngineStopping();        // must send this advance message because stopping the engine will force start the null driver!
                    _routeManager.Stop();
                    Log.WriteLine("Route manager stopped");

                    // Wait for engine to become idle
                    Environment.Engine.WaitOneCycle();

                    // Stop environment (which stops the engine)
                    Log.WriteLine("Environment stopping");
                    _environment.Stop();
                    Log.WriteLine("Environment stopped");
                }

                AudioDriverSettingsChanged();

                // Clear any start error
                EngineStartError = null;
            }
        }

        /// <summary>
        /// True only while RestartEngineInternal is running its StopEngine and StartEngine calls.
        /// </summary>
        public bool InEngineRestart => _inEngineRestart;

        public void RestartEngine()
        {
            // Shutting down and restarting the audio driver takes a few milliseconds.  If
            // there are MIDI notes playing at that time we'd emit hanging notes during the
            // shutdown.  So use a short timer to wait until all outgoing MIDI notes are
            // done and then stop.
            if (_restartTimer != null)
                return;
            // A request made while a restart is pending is ignored. The timer callback returns
            // early while the MIDI injector is not clear; then it disposes the timer, restarts,
            // and clears _restartTimer so a later request can create a new timer.
            _restartTimer = new Timer(0.1, () =>
            {
                if (!Environment.MidiInjector.IsClear)
                    return;
                _restartTimer.Dispose();
                RestartEngineInternal();
                _restartTimer = null;
            }, true);
        }

        // Restart the audio engine if already running
        private void RestartEngineInternal()
        {
            // Re-entry guard: a restart started from inside a restart is ignored. A stopped engine
            // is not started, and the finally clears the flag even if StopEngine or StartEngine
            // throws.
            if (_inEngineRestart)
                return;

            if (_environment.IsStarted)
            {
                try
                {
                    _inEngineRestart = true;
                    StopEngine();
                    StartEngine();
                }
                finally
                {
                    _inEngineRestart = false;
                }
            }
        }

        /// <summary>
        /// Silences the environment first, then the route manager, and only then tells listeners.
        /// </summary>
        public void FireAllSoundsOff()
        {
            // Force all sounds off
            _environment.FireAllSoundsOff();
            _routeManager.FireAllSoundsOff();

            // Notify app that all sounds off requested
            AllSoundsOff?.Invoke();
        }

        // All sounds off
        public event Action AllSoundsOff;

        // Reset everything
        public void FireResetAll()
        {
            // Reset song
            if (_song != null)
                _song.ResetAll();

            // Reset the transport
            if (_environment.MasterTransport != null)
            {
                // The order is song reset, transport stop, ResetAll listeners, then all sounds
                // off, so silencing comes last.
                _environment.MasterTransport.StopPlay();
            }

            // Reset everything
            if (ResetAll != null)
                ResetAll();

            // All sounds off
            FireAllSoundsOff();

        }

        public event Action ResetAll;

        #endregion


        /// <summary>
        /// Created in Init and disposed in Close; it is null before Init and after Close.
        /// </summary>
        private Environment _environment;

        /// <summary>
        /// Marked KeepInstance, so settings are read into the server that Init creates rather than
        /// replacing it.
        /// </summary>
        [JsonAttribute("networkServer", KeepInstance = true)]
        private NetworkServer _networkServer;

        #region Startup/Settings

        /// <summary>
        /// _config is the configuration name given to Init. _settingsFolder is the folder Init
        /// derives from version, bitness and config.
        /// </summary>
        private string _config;
        private string _settingsFolder;

        /// <summary>
        /// Used until settings are read, and whenever the settings lack application.debugFlags.
        /// </summary>
        const DebugFlags DefaultDebugFlags = (DebugFlags)34;

        /// <summary>
        /// Optional config.json beside the executable. Its SettingsFolder overrides the base
        /// settings location and may contain environment variables, which Init expands.
        /// </summary>
        public class AppConfig
        {
            [JsonAttribute("settingsFolder")]
            public string SettingsFolder;
        }


        /// <summary>
        /// Raw settings parsed in Init: from settings.json, otherwise the branding defaults,
        /// otherwise an empty dictionary. LoadSettings fills the roots from it later.
        /// </summary>
        private Dictionary<string, object> _settings;
        /// <summary>
        /// Used to find another running instance. Init renames the server per config, so each
        /// config counts as its own instance.
        /// </summary>
        private ShellServer _shellServer = new ShellServer()
        {
            AppName = "Obvolio3",
            ServerName = "Obvolio3",
        };

        // Fired once the settings file has been read, before anything else is created
        public event Action<Dictionary<string, object>> EarlyLoadSettings;

        // Folder two levels above this source file (only exists on development machines)
        private static string SourceCodeFolder([CallerFilePath] string path = null)
        {
            // Depends on the compile-time caller path, so the result is the folder two levels
            // above this file's location on the build machine.
            return Path.GetDirectoryName(Path.GetDirectoryName(path));
        }

        // Initialize the application, returns false if another instance was activated instead
        public bool Init(string configName, string baseSettingsFolder)
        {
            // The sequence is: find the install folder and config.json, choose and create the
            // settings folder, start logging, hand off to a running instance if there is one,
            // parse settings, then build the environment, managers and variable providers. It
            // returns false only when another instance was activated; settings problems throw
            // InvalidOperationException.
            _config = configName;

            // Work out the installation folder
            var installFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Strips a leading file:\ prefix, six characters long, when the location string
            // carries it.
            if (installFolder.StartsWith("file:\\"))
                installFolder = installFolder.Substring(6);

            // Load the app config file
            var configFile = Path.Combine(installFolder, "config.json");
            AppConfig appConfig = null;
            // A missing or unreadable config.json falls back to a default AppConfig. A parse error
            // is logged and shown but does not stop startup.
            if (File.Exists(configFile))
            {
                try
                {
                    appConfig = Json.ParseFile<AppConfig>(configFile);
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to load '" + configFile + "'", x);
                    ShowError(string.Format(Translation.T("Warning: failed to load {0}, reverting to defaults\n\n{1}"), configFile, x.Message));
                }
            }
            if (appConfig == null)
                appConfig = new AppConfig();

            // Work out the settings folder name
            var settingsFolderName = Edition.ApplicationName + " 4.0";
            // The folder name gets " (x64)" in 64-bit processes and the config name in parentheses
            // when one is given. For example, config "Test" in a 64-bit process appends " (x64)
            // (Test)", so different configs and bitnesses keep separate settings.
            if (System.Environment.Is64BitProcess)
                settingsFolderName += " (x64)";
            if (!string.IsNullOrWhiteSpace(_config))
                settingsFolderName += string.Format(" ({0})", _config);

            // An explicit baseSettingsFolder wins. Otherwise the folder from config.json is used
            // with environment variables expanded, and failing that the company folder under the
            // platform's app data folder.
            if (baseSettingsFolder == null)
            {
                if (string.IsNullOrEmpty(appConfig.SettingsFolder))
                    baseSettingsFolder = Path.Combine(Platform.AppDataFolder, Edition.CompanyName);
                else
                    baseSettingsFolder = System.Environment.ExpandEnvironmentVariables(appConfig.SettingsFolder);
            }
            _settingsFolder = Path.Combine(baseSettingsFolder, settingsFolderName);

            // Create the settings folder, copying settings from the previous version
            if (!Directory.Exists(_settingsFolder))
            {
                Directory.CreateDirectory(_settingsFolder);

                // This is a one-time migration that only happens when the new settings folder does
                // not exist yet. Top-level *.obvolio* files and known JSON files are copied from
                // the matching 3.0 folder. Each copy failure, for example a missing file, is
                // ignored on its own so the others still copy.
                var oldSettingsFolder = _settingsFolder.Replace("Obvolio 4.0", "Obvolio 3.0");
                // The older folder path comes from replacing the version text in the new path, so
                // it differs only when that text appears in the path.
                if (Directory.Exists(oldSettingsFolder))
                {
                    var filesToCopy = new List<string>();
                    // A failure while listing the old folder skips the whole copy, through the
                    // outer catch.
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(oldSettingsFolder, "*.obvolio*", SearchOption.TopDirectoryOnly))
                        {
                            filesToCopy.Add(Path.GetFileName(f));
                        }
                        // The four JSON files are added by name even when the listing did not
                        // include them. File.Copy without overwrite fails on an existing target,
                        // and that failure is ignored like any other.
                        filesToCopy.Add("plugins.json");
                        filesToCopy.Add("plugins.cache.json");
                        filesToCopy.Add("plugins.user.json");
                        filesToCopy.Add("settings.json");

                        foreach (var f in filesToCopy)
                        {
                            try
                            {
                                File.Copy(Path.Combine(oldSettingsFolder, f), Path.Combine(_settingsFolder, f));
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Logging goes into the settings folder, so it can start only once that folder exists.
            Log.SetLogFileName(Path.Combine(_settingsFolder, "log.txt"));

            // Activate an already running instance?
            if (_config != null)
                _shellServer.ServerName = string.Format("Obvolio3({0})", _config);
            // Checked before settings are parsed. If another instance answered, Init returns false
            // and nothing else is created.
            if (ShellServer.ActivateExistingInstance())
                return false;

            // Default flags are set first, so logging has flags even if the parsing below throws.
            _debugFlags = DefaultDebugFlags;
            try
            {
                // Load the settings file
                if (File.Exists(SettingsFile))
                {
                    _settings = Json.ParseFile<Dictionary<string, object>>(SettingsFile);

                    // Keep a copy of the last good settings
                    try
                    {
                        // After a successful parse the file is copied to settings.lastgood.json
                        // beside it, replacing the previous copy, and copy failures are ignored. A
                        // parse failure skips this step, so the last good copy keeps the last
                        // parsable settings.
                        File.Delete(Path.ChangeExtension(SettingsFile, ".lastgood.json"));
                        File.Copy(SettingsFile, Path.ChangeExtension(SettingsFile, ".lastgood.json"));
                    }
                    catch
                    {
                    }
                }
                else if (Edition.Branding?.Settings != null)
                {
                    // When there is no settings file, branding-supplied settings become the
                    // initial dictionary.
                    _settings = Edition.Branding.Settings;
                }
                else
                {
                    _settings = new Dictionary<string, object>();
                }

                // Reads application.debugFlags from the raw settings, with the default as
                // fallback, and applies it to the log straight away.
                _debugFlags = (DebugFlags)_settings.GetPath<uint>("application.debugFlags", (uint)DefaultDebugFlags);
                Log.SetDebugFlags(_debugFlags);

                // Pointer size gives the bitness for the log banner: more than 4 bytes means x64,
                // otherwise x86.
                var platform = Marshal.SizeOf(typeof(IntPtr)) > 4 ? "x64" : "x86";
                Log.WriteLine("===============================================================");
                Log.WriteLine("Obvolio ({0}) {1} build {2} Starting...", platform, Edition.DisplayVersion, Edition.BuildNumber);
                Log.WriteOSVersion();

                // Values needed before LoadSettings runs are read straight from the raw
                // dictionary: the licence id, the resource folder and the version recorded by the
                // last run.
                LicenseId = _settings.GetPath<long>("application.licenseId", 0L);
                _activeResourceFolder = _settings.GetPath<string>("application.resourceFolder", null);
                _lastRunVersion = _settings.GetPath<string>("application.lastRunVersion", null);

                // Running from the source tree?
                var sourceFolder = SourceCodeFolder();
                // When the source tree exists on disk, its Themes, Files and WebFolders folders
                // replace the configured resource folder. They are joined with the path separator,
                // so resource lookups search them in that order.
                if (SafeFileSystem.DirectoryExists(sourceFolder))
                {
                    var folders = new string[]
                    {
                        Path.Combine(sourceFolder, "Themes"),
                        Path.Combine(sourceFolder, "Files"),
                        Path.Combine(sourceFolder, "WebFolders"),
                    };
                    _activeResourceFolder = string.Join(Path.PathSeparator, folders);
                }

                // Listeners get the raw settings before the environment and managers exist.
                EarlyLoadSettings?.Invoke(_settings);

                // Keep a copy of the settings from the previously run build
                if (LastRunBuildNumber != 0 && LastRunBuildNumber != int.Parse(Edition.BuildNumber))
                {
                    // When the previous run used a different build, the current settings.json is
                    // copied into an "Old Settings" subfolder named after that build; for example,
                    // build 3100 gives settings.3100.json. An existing backup for the same build
                    // is overwritten, and errors are ignored.
                    try
                    {
                        var oldSettingsFolder = Path.Combine(Path.GetDirectoryName(SettingsFile), "Old Settings");
                        Directory.CreateDirectory(oldSettingsFolder);
                        var backupFile = Path.Combine(oldSettingsFolder, string.Format("settings.{0}.json", LastRunBuildNumber));
                        File.Copy(SettingsFile, backupFile, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch (System.Exception x)
            {
                // Any failure above, including a malformed settings file, is logged and rethrown
                // as InvalidOperationException, with a message that points the user to
                // settings.lastgood.json.
                Log.Exception("Failed to load settings file '" + SettingsFile + "'", x);
                throw new InvalidOperationException(string.Format(Translation.T("There was a problem loading Obvolio's settings file.  Please correct the file, delete the file or restore from the \"settings.lastgood.json\" file.\n\n{0}\n\n{1}"), SettingsFile, x.Message), x);
            }

            // Create the environment
            _environment = new Environment();
            // A driver stop failure is recorded through a block/unblock pair, so BlockFailState
            // stops the engine now, or later if an outer block is held. Further reports while
            // already failed are ignored.
            _environment.Engine.FailedStopCallback = () =>
            {
                Log.WriteError("Audio engine FailedStopCallback");
                if (!_failState)
                {
                    BlockFailState(true);
                    _failState = true;
                    BlockFailState(false);
                }
            };
            // A failed driver reset is handled by a full stop followed by a start.
            _environment.Engine.FailedResetCallback = () =>
            {
                Log.WriteError("Audio driver reset request failed, performing full restart...");
                StopEngine();
                StartEngine();
            };
            // Both transport replacement and transport state changes run through
            // HandleTransportStateChanges.
            _environment.MasterTransportChanged += HandleTransportStateChanges;
            _environment.MasterTransportStateChanged += HandleTransportStateChanges;
            // Profiler intervals are tagged with the song file, with the state name when song
            // states are available, and with running and loaded rack counts.
            _environment.Engine.Profiler.PopulateApplicationIntervalData = interval =>
            {
                interval.songName = _song?.FileName;
                if (Edition.Has(Feature.SongStates))
                    interval.stateName = _song?.CurrentState?.Name;
                interval.runningRackCount = _routeManager.RunningRackCount;
                interval.loadedRackCount = _rackManager.LoadedRackCount;
            };

            // Both managers receive this instance and are created before the variable providers
            // and control curves are set up.
            _routeManager = new RouteManager(this);
            _rackManager = new RackManager(this);

            _shellServer.Start();

            // Registered only now that the environment exists; the constructor already registered
            // the application, plugins and recorder roots.
            RegisterSettingsRoot("environment", _environment);
            RegisterVariableProviders();
            _recorder.RegisterVariableProviders();
            // Control curves load after _activeResourceFolder is settled above, because
            // EnumResourceFiles searches it.
            LoadControlCurves();

            // The network server and countdown timer are created last; Start starts the network
            // server later.
            _networkServer = new NetworkServer(this);
            CountdownTimer = new CountdownTimer(this);

            return true;
        }

        /// <summary>
        /// Sends one trigger to both the background rack and the current song, passing the same
        /// sentTo set to both calls. The normal order is background rack then song, and
        /// reverseOrder flips it. Either target may be null and is then skipped.
        /// </summary>
        public void BroadcastTrigger(string SourceObject, int BindingPointID, bool reverseOrder, int customNumber = 0)
        {
            var sentTo = new HashSet<RackBase>();
            if (reverseOrder)
            {
                _song?.BroadcastTrigger(sentTo, SourceObject, BindingPointID, reverseOrder, customNumber);
                _backgroundRack?.BroadcastTrigger(sentTo, SourceObject, BindingPointID, reverseOrder, customNumber);
            }
            else
            {
                _backgroundRack?.BroadcastTrigger(sentTo, SourceObject, BindingPointID, reverseOrder, customNumber);
                _song?.BroadcastTrigger(sentTo, SourceObject, BindingPointID, reverseOrder, customNumber);
            }
        }

        // Static default list of things that can be bound to
        static List<IBindingClass> _bindingTargets = null;

        string _engineStartError = null;
        bool _inEngineRestart = false;
        /// <summary>
        /// Cleared right after the route manager receives SetApplicationStarting, so that message
        /// goes out once per run.
        /// </summary>
        bool _firstEngineStart = true;

        /// <summary>
        /// Non-null only while a restart waits for outgoing MIDI to clear.
        /// </summary>
        Timer _restartTimer;

        /// <summary>
        /// Named settings roots, added through RegisterSettingsRoot and used by LoadSettings and
        /// SaveSettings.
        /// </summary>
        private Dictionary<string, object> _settingsRoots = new Dictionary<string, object>();

        #endregion

        #region File locations

        /// <summary>
        /// Persisted folder fields; the public setters below turn empty strings into null.
        /// </summary>
        [JsonAttribute("SongsFolder")]
        string _songsFolder;
        [JsonAttribute("RacksFolder")]
        string _racksFolder;
        [JsonAttribute("SetListsFolder")]
        string _setListsFolder;

        /// <summary>
        /// Empty input is stored as null, so assigning "" makes the getter return null.
        /// </summary>
        public string SongsFolder
        {
            get => _songsFolder;
            set => _songsFolder = string.IsNullOrEmpty(value) ? null : value;
        }

        public string RacksFolder
        {
            get => _racksFolder;
            set => _racksFolder = string.IsNullOrEmpty(value) ? null : value;
        }

        public string SetListsFolder
        {
            get => _setListsFolder;
            set => _setListsFolder = string.IsNullOrEmpty(value) ? null : value;
        }

        [JsonAttribute("MediaFilesFolder")]
        public string MediaFilesFolder { get; set; } = null;

        [JsonAttribute("TemplatesFolder")]
        string _templatesFolder;

        public string TemplatesFolder
        {
            get => _templatesFolder;
            set => _templatesFolder = string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// True only while OpenSong is loading a file, from StartSongLoad to EndSongLoad; read
        /// through IsLoadingSong.
        /// </summary>
        bool _isLoadingSong = false;

        #endregion

        #region Global Rack

        /// <summary>
        /// Accepts the deprecated settings key by storing its value as the background rack file.
        /// The getter always returns null.
        /// </summary>
        [JsonAttribute("GlobalRackFile", Deprecated = true)]
        string globalRackFile
        {
            get => null;
            set => _backgroundRackFile = value;
        }

        [JsonAttribute("BackgroundRackFile")]
        string _backgroundRackFile;

        /// <summary>
        /// Falls back to a rack file in the settings folder when unset or empty. Assigning a
        /// different value closes the current background rack, initialises the new one and raises
        /// BackgroundRackFileChanged; assigning the same value does nothing.
        /// </summary>
        public string BackgroundRackFile
        {
            get
            {
                if (string.IsNullOrEmpty(_backgroundRackFile))
                    return Path.Combine(SettingsFolder, "Background Rack.obvolioRack");
                return _backgroundRackFile;
            }
            set
            {
                if (_backgroundRackFile == value)
                    return;

                _backgroundRackFile = value;

                // Reload the background rack
                CloseBackgroundRack();
                InitBackgroundRack();

                BackgroundRackFileChanged?.Invoke();
            }
        }

        public event Action BackgroundRackFileChanged;

        /// <summary>
        /// Null when the rack could not be created or loaded, or when the edition lacks the
        /// background rack feature.
        /// </summary>
        Rack _backgroundRack;

        #endregion

        #region Current song

        /// <summary>
        /// The active song, changed only through ActivateSong.
        /// </summary>
        Song _song;

        #endregion

        #region Ports

        /// <summary>
        /// Persisted port display options. LoadSettings turns them on for settings from older
        /// builds.
        /// </summary>
        [JsonAttribute("showEnvironmentPortsInRacks")]
        bool _showEnvironmentPortsInRacks = false;

        [JsonAttribute("showLoopbackPorts")]
        bool _showLoopBackPorts = false;

        public event Action ShowPortsChanged;

        public void FirePortsChanged()
        {
            ShowPortsChanged?.Invoke();
        }

        /// <summary>
        /// Both setters raise ShowPortsChanged only on an actual change.
        /// </summary>
        public bool ShowEnvironmentPortsInRacks
        {
            get => _showEnvironmentPortsInRacks;
            set
            {
                if (_showEnvironmentPortsInRacks != value)
                {
                    _showEnvironmentPortsInRacks = value;
                    FirePortsChanged();
                }
            }
        }

        public bool ShowLoopBackPorts
        {
            get => _showLoopBackPorts;
            set
            {
                if (_showLoopBackPorts != value)
                {
                    _showLoopBackPorts = value;
                    FirePortsChanged();
                }
            }
        }

        /// <summary>
        /// Host veto on opening a set list: returning false makes OpenSetList return before
        /// activation.
        /// </summary>
        public Func<SetList, bool> PrepareSetList;

        #endregion

        #region Set List

        /// <summary>
        /// The active set list, changed only through the private SetList setter.
        /// </summary>
        SetList _setlist;

        #endregion

        #region Application Settings

        PluginDatabase _pluginDatabase;

        /// <summary>
        /// Persisted debug flags. Init also reads them early from the raw settings, so logging is
        /// configured before the roots load.
        /// </summary>
        [JsonAttribute("debugFlags")]
        DebugFlags _debugFlags;

        /// <summary>
        /// Set from the raw settings in Init. The serialized property's setter ignores incoming
        /// values, so LoadSettings does not overwrite it.
        /// </summary>
        long _licenseId;
        /// <summary>
        /// Version recorded by the previous run; LastRunBuildNumber parses it.
        /// </summary>
        string _lastRunVersion = null;

        /// <summary>
        /// Coalesces key-range notifications; true while one is already posted.
        /// </summary>
        private bool _keyRangePending = false;

        #endregion

        #region Delayed Loading

        /// <summary>
        /// The callback waiting for CompleteDelayLoad in DelayedCallback mode, otherwise null.
        /// </summary>
        Action _delayLoadCallback = null;
        /// <summary>
        /// Host hooks. ShowLoadPopup displays the load text, and PostCallback is invoked each time
        /// PostedCallback queues work.
        /// </summary>
        public Action<string> ShowLoadPopup;
        public Action PostCallback;
        public Func<List<TimeSignature>> ProvideTimeSignaturePresets;
        public Func<List<double>> ProvideTempoPresets;

        #endregion

        #region Bindable Targets

        // Get a list of bindable targets
        public IEnumerable<IBindingClass> GetBindingObjects()
        {
            // Populate the list of things that can be bound to
            if (_bindingTargets == null)
            {
                // The list is static and built on the first enumeration by any instance. Every
                // later call and instance reuses objects created with the first caller's this.
                // Without the Generic feature the list stays empty but non-null and is never
                // rebuilt.
                _bindingTargets = new List<IBindingClass>();

#pragma warning disable 612

                if (Edition.Has(Feature.Generic))
                {
                    _bindingTargets.Add(new Obvolio.Bindable.Engine(this));
                    _bindingTargets.Add(new Bindable.ExternalScript());
                    _bindingTargets.Add(new Obvolio.Bindable.MasterLevels(this));
                    _bindingTargets.Add(new Obvolio.Bindable.SongLevels(this));
                    _bindingTargets.Add(new Obvolio.Bindable.Metronome(this));
                    _bindingTargets.Add(new Obvolio.Bindable.Transport(this));
                    _bindingTargets.Add(PCKeyboardBindings);
                    _bindingTargets.Add(new IndexedPluginBindingClass(this));
                    _bindingTargets.Add(new IndexedRackHostBindingClass(this));
                    _bindingTargets.Add(new IndexedMediaPlayerBindingClass(this));
                    _bindingTargets.Add(new IndexedGenericObjectBindingClass(this));

                    // Optional targets are added only when the edition has the matching feature.
                    // External targets are inserted before the countdown timer binding, so they
                    // are included only if assigned before the first enumeration.
                    if (Edition.Has(Feature.SetLists))
                        _bindingTargets.Add(new Obvolio.Bindable.SetList(this));

                    if (Edition.Has(Feature.Triggers))
                        _bindingTargets.Add(new Obvolio.Bindable.Triggers(this));

                    if (Edition.Has(Feature.Recording))
                        _bindingTargets.Add(new Obvolio.Bindable.Recorder(this));

                    if (Edition.Has(Feature.SongStates))
                    {
                        _bindingTargets.Add(new Bindable.SongStates(this));
                    }

                    if (ExternalBindingTargets != null)
                        _bindingTargets.AddRange(ExternalBindingTargets);

                    _bindingTargets.Add(new Bindable.CountdownTimer(this));
                }

#pragma warning restore 612
            }

            // Return that list
            foreach (var i in _bindingTargets)
                yield return i;
        }

        // Other list of bindable things
        public IEnumerable<IBindingClass> ExternalBindingTargets { get; set; }
        #endregion

        [JsonAttribute("defaultSoloControlOn")]
        public bool DefaultSoloControlOn { get; set; } = false;

        /// <summary>
        /// Created on the first read of PCKeyboardBindings.
        /// </summary>
        public Bindable.PCKeyboard _pcKeyboardBindings;
        public Bindable.PCKeyboard PCKeyboardBindings
        {
            get
            {
                if (_pcKeyboardBindings == null)
                    _pcKeyboardBindings = new Bindable.PCKeyboard(this);
                return _pcKeyboardBindings;
            }
        }

        [JsonAttribute("mouseWheelMode")]
        public MouseWheelMode MouseWheelMode { get; set; }

        /// <summary>
        /// Reads and writes the static Json.SavePreviousVersions flag, so the value is shared
        /// across the process rather than stored on this instance.
        /// </summary>
        [JsonAttribute("savePreviousVersionOfFiles")]
        public bool SavePreviousVersions
        {
            get => Json.SavePreviousVersions;
            set => Json.SavePreviousVersions = value;
        }






        /// <summary>
        /// KeepInstance with a throwing setter: settings must be read into the existing
        /// StateManager dictionary, and any attempt to assign a new one throws
        /// NotSupportedException.
        /// </summary>
        [JsonAttribute("defaultStateBehaviours", KeepInstance = true)]
        public IDictionary<string, long> DefaultStateBehaviours
        {
            get => StateManager.DefaultStateMasks;
            set => throw new NotSupportedException();
        }

        [JsonAttribute("defaultNonLinkedStateBehaviours", KeepInstance = true)]
        public IDictionary<string, long> DefaultNonLinkedStateBehaviours
        {
            get => StateManager.DefaultNonLinkedStateMasks;
            set => throw new NotSupportedException();
        }


        #region Settings

        /// <summary>
        /// Rebinds rack bindings only while a song is active, then raises SettingsChanged.
        /// </summary>
        public void OnSettingsChanged()
        {
            if (_song != null)
            {
                _rackManager.RebindBindings();
            }

            SettingsChanged?.Invoke();
        }

        public event Action SettingsChanged;

        #endregion

        #region Song management

        /// <summary>
        /// Closing means activating no song, which also stops the transport and unloads the old
        /// song.
        /// </summary>
        public void CloseSong()
        {
            ActivateSong(null);
        }

        /// <summary>
        /// A null template resolves to the branding's default song when that file exists; otherwise
        /// null reaches RackManager.Load as the template.
        /// </summary>
        public void NewSong(string templateFile)
        {
            // Null means just use new song template
            if (templateFile == null)
            {
                // Resolve template from branding
                if (Edition.Branding?.DefaultSong != null)
                {
                    templateFile = Path.Combine(Edition.Branding.BaseDir, Edition.Branding.DefaultSong);
                    if (!SafeFileSystem.FileExists(templateFile))
                        templateFile = null;
                }
            }

            // Load the template rack
            using (BusyState.EnterSection())
            {
                // ActivateSong uses its default here, so the previous song is deactivated in the
                // normal way.
                var newSong = _rackManager.Load<Song>(null, templateFile, null);

                // Activate it
                ActivateSong(newSong);
            }
        }


        /// <summary>
        /// Reopening the file that is already active does not reload it. Stop events fire, the
        /// named state loads if it differs, and start events fire, with waits for outgoing MIDI to
        /// clear between the steps. The method returns false after a cancelled or failed load, in
        /// which case an empty new song replaces the old one.
        /// </summary>
        public bool OpenSong(string fileName, string stateName)
        {
            using (BusyState.EnterSection())
            {
                if (_song != null && _song.FileName == fileName)
                {
                    // Fire song stop events
                    _song.FireSongStopEvents();
                    Environment.MidiInjector.WaitUntilClear();

                    // Switch state?
                    var state = _song.FindState(stateName);
                    if (state != null && _song.CurrentState != state)
                        _song.LoadStateDirect(state, LoadStateFlags.AutoSave | LoadStateFlags.IgnoreRedundant | LoadStateFlags.MergeExternalState);

                    // Fire song start events
                    Environment.MidiInjector.WaitUntilClear();
                    WillActivateSong?.Invoke(_song);
                    _song.FireSongStartEvents();
                    Environment.MidiInjector.WaitUntilClear();

                    // Done
                    return true;
                }

                Log.WriteLine("Song loading '{0}'", fileName);
                using (Log.Indent())
                {
                    try
                    {
                        // The old song gets OnWillDeactivate before loading starts, which is why
                        // ActivateSong is later called with deactivateOldSong false, avoiding a
                        // second call.
                        _isLoadingSong = true;

                        // Notify app
                        StartSongLoad?.Invoke();

                        // Deactivate old song
                        if (_song != null)
                        {
                            _song.OnWillDeactivate();
                        }

                        // Open the song file
                        LoadProgress lp = new LoadProgress(this);
                        Song newSong = _rackManager.Load<Song>(fileName, null, lp);

                        // Loading state for both Songs and Racks
                        if (Edition.Has(Feature.SongStates))
                        {
                            // When song states are available, the named state is loaded with reset
                            // and state events, or the song's current state when no state matches
                            // the name.
                            var state = newSong.FindState(stateName);
                            if (state != null)
                                newSong.LoadStateDirect(state, LoadStateFlags.FireSongStateEvents | LoadStateFlags.Reset | LoadStateFlags.MergeExternalState);
                            else
                                newSong.LoadStateDirect(newSong.CurrentState, LoadStateFlags.FireSongStateEvents | LoadStateFlags.Reset | LoadStateFlags.MergeExternalState);
                        }

                        // Wait for racks to all load
                        lp.Process();

                        // Check it at least loaded
                        if (newSong.InputPorts == null || newSong.OutputPorts == null)
                            throw new System.InvalidOperationException("Invalid song file - are you sure you're opening the correct file?");

                        // Set the the song
                        ActivateSong(newSong, false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is logged rather than shown, and it leaves an empty new
                        // song active.
                        Log.WriteLine("Song loaded cancelled");

                        // Create a new song
                        ActivateSong(_rackManager.Load<Song>(null, null, null), false);
                        return false;
                    }
                    catch (System.Exception x)
                    {
                        Log.Exception("Failed to open song - " + fileName, x);
                        ShowError(string.Format(Translation.T("{0}\n\nFailed to open song - {1}"), fileName, x.Message));

                        // Create a new song
                        ActivateSong(_rackManager.Load<Song>(null, null, null), false);
                        return false;
                    }
                    finally
                    {
                        // Runs after success, cancellation and failure alike, so StartSongLoad and
                        // EndSongLoad always come in pairs.
                        _isLoadingSong = false;

                        // Notify app
                        EndSongLoad?.Invoke();
                    }
                }
                Log.WriteLine("Song loaded");
                return true;
            }
        }

        /// <summary>
        /// Runs the revert confidence check first. Then, inside one LockLoadedRacks scope, it
        /// closes the song, reverts it and reopens its file by name. A failure leaves an empty new
        /// song and shows the error.
        /// </summary>
        public void RevertSong()
        {
            // Run the revert check
            _rackManager.RunRevertConfidenceCheck(_song);

            Song revertTo = _song;
            using (_rackManager.LockLoadedRacks())
            {
                CloseSong();
                try
                {
                    _rackManager.Revert(revertTo, null);
                    OpenSong(revertTo.FileName, null);
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to open song - '" + revertTo.FileName + "'", x);

                    // Create a new song
                    ActivateSong(_rackManager.Load<Song>(null, null, null), false);
                    ShowError(string.Format(Translation.T("{0}\n\nFailed to open song - {1}"), revertTo.FileName, x.Message));
                }
            }
        }

        /// <summary>
        /// Settings are read into this same instance.
        /// </summary>
        [JsonAttribute("tempoDetector", KeepInstance = true)]
        public Utils.TempoDetector TempoDetector = new Utils.TempoDetector();


        public event Action StartSongLoad;
        public event Action EndSongLoad;

        public bool IsLoadingSong => _isLoadingSong;

        // Open an 'old' rack file as a song
        public bool OpenRackAsNewSong(string filename)
        {
            // Available only with the legacy rack feature, and returns false otherwise. The rack
            // is inserted into a fresh song and the undo history is cleared, so the insertion
            // cannot be undone.
            if (!Edition.Has(Feature.LegacyRackLoad))
                return false;

            using (BusyState.EnterSection())
            {
                // Create a new empty song
                NewSong(null);

                // Insert rack
                Song.InsertRack(filename);

                // Clear undo buffer
                Song.UndoManager.Clear();
            }
            return true;
        }

        // Change song name
        public void OnSongNameChanged(Song song)
        {
            // Only a rename of the active song raises SongNameChanged.
            if (Song == song)
            {
                SongNameChanged();
            }
        }

        /// <summary>
        /// Saving under a different name while the set list preloads its songs is done as a copy
        /// followed by OpenSong of the new file, so the new file becomes the active song. For
        /// example, saving A as B writes B and then opens B. The inner call passes saveAsCopy true,
        /// so it takes the normal path and does not recurse again.
        /// </summary>
        public bool SaveSong(string fileName, bool saveAsCopy = false)
        {
            if (!saveAsCopy && fileName != null && !RackManager.IsSameFile(fileName, _song.FileName) && _setlist != null && _setlist.Preload)
            {
                if (!SaveSong(fileName, true))
                    return false;
                return OpenSong(fileName, null);
            }
            try
            {
                using (BusyState.EnterSection())
                {

                    Log.WriteLine("Application saving song '{0}' as '{1}', asCopy={2}", _song.FileName, fileName, saveAsCopy);

                    // A null file name saves over the current file.
                    if (fileName == null)
                        fileName = _song.FileName;
                    var nameChanged = fileName != _song.FileName;
                    // The save receives true unless saving as a copy; linked racks are then saved
                    // as well.
                    _song.Save(fileName, !saveAsCopy);

                    // Save any linked racks
                    _song.SaveLinkedRacks();

                    // Fire changed notifications
                    if (!saveAsCopy)
                    {
                        // Save old file name
                        _song.FileName = fileName;
                        // Only a real save changes the song's file name, display name, modified
                        // flag and set-list selection. A copy leaves the song bound to its old
                        // file.
                        _song.FireDisplayNameChange();

                        if (nameChanged)
                            SongNameChanged?.Invoke();

                        // Clear song modified flag
                        Song.ClearModified();

                        // Update set list
                        if (_setlist != null && _song != null)
                        {
                            _setlist.SelectSongFromCurrentSong(_song.FileName);
                        }
                    }

                    return true;
                }
            }
            catch (System.Exception x)
            {
                // Errors are logged and shown, and the method returns false.
                Log.Exception("Failed to save song '" + fileName + "'", x);
                ShowError(string.Format(Translation.T("{0}\n\nFailed to save song - {1}"), fileName, x.Message));
                return false;
            }
        }


        public SharedTranspose SharedTranspose => _sharedTranspose;
        SharedTranspose _sharedTranspose = new SharedTranspose();


        /// <summary>
        /// Copies the active song's input-port transpose into the shared transpose, or 0 when there
        /// is no song. It is hooked to TransposeChanged on the active song and also runs on every
        /// switch.
        /// </summary>
        void OnSongTransposeChanged()
        {
            _sharedTranspose.SongTranspose = Song == null ? 0 : Song.InputPorts.Transpose;
        }

        public event Action<Song> SongChanged;
        public event Action SongNameChanged;

        public Rack BackgroundRack => _backgroundRack;

        // Get the current song (or null if no song)
        public Song Song => _song;

        /// <summary>
        /// Raised at the start of ActivateSong, even when the same song is activated again, and by
        /// OpenSong when reopening the active file.
        /// </summary>
        public event Action<Song> WillActivateSong;

        // Activate a song
        void ActivateSong(Song value, bool deactivateOldSong = true)
        {
            // Switches the active song inside a route-manager update, with controller MIDI blocked
            // until the finally. The new song is hooked and activated before the old one is
            // unhooked and deactivated. The old song is unloaded only after EndUpdate and
            // SongNameChanged. Activating the current song again only raises WillActivateSong.
            WillActivateSong?.Invoke(value);

            if (_song == value)
                return;

            Log.WriteLine("Setting active song '{0}'", value == null ? "None" : value.Title);

            // Stop any playing transport
            if (_environment.MasterTransport != null)
                _environment.MasterTransport.StopPlay();

            using (Log.Indent())
            {
                // Remember old song
                var oldSong = _song;

                // Deactivate the old song
                if (oldSong != null)
                    oldSong.DoAutoSaveStates();

                // The old song's states are auto-saved before the route manager enters its update.
                _routeManager.StartUpdate("switching songs");

                // Only an old song with a route manager gets OnWillDeactivate and a wait for
                // playing MIDI notes to finish. deactivateOldSong false means the caller has
                // already sent OnWillDeactivate.
                if (oldSong != null && oldSong.RouteManager != null)
                {
                    if (deactivateOldSong)
                        oldSong.OnWillDeactivate();

                    // Stop any still playing MIDI notes
                    _environment.MidiInjector.WaitUntilClear();
                }

                // Block incoming MIDI from controllers while switching
                _environment.MidiInjector.Blocked = true;

                try
                {
                    // Activate the new song
                    _song = value;

                    // Hook state changes
                    if (_song != null)
                    {
                        // Handlers are attached to the new song before the old song's handlers are
                        // removed.
                        _song.CurrentStateChanged += OnCurrentStateChanged;
                        _song.StateRemoved += OnStateRemoved;
                        _song.StateChanged += OnStateChanged;
                        _song.InputPorts.TransposeChanged += OnSongTransposeChanged;
                        _rackManager.Activate(_song);
                    }

                    // Unhook state changes
                    if (oldSong != null)
                    {
                        oldSong.StateChanged -= OnStateChanged;
                        oldSong.StateRemoved -= OnStateRemoved;
                        oldSong.CurrentStateChanged -= OnCurrentStateChanged;
                        oldSong.InputPorts.TransposeChanged -= OnSongTransposeChanged;
                        oldSong.OnDidDeactivate();
                    }


                    // Transpose is recomputed for the new song (0 with none). SongChanged
                    // listeners receive the previous song, and the Transpose variable is
                    // republished.
                    OnSongTransposeChanged();

                    // Send notify
                    if (SongChanged != null)
                        SongChanged(oldSong);

                    // Notify everything about the shared transpose again
                    OnGlobalTransposeChanged();

                    // Deactivate old song
                    if (oldSong != null)
                    {
                        _rackManager.Deactivate(oldSong, false);
                    }

                    _routeManager.EndUpdate();

                    // Send name change notification
                    if (SongNameChanged != null)
                        SongNameChanged();

                    // Unload deactivated racks
                    if (oldSong != null)
                        _rackManager.Unload(oldSong, null);

                    // Update set list
                    if (_setlist != null && _song != null)
                    {
                        // The set list follows the song by file name, so its current entry matches
                        // the active song.
                        _setlist.SelectSongFromCurrentSong(_song.FileName);
                    }
                }
                finally
                {
                    // Unblock MIDI from controllers
                    _environment.MidiInjector.Blocked = false;

                }
            }


            // Key ranges and media-file variables depend on the song, so both refresh after every
            // switch. The key-range event arrives later through a posted callback.
            FireKeyRangesChanged();
            MediaPlayerVariablesChanged();

            Log.WriteLine("Active song set");
        }

        /// <summary>
        /// State events refresh the state variables. Current-state changes and removals also tell
        /// the set list that its current song part changed.
        /// </summary>
        void OnCurrentStateChanged(State state)
        {
            // Update variables
            StateVariablesChanged();

            _setlist?.FireCurrentSongPartChanged();
        }

        void OnStateChanged(int index, State state)
        {
            // Update variables
            StateVariablesChanged();
        }

        void OnStateRemoved(int index, State state)
        {
            StateVariablesChanged();
            _setlist?.FireCurrentSongPartChanged();
        }

        // Notify all registered automation target objects that the master transpose has changed
        void OnGlobalTransposeChanged()
        {
            Environment.VariableScope.VariableChanged("Transpose");
        }

        [JsonAttribute("autoOpenPlugins")]
        public bool AutoOpenPlugins { get; set; }

        #endregion

        #region Set list management

        public void CloseSetList()
        {
            SetList = null;
        }

        /// <summary>
        /// Requires the set-list feature. A given template is loaded into the new set list;
        /// otherwise the list is used as constructed.
        /// </summary>
        public void NewSetList(string templateFile)
        {
            if (!Edition.Has(Feature.SetLists))
                return;

            var newSetList = new SetList();

            if (templateFile != null)
                newSetList.Load(templateFile);

            SetList = newSetList;
        }

        /// <summary>
        /// Null and empty names both load with null. The set list is loaded before PrepareSetList
        /// can veto it, and it is activated inside a busy section. An activation error is shown, a
        /// new set list is installed, and the method returns false.
        /// </summary>
        public bool OpenSetList(string fileName)
        {
            if (!Edition.Has(Feature.SetLists))
                return false;

            Log.WriteLine("Set list loading '{0}'", fileName);
            using (Log.Indent())
            {
                // Check for "New SetList" - eg: template called 'New SetList'
                if (string.IsNullOrEmpty(fileName))
                    fileName = null;

                // Open this set list
                SetList newSetList = new SetList();
                newSetList.Load(fileName);
                newSetList.FileName = fileName;

                // Call event handler
                if (PrepareSetList != null && !PrepareSetList(newSetList))
                {
                    Log.WriteLine("cancelled by user");
                    return false;
                }

                try
                {
                    // Activate this set list
                    using (BusyState.EnterSection())
                    {
                        SetList = newSetList;
                    }
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to open set list '" + fileName + "'", x);
                    ShowError(string.Format(Translation.T("{0}\n\nFailed to open set list - {1}"), fileName, x.Message));
                    NewSetList(null);
                    return false;
                }
            }
            Log.WriteLine("Set list loaded");
            return true;
        }

        /// <summary>
        /// Mirrors SaveSong. Null saves over the current file. A real save updates FileName, raises
        /// SetListNameChanged only when the name differs, and clears Modified; a copy changes none
        /// of these.
        /// </summary>
        public bool SaveSetList(string fileName, bool saveAsCopy = false)
        {
            using (BusyState.EnterSection())
            {
                Log.WriteLine("Saving setlist '{0}', asCopy={1}", fileName, saveAsCopy);
                try
                {
                    if (fileName == null)
                        fileName = _setlist.FileName;

                    // Save it
                    var nameChanged = fileName != _setlist.FileName;
                    _setlist.Save(fileName, !saveAsCopy);

                    if (!saveAsCopy)
                    {
                        _setlist.FileName = fileName;

                        // Fire changed events
                        if (nameChanged && SetListNameChanged != null)
                            SetListNameChanged();

                        // Clear modified flag
                        SetList.Modified = false;
                    }

                    return true;
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to save set list '" + fileName + "'", x);
                    ShowError(string.Format(Translation.T("{0}\n\nFailed to save setlist - {1}"), fileName, x.Message));
                    return false;
                }
            }
        }

        public event Action<SetList> SetListChanged;
        public event Action SetListNameChanged;

        // Get/Set the current set list
        public SetList SetList
        {
            get { return _setlist; }
            // Private, so only the set-list methods change it. The old list's CurrentSongChanged
            // handler is removed before listeners see the new list. Under LockLoadedRacks, the old
            // list's songs are unloaded before a preloading new list loads all of its songs.
            private set
            {
                if (_setlist == value)
                    return;

                Log.WriteLine("Setting active set list '{0}'", value == null ? "none" : value.Title);
                using (Log.Indent())
                {
                    if (_setlist != null)
                    {
                        _setlist.CurrentSongChanged -= OnCurrentSongChanged;
                    }

                    SetList oldSetList = _setlist;

                    _setlist = value;
                    if (SetListChanged != null)
                        SetListChanged(oldSetList);
                    if (SetListNameChanged != null)
                        SetListNameChanged();

                    if (_setlist != null)
                    {
                        _setlist.CurrentSongChanged += OnCurrentSongChanged;
                    }

                    using (_rackManager.LockLoadedRacks())
                    {
                        if (oldSetList != null)
                            oldSetList.UnloadAll();

                        if (_setlist != null && _setlist.Preload)
                        {
                            _setlist.LoadAll();
                        }
                    }
                }

                // Afterwards the entry variables are published for the new current song. IndexOf
                // gives -1 when that song is not among the entries, and having no set list reports
                // -1 and null.
                if (_setlist != null)
                {
                    int pos = _setlist.Entries.IndexOf(_setlist.CurrentSong);
                    OnCurrentSongChanged(pos, _setlist.CurrentSong);
                }
                else
                {
                    OnCurrentSongChanged(-1, null);
                }

                ReleaseSetListOverrides();

                Log.WriteLine("Active set list set");
            }
        }

        /// <summary>
        /// The tempo and transpose overrides on the active song are cleared only when there is no
        /// set list or no current entry; otherwise they are left as they are.
        /// </summary>
        private void ReleaseSetListOverrides()
        {
            if (_setlist == null || _setlist.CurrentSong == null)
            {
                if (_song != null)
                {
                    _song.Metronome.TempoOverride = null;
                    _song.InputPorts.TransposeOverride = null;
                }
            }
        }

        /// <summary>
        /// Every change of the current entry reruns the override check and refreshes the entry
        /// variables.
        /// </summary>
        private void OnCurrentSongChanged(int pos, SetListEntry song)
        {
            ReleaseSetListOverrides();
            SetListSongVariablesChanged();
        }

        #endregion

        #region Plugins

        public PluginDatabase PluginDatabase => _pluginDatabase;
        #endregion

        #region Application Settings

        /// <summary>
        /// Setting the flags applies them to the log immediately.
        /// </summary>
        public DebugFlags DebugFlags
        {
            get => _debugFlags;
            set
            {
                _debugFlags = value;
                Log.SetDebugFlags(_debugFlags);
            }
        }

        /// <summary>
        /// Serialized so the id is saved with the application settings. The setter discards values
        /// because Init already read the id from the raw settings.
        /// </summary>
        [JsonAttribute("licenseId")]
        public long LicenseIdSerialization
        {
            get => _licenseId;
            set { }
        }

        public long LicenseId
        {
            get => _licenseId;
            set => _licenseId = value;
        }

        /// <summary>
        /// Writes always store the running build's version, so the next run sees it as the last-run
        /// version. Reads store into _lastRunVersion, which Init also fills directly.
        /// </summary>
        [JsonAttribute("lastRunVersion")]
        public string RunningVersion
        {
            get { return Edition.FullVersion; }
            set { _lastRunVersion = value; }
        }

        public string LastRunVersion => _lastRunVersion;

        /// <summary>
        /// Parses the text after the last dot; for example, "1.2.345" gives 345. Null, text with no
        /// dot, and non-numeric text such as "1.2.x" all give 0.
        /// </summary>
        int LastRunBuildNumber
        {
            get
            {
                if (_lastRunVersion == null)
                    return 0;
                var pos = _lastRunVersion.LastIndexOf('.');
                if (pos < 0)
                    return 0;
                int build;
                if (int.TryParse(_lastRunVersion.Substring(pos + 1), out build))
                    return build;
                return 0;
            }
        }
        #endregion

        #region Application Startup

        /// <summary>
        /// Shared blockable queue. It is blocked while busy, and blocked once more for each pending
        /// posted callback.
        /// </summary>
        public BlockableCallbacks CallbackQueue => _callbackQueue;
        BlockableCallbacks _callbackQueue = new BlockableCallbacks();
        List<Action> _postedCallbacks = new List<Action>();

        // Invoked any callbacks posted via PostedCallback
        public void CompletePostedCallbacks()
        {
            // Runs callbacks first in, first out, and removes each one before it runs, so
            // callbacks posted meanwhile are handled in the same loop. Each completion releases
            // one Block taken by PostedCallback.
            while (_postedCallbacks.Count > 0)
            {
                var cb = _postedCallbacks[0];
                _postedCallbacks.RemoveAt(0);
                cb();
                _callbackQueue.Unblock();
            }
        }
        #endregion

        #region Delay loading

        /// <summary>
        /// Drops a pending delayed-load callback without running it.
        /// </summary>
        public void CancelDelayLoad()
        {
            _delayLoadCallback = null;
        }

        /// <summary>
        /// Clears the stored callback before invoking it, so a callback that starts another delayed
        /// load keeps the new one.
        /// </summary>
        public void CompleteDelayLoad()
        {
            var cb = _delayLoadCallback;
            _delayLoadCallback = null;
            cb?.Invoke();
        }

        /// <summary>
        /// The popup flag is chosen only for InstantWithPopup, by kind, from the three Show*Popup
        /// settings. DelayedCallback stores the callback for CompleteDelayLoad and shows the popup.
        /// Every other mode posts the callback, so InstantWithPopup with the popup enabled both
        /// shows the popup and runs the callback through PostedCallback.
        /// </summary>
        public void DoDelayedLoad(DelayLoadMode mode, DelayLoadKind kind, string text, Action callback)
        {
            bool showPopup = false;

            // Calculate whether we're showing a popup
            if (mode == DelayLoadMode.InstantWithPopup)
            {
                switch (kind)
                {
                    case DelayLoadKind.Song:
                        showPopup = ShowSongPopup;
                        break;
                    case DelayLoadKind.SongState:
                        showPopup = ShowSongStatePopup;
                        break;
                    case DelayLoadKind.RackState:
                        showPopup = ShowRackStatePopup;
                        break;
                }
            }

            if (showPopup)
            {
                _delayLoadCallback = null;
                ShowLoadPopup(text);
            }

            switch (mode)
            {
                case DelayLoadMode.DelayedCallback:
                    _delayLoadCallback = callback;
                    ShowLoadPopup(text);
                    break;

                default:
                    PostedCallback(callback);
                    break;
            }
        }

        /// <summary>
        /// Queues the action, blocks the callback queue once for it, and calls the host's
        /// PostCallback. CompletePostedCallbacks later runs the action and releases that block.
        /// </summary>
        public void PostedCallback(Action callback)
        {
            _postedCallbacks.Add(callback);
            _callbackQueue.Block();
            PostCallback();
        }

        Recorder _recorder = new Recorder();
        public Recorder Recorder => _recorder;

        public ILoadProgressSite LoadProgressSite { get; set; }

        #endregion

        #region UI
        public Action<Plugin, bool, bool, bool> OpenPluginEditorHandler;

        /// <summary>
        /// A null docked argument falls back to the plugin's own GuiEditorDocked setting. The host
        /// handler does the opening and may be unset.
        /// </summary>
        public void OpenPluginEditor(Plugin plugin, bool parameterEditor, bool? docked = null, bool activate = true)
        {
            if (docked == null)
                docked = plugin.GuiEditorDocked;
            OpenPluginEditorHandler?.Invoke(plugin, parameterEditor, docked.Value, activate);
        }

        [JsonAttribute("wrapAtEndOfSetList")]
        public bool WrapAtEndOfSetList { get; set; }

        [JsonAttribute("wrapAtEndOfSongStates")]
        public bool WrapAtEndOfSongStates { get; set; }

        [JsonAttribute("wrapAtEndOfRackStates")]
        public bool WrapAtEndOfRackStates { get; set; }

        /// <summary>
        /// Popup switches that DoDelayedLoad reads in InstantWithPopup mode.
        /// </summary>
        [JsonAttribute("showSongPopup")]
        public bool ShowSongPopup { get; set; }

        [JsonAttribute("showSongStatePopup")]
        public bool ShowSongStatePopup { get; set; }

        [JsonAttribute("showRackStatePopup")]
        public bool ShowRackStatePopup { get; set; }

        #endregion

        #region Gain Control Curves

        /// <summary>
        /// Lookup falls back from the named curve to "Obvolio (Classic)", then to any loaded
        /// curve, then to the linear stub. The result is never null.
        /// </summary>
        public ControlCurve ResolveControlCurve(string name)
        {
            // Names are compared with ==, which is case-sensitive, so a name differing only in
            // case falls through to the next fallback.
            var rv = ControlCurves.FirstOrDefault(x => x.Name == name);
            if (rv == null)
                rv = ControlCurves.FirstOrDefault(x => x.Name == "Obvolio (Classic)");
            if (rv == null)
                rv = ControlCurves.FirstOrDefault();
            if (rv == null)
                rv = ControlCurve.LinearStub;
            return rv;
        }

        /// <summary>
        /// Setting a name resolves the curve immediately through ResolveControlCurve, which needs
        /// ControlCurves loaded. The stored name is kept even when a fallback curve is used, and
        /// PrimaryGainControlCurveChanged fires on every set.
        /// </summary>
        [JsonAttribute("primaryGainControlCurve")]
        public string PrimaryGainControlCurveName
        {
            get => _primaryGainControlCurveName;
            set
            {
                _primaryGainControlCurveName = value;
                _primaryGainControlCurve = ResolveControlCurve(value);
                if (PrimaryGainControlCurveChanged != null)
                    PrimaryGainControlCurveChanged();
            }
        }

        /// <summary>
        /// Works like the primary curve, but raises no change event.
        /// </summary>
        [JsonAttribute("midiGainControlCurve")]
        public string MidiGainControlCurveName
        {
            get => _midiGainControlCurveName;
            set
            {
                _midiGainControlCurveName = value;
                _midiGainControlCurve = ResolveControlCurve(value);
            }
        }

        [JsonAttribute("levelMeterControlCurve")]
        public string LevelMeterControlCurveName
        {
            get => _levelMeterControlCurveName;
            set
            {
                _levelMeterControlCurveName = value;
                _levelMeterControlCurve = ResolveControlCurve(value);
                if (LevelMeterControlCurveChanged != null)
                    LevelMeterControlCurveChanged();
            }
        }

        /// <summary>
        /// Initial names used until settings supply others. LoadControlCurves resolves them once
        /// the curves are loaded.
        /// </summary>
        string _primaryGainControlCurveName = "Obvolio (New)";
        string _midiGainControlCurveName = "Obvolio (Classic MIDI)";
        string _levelMeterControlCurveName = "Obvolio (New)";

        ControlCurve _primaryGainControlCurve;
        ControlCurve _levelMeterControlCurve;
        ControlCurve _midiGainControlCurve;

        public event Action PrimaryGainControlCurveChanged;
        public event Action LevelMeterControlCurveChanged;

        public ControlCurve PrimaryGainControlCurve
        {
            get => _primaryGainControlCurve;
        }
        public ControlCurve LevelMeterControlCurve
        {
            get => _levelMeterControlCurve;
        }
        public ControlCurve MidiGainControlCurve => _midiGainControlCurve;

        List<ControlCurve> _controlCurves;
        public List<ControlCurve> ControlCurves => _controlCurves;

        /// <summary>
        /// Loads every control-curve resource file. A curve without a name takes its file title.
        /// Curves are keyed by name, so a later file with the same name replaces an earlier one.
        /// Bad files are reported and skipped. Reassigning the three names afterwards resolves the
        /// curve fields against the new list and fires their change events.
        /// </summary>
        void LoadControlCurves()
        {
            var resources = EnumResourceFiles("*.obvolioControlCurve");
            Dictionary<string, ControlCurve> loadedCurves = new Dictionary<string, ControlCurve>();
            foreach (var i in resources)
            {
                try
                {
                    var cc = Json.ParseFile<ControlCurve>(i.Value);
                    if (string.IsNullOrWhiteSpace(cc.Name))
                        cc.Name = i.Key;
                    cc.Location = i.Value;
                    loadedCurves[cc.Name] = cc;
                }
                catch (System.Exception x)
                {
                    Log.Exception("Failed to load control curve '" + i.Value + "'", x);
                    ShowError(string.Format(Translation.T("Failed to load control curve '{0}' - ignored.\n\n{1}"), i.Value, x.Message));
                }
            }

            _controlCurves = loadedCurves.Values.ToList();
            PrimaryGainControlCurveName = _primaryGainControlCurveName;
            MidiGainControlCurveName = _midiGainControlCurveName;
            LevelMeterControlCurveName = _levelMeterControlCurveName;
        }

        #endregion

        #region Resource Files

        /// <summary>
        /// ResourceFolder is the persisted setting. Lookups use ActiveResourceFolder, which Init
        /// reads from application.resourceFolder or replaces with the source-tree folders.
        /// </summary>
        public string ResourceFolder
        {
            get { return _resourceFolder; }
            set { _resourceFolder = value; }
        }

        public string ActiveResourceFolder
        {
            get { return _activeResourceFolder; }
        }


        [JsonAttribute("resourceFolder")]
        string _resourceFolder;
        string _activeResourceFolder;

        /// <summary>
        /// Searches each active resource folder in order, then the install folder. The first
        /// existing match wins, and any exception yields null.
        /// </summary>
        public string FindResourceFile(string name)
        {
            try
            {
                // Look in resource folders
                if (!string.IsNullOrEmpty(_activeResourceFolder))
                {
                    foreach (var i in _activeResourceFolder.Split(Path.PathSeparator))
                    {
                        var path = Path.Combine(i, name);
                        if (SafeFileSystem.FileExists(path))
                            return path;
                    }
                }

                // Look in installation folder
                var path2 = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), name);
                if (File.Exists(path2))
                    return path2;

                // Not found
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same search as FindResourceFile, but for directories.
        /// </summary>
        public string FindResourceFolder(string name)
        {
            try
            {
                // Look in resource folders
                if (!string.IsNullOrEmpty(_activeResourceFolder))
                {
                    foreach (var i in _activeResourceFolder.Split(Path.PathSeparator))
                    {
                        var path = Path.Combine(i, name);
                        if (SafeFileSystem.DirectoryExists(path))
                            return path;
                    }
                }

                // Look in installation folder
                var path2 = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), name);
                if (Directory.Exists(path2))
                    return path2;

                // Not found
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps file titles to paths. Later sources overwrite earlier ones with the same title, so
        /// among resource folders the last one wins and the install folder beats them all; a title
        /// present in both a resource folder and the install folder maps to the install copy. This
        /// is the opposite precedence to FindResourceFile.
        /// </summary>
        public Dictionary<string, string> EnumResourceFiles(string spec)
        {
            var rv = new Dictionary<string, string>();

            // List from resource folders
            if (!string.IsNullOrEmpty(_activeResourceFolder))
            {
                foreach (var f in _activeResourceFolder.Split(Path.PathSeparator))
                {
                    foreach (var i in SafeFileSystem.EnumerateFiles(f, spec))
                    {
                        rv[Path.GetFileNameWithoutExtension(i)] = i;
                    }
                }
            }

            // List from installation dir
            var installPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var i in SafeFileSystem.EnumerateFiles(installPath, spec))
            {
                rv[Path.GetFileNameWithoutExtension(i)] = i;
            }

            return rv;
        }

        /// <summary>
        /// Same as EnumResourceFiles, but for directories. Titles come from
        /// GetFileNameWithoutExtension, so a folder named "Dark.theme" is keyed as "Dark".
        /// </summary>
        public Dictionary<string, string> EnumResourceFolders(string spec)
        {
            var rv = new Dictionary<string, string>();

            // List from resource folders
            if (!string.IsNullOrEmpty(_activeResourceFolder))
            {
                foreach (var f in _activeResourceFolder.Split(Path.PathSeparator))
                {
                    foreach (var i in SafeFileSystem.EnumerateDirectories(f, spec))
                    {
                        rv[Path.GetFileNameWithoutExtension(i)] = i;
                    }
                }
            }

            // List from installation dir
            var installPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var i in SafeFileSystem.EnumerateDirectories(installPath, spec))
            {
                rv[Path.GetFileNameWithoutExtension(i)] = i;
            }

            return rv;
        }

        /// <summary>
        /// Folders override files that share a title.
        /// </summary>
        public Dictionary<string, string> EnumerateResources(string spec)
        {
            var rv = EnumResourceFiles(spec);
            foreach (var i in EnumResourceFolders(spec))
            {
                rv[i.Key] = i.Value;
            }
            return rv;
        }
        #endregion

        #region Key Ranges


        public event Action<List<MidiRoute>> KeyRangesChanged;

        /// <summary>
        /// Only enabled MIDI routes marked to show a key range count; a null rack gives none.
        /// </summary>
        IEnumerable<MidiRoute> KeyRangeRoutes(RackBase r)
        {
            if (r == null)
                return Enumerable.Empty<MidiRoute>();
            return r.AllRoutes.OfType<MidiRoute>().Where(x => x.Enabled && x.ShowKeyRange);
        }

        /// <summary>
        /// Built fresh on every read: the song's own routes first, then those of each running rack
        /// host's rack. It is empty without a song or without the key-range feature.
        /// </summary>
        public List<MidiRoute> KeyRanges
        {
            get
            {
                return Song == null || !Edition.Has(Feature.KeyRanges)
                    ? new List<MidiRoute>()
                    : KeyRangeRoutes(Song).Concat(Song.Objects.OfType<RackHost>().Where(x => x.RunMode == RunMode.Running).SelectMany(x => KeyRangeRoutes(x.Rack)))
                    .ToList();
            }
        }

        // Send a notification of any key range change
        public void FireKeyRangesChanged()
        {
            // Many calls before the posted callback runs produce a single KeyRangesChanged,
            // carrying the ranges as they are at that moment. The flag clears inside the callback,
            // so later changes post again.
            if (_keyRangePending)
                return;
            _keyRangePending = true;
            PostedCallback(() =>
            {
                _keyRangePending = false;
                KeyRangesChanged?.Invoke(KeyRanges);
            });
        }
        #endregion

        #region Rack Replacement

        public event Action<Rack, Rack> RackReplaced;

        public void FireRackReplaced(Rack oldRack, Rack newRack)
        {
            RackReplaced?.Invoke(oldRack, newRack);
        }
        #endregion

        #region Save Notification

        // Notified when files are saved
        public event Action<string> DidSaveFile;

        public void FireDidSaveFile(string file)
        {
            DidSaveFile?.Invoke(file);
        }

        #endregion

        #region Indexed Bindables
        public void RegisterIndexedBindable(IIndexedBindable bindable)
        {
            _indexedBindables.Add(bindable);
        }

        public void RevokeIndexedBindable(IIndexedBindable bindable)
        {
            _indexedBindables.Remove(bindable);
        }

        WeakList<IIndexedBindable> _indexedBindables = new WeakList<IIndexedBindable>();

        /// <summary>
        /// Registered indexed bindables are notified first, then the ObjectIndiciesChanged
        /// listeners.
        /// </summary>
        public void OnObjectIndiciesChanged()
        {
            foreach (var i in _indexedBindables.All())
            {
                i.OnObjectIndiciesChanged();
            }

            ObjectIndiciesChanged?.Invoke();
        }

        public event Action ObjectIndiciesChanged;
        #endregion


        public AudioPeakBindingsManager AudioPeakBindingsManager = new AudioPeakBindingsManager();

        [JsonAttribute("shownUserWarnings")]
        public UserWarnings ShownUserWarnings { get; set; }

        #region Recording

        [JsonAttribute("usePerSongRecordingSets")]
        private bool _usePerSongRecordingSets = false;

        /// <summary>
        /// Turning this on loads the set for the current song. Turning it off drops the active set,
        /// which empties the recorder's ports and disables auto-record.
        /// </summary>
        public bool UsePerSongRecordingSets
        {
            get => _usePerSongRecordingSets;
            set
            {
                if (_usePerSongRecordingSets != value)
                {
                    _usePerSongRecordingSets = value;

                    if (_usePerSongRecordingSets)
                    {
                        LoadPerSongRecSet();
                    }
                    else
                    {
                        RecordingSet = null;
                    }
                }
            }
        }

        private RecordingSet _defaultRecordingSet;

        [JsonAttribute("defaultRecordingSet")]
        public RecordingSet DefaultRecordingSet
        {
            // Created on first read when settings supplied none, so callers never get null.
            get
            {
                if (_defaultRecordingSet == null)
                    _defaultRecordingSet = new RecordingSet();
                return _defaultRecordingSet;
            }
            set
            {
                _defaultRecordingSet = value;
            }
        }

        private RecordingSet _recordingSet;
        public RecordingSet RecordingSet
        {
            get => _recordingSet;
            // On a change, the old set is deactivated before the new one is activated with the
            // recorder. With no new set, the recorder's record and auto-record ports are emptied
            // and auto-record is disabled. Listeners receive the previous set.
            set
            {
                if (_recordingSet != value)
                {
                    var valueOld = _recordingSet;

                    if (_recordingSet != null)
                    {
                        _recordingSet.Deactivate();
                    }

                    _recordingSet = value;

                    if (_recordingSet != null)
                    {
                        _recordingSet.Activate(Recorder);
                    }
                    else
                    {
                        _recorder.RecordPorts = new string[0];
                        _recorder.AutoRecordPorts = new string[0];
                        _recorder.EnableAutoRecord = false;
                    }

                    RecordingSetChanged?.Invoke(valueOld);
                    FireRecordingSetNameChanged();
                }
            }
        }

        /// <summary>
        /// The set is fully loaded before it replaces the current one, so a load failure keeps the
        /// current set and returns false.
        /// </summary>
        public bool OpenRecordingSet(string filename, bool isAutoRecSet)
        {
            try
            {
                var rs = new RecordingSet();
                rs.IsAutoRecSet = isAutoRecSet;
                rs.Load(filename);
                RecordingSet = rs;
                return true;
            }
            catch (System.Exception x)
            {
                ShowError(string.Format(Translation.T("Failed to load recording set.\n\n{0}\n\n{1}"), filename, x.Message));
                return false;
            }
        }

        public void CloseRecordingSet()
        {
            if (_recordingSet == null)
                return;

            RecordingSet = null;
        }

        internal void FireRecordingSetNameChanged()
        {
            RecordingSetNameChanged?.Invoke();
        }

        /// <summary>
        /// Runs on every SongNameChanged. It does nothing unless per-song sets are on, and a song
        /// without a file name drops the active set.
        /// </summary>
        private void LoadPerSongRecSet()
        {
            if (!UsePerSongRecordingSets)
                return;

            if (Song == null || string.IsNullOrEmpty(Song.FileName))
            {
                RecordingSet = null;
                return;
            }

            // The song's file name with a .obvolioRecSet extension is used if that file exists.
            // Otherwise a copy of the default set is used, bound to that path but not loaded from
            // disk.
            var filename = Path.ChangeExtension(Song.FileName, "obvolioRecSet");
            if (SafeFileSystem.FileExists(filename))
            {
                OpenRecordingSet(filename, true);
                return;
            }
            else
            {
                var rs = Json.Clone<RecordingSet>(DefaultRecordingSet);
                rs.IsAutoRecSet = true;
                rs.FileName = filename;
                RecordingSet = rs;
            }
        }

        public event Action<RecordingSet> RecordingSetChanged;
        public event Action RecordingSetNameChanged;

        #endregion

        #region Midi Tweaks

        [JsonAttribute("PatchListMap")]
        Dictionary<string, string> _patchListMap = new Dictionary<string, string>();

        /// <summary>
        /// Only targets that start with the output-port MIDI target prefix are stored, keyed by the
        /// remainder; for example, the prefix followed by "Synth" is stored under "Synth". Other
        /// targets store nothing and return false.
        /// </summary>
        public bool SetPatchListFileName(string target, string filename)
        {
            const string prefix = "OutputPortProvider.OutputPort.midiTarget.";

            // Ignore if not a target provider
            if (!target.StartsWith(prefix))
                return false;

            // Store the patch list for it's target
            _patchListMap[target.Substring(prefix.Length)] = filename;
            return true;
        }

        /// <summary>
        /// Applies the same prefix rule; non-matching or unknown targets give null.
        /// </summary>
        public string GetPatchListFileName(string target)
        {
            const string prefix = "OutputPortProvider.OutputPort.midiTarget.";

            // Ignore if not a target provider
            if (!target.StartsWith(prefix))
                return null;

            // Get file name
            if (_patchListMap.TryGetValue(target.Substring(prefix.Length), out var rv))
            {
                return rv;
            }
            else
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Created in Init, and settings are read into that same instance when they load.
        /// </summary>
        [JsonAttribute("countdownTimer", KeepInstance = true)]
        public CountdownTimer CountdownTimer { get; private set; }
    }
}
