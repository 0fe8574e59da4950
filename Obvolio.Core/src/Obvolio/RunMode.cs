namespace Obvolio
{
    /// <summary>
    /// Run mode of a plugin or rack host (saved as "runMode"). Several names mean the same
    /// state: a plugin that is Enabled is Running, a rack host that is Connected is Running,
    /// Disabled is Suspended; Loaded is loaded but not yet connected. The run-mode button of
    /// the controls library names the stopped, waiting and running states None,
    /// WaitingForFirstCall and RunningAPi.
    /// </summary>
    public enum RunMode
    {
        NotLoaded = 0,
        Unloaded = NotLoaded,
        None = NotLoaded,

        Suspended = 1,
        Suspend = Suspended,
        Disabled = Suspended,

        Running = 2,
        Run = Running,
        Enabled = Running,
        Connected = Running,
        RunningAPi = Running,

        Loaded = 3,
        WaitingForFirstCall = Loaded,

        Bypass = 4,
    }
}
