namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
    /// <summary>
    /// Called by the message pump when the system is suspending.
    /// </summary>
    public delegate void OnSystemSuspendDelegate();

    /// <summary>
    /// Called by the message pump when the system resumes from suspend.
    /// </summary>
    public delegate void OnSystemResumeDelegate();
}
