// Stand-in for the update engine's environment (Tvsu.Environment.EnvironmentManager): the plug-in's data
// folder, the repository that the AD policy names, and the flags that the plug-in shares with the engine.
using System;
using System.IO;

namespace Tvsu.Environment
{
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public static string IsLIDLoggedIn { get; set; }
        public static string CurrentUapVersion { get; set; }
        public static string IsPreloadSystem { get; set; }
        public static bool IsFirstTimeScheduler { get; set; }

        /// <summary>The language map that MappingParser reads (Windows language codes to LPS codes), beside this assembly.</summary>
        public static string MappingInterfacePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(EnvironmentManager).Assembly.Location), "MappingInterface.xml"); }
        }

        public string PolicyRepositoryLocation { get; set; }
        public string MetricsEnabled { get; set; }
        public bool IsSystemSuspend { get; set; }
        public bool IsSuspendWhenInstall { get; set; }
        public bool IsSystemResume { get; set; }
        public DateTime ResumeDateTime { get; set; }
        public string SimulatedUapVersion { get; set; }

        /// <summary>ProgramData\Evritra\ImController\SystemPluginData\RalroTia\, created with its session folder on first use.</summary>
        public static string GetAppDataFolder()
        {
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                @"Evritra\ImController\SystemPluginData\RalroTia\");
            Directory.CreateDirectory(Path.Combine(folder, "session"));
            return folder;
        }
    }
}
