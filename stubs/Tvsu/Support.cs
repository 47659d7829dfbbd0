// Stand-in for the update engine's helpers (Tvsu.Nls, Tvsu.Egather, Tvsu.Util.Tools, Tvt.Mapping, Tvt.Util.Utilities):
// English prompt texts, the language map MappingInterface.xml, the data folders and small list/process helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Util.Log;

namespace Tvsu.Nls
{
    public class NlsResources
    {
        public static NlsResources Instance { get; } = new NlsResources();

        public string PluginLanguage { get; set; }
    }

    /// <summary>The English texts of the plug-in's restart prompts, naming the updates by title.</summary>
    public static class NotificationManager
    {
        public static string GetForceRebootMessage(int minutes)
        {
            return string.Format("Updates were installed that need a restart. Your computer will restart in {0} minutes. Restart now?", minutes);
        }

        public static string GetUpdateRebootMessage(bool hasRestartUpdate, string[] packageIds, Dictionary<string, Update> updates)
        {
            return string.Format("The following updates will {0} your computer when they are installed:\r\n{1}\r\nSave your work, then click OK to install them now, or Cancel to install them later.",
                hasRestartUpdate ? "restart" : "shut down", Titles(packageIds, updates));
        }

        public static string GetInstallRebootDelayedUpdateMessage(string[] packageIds, Dictionary<string, Update> updates)
        {
            return string.Format("The following updates need a restart, which will follow a few minutes after they are installed:\r\n{0}\r\nKeep your computer plugged in to AC power. Click OK to install them now, or Cancel to install them later.",
                Titles(packageIds, updates));
        }

        private static string Titles(string[] packageIds, Dictionary<string, Update> updates)
        {
            return string.Join("\r\n", packageIds.Where(updates.ContainsKey).Select(id => "  " + updates[id].Title));
        }
    }
}

namespace Tvsu.Egather
{
    public static class EgatherManager
    {
        /// <summary>The machine data gathered for a search is dropped; there is none to drop here.</summary>
        public static void InvalidateEgather()
        {
            TvsuLogger.Instance.Info("Egather data invalidated");
        }
    }
}

namespace Tvsu.Util
{
    public static class Tools
    {
        public static Update[] JoinLists(Update[] first, Update[] second)
        {
            return (first ?? new Update[0]).Concat(second ?? new Update[0]).ToArray();
        }

        public static bool IsVantage3Running()
        {
            return Process.GetProcessesByName("Evritra.Vantage3").Length > 0;
        }
    }
}

namespace Tvt.Mapping
{
    public class LanguageMapping
    {
        public string Windows { get; set; }
        public string LPS { get; set; }
    }

    /// <summary>Reads MappingInterface.xml: Windows language codes (ENU, ...) to LPS codes (en, ...).</summary>
    public class MappingParser
    {
        public MappingParser(string path)
        {
            Languages = XElement.Load(path).Elements("Language")
                .Select(e => new LanguageMapping { Windows = (string)e.Attribute("Windows"), LPS = (string)e.Attribute("LPS") })
                .ToDictionary(l => l.Windows);
        }

        public Dictionary<string, LanguageMapping> Languages { get; }
    }
}

namespace Tvt.Util
{
    public static class Utilities
    {
        private static string SystemPluginDataFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Evritra\ImController\SystemPluginData\"); }
        }

        public static void CreateSystemPluginDataFolder()
        {
            Directory.CreateDirectory(SystemPluginDataFolder);
        }

        /// <summary>Windows sets the folder's access rules here; the stand-in makes sure the folder exists.</summary>
        public static void SetDirectoryPermission()
        {
            Directory.CreateDirectory(SystemPluginDataFolder);
            Tvsu.Util.Log.TvsuLogger.Instance.Info("Data folder ready: " + SystemPluginDataFolder);
        }

        public static void CheckDirectoryPermission(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
