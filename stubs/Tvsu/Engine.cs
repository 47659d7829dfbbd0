// Stand-in for the update engine's databases (Tvsu.Engine, Tvsu.Sdk.SuSdk): the update records, the plug-in's
// available-update list and its update task list, each an XML file in the session folder, read on every call and
// written on every change (a later process resumes from them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Engine
{
    public enum UpdateTaskStage
    {
        Idle,
        None,
        scheduler,
        DownLoadingPluginDataBase,
        Installing,
        PluginDataBaseFilished
    }

    public enum UpdateTaskStatus
    {
        NotStarted,
        QueuedForInstall,
        Downloading,
        Installing,
        Installed,
        DownloadFailed,
        InstallFailed,
        Abandon
    }

    public class UpdateStatusItem
    {
        public string PackageID { get; set; }
        public UpdateTaskStatus Status { get; set; }
    }

    public class DataBase
    {
        public static DataBase Instance { get; } = new DataBase();

        /// <summary>Reset by the plug-in before a run; the engine keeps no cache that it would clear.</summary>
        public static bool bClear;
    }

    /// <summary>The available updates of the last search (id to update and back) and the time of the last check.</summary>
    public class PluginDataBase
    {
        private const string FileName = "PluginDataBase.xml";
        private readonly object _sync = new object();

        public static PluginDataBase Instance { get; } = new PluginDataBase();

        public void SavePluginDatabase(Dictionary<string, Update> updates, Dictionary<Update, string> reverse)
        {
            lock (_sync)
            {
                XElement root = SessionStore.Load(FileName) ?? new XElement("PluginDataBase");
                root.Elements("Update").Remove();
                root.Add(updates.Values.Select(u => SessionStore.ToElement(u)));
                SessionStore.Save(FileName, root);
            }
        }

        public void GetPluginDataBase(ref Dictionary<string, Update> updates, ref Dictionary<Update, string> reverse)
        {
            lock (_sync)
            {
                XElement root = SessionStore.Load(FileName);
                if (root == null)
                {
                    return;
                }

                foreach (Update update in root.Elements("Update").Select(e => SessionStore.FromElement<Update>(e)))
                {
                    updates[update.Id] = update;
                    reverse[update] = update.Id;
                }
            }
        }

        public void SaveCheckUpdateHistoy()
        {
            lock (_sync)
            {
                XElement root = SessionStore.Load(FileName) ?? new XElement("PluginDataBase");
                root.SetAttributeValue("LastCheck", DateTime.UtcNow.ToBinary());
                SessionStore.Save(FileName, root);
            }
        }

        /// <summary>DateTime.ToBinary of the last check, 0 when never checked.</summary>
        public long GetCheckUpdateHistoys()
        {
            lock (_sync)
            {
                return (long?)SessionStore.Load(FileName)?.Attribute("LastCheck") ?? 0;
            }
        }
    }

    /// <summary>The update task: its stage, its items (update id and state) and the result of the last manual check.</summary>
    public class UpateTaskListDataBase
    {
        private const string FileName = "UpdateTaskList.xml";
        private readonly object _sync = new object();

        public static UpateTaskListDataBase Instance { get; } = new UpateTaskListDataBase();

        public static string GetStatusStringForResponse(UpdateTaskStatus status)
        {
            switch (status)
            {
                case UpdateTaskStatus.NotStarted:
                case UpdateTaskStatus.QueuedForInstall:
                    return "Queued";
                case UpdateTaskStatus.DownloadFailed:
                case UpdateTaskStatus.InstallFailed:
                    return "Failed";
                case UpdateTaskStatus.Abandon:
                    return "Abandoned";
                default:
                    return status.ToString();
            }
        }

        public void CreatUpateTaskListBeforeSchedulerSearch(bool firstTime)
        {
            Change(root =>
            {
                root.Elements("Item").Remove();
                root.SetAttributeValue("Stage", UpdateTaskStage.scheduler);
                root.SetAttributeValue("FirstTimeScheduler", firstTime);
            });
        }

        public bool IsFirstTimeScheduler()
        {
            return (bool?)Read().Attribute("FirstTimeScheduler") ?? false;
        }

        public void CreatUpateTaskListBeforeManualSearch()
        {
            Change(root =>
            {
                root.RemoveNodes();
                root.SetAttributeValue("Stage", UpdateTaskStage.None);
                root.SetAttributeValue("FirstTimeScheduler", null);
            });
        }

        /// <summary>Queues the updates (NotStarted, keeping the other items of the task) and enters stage DownLoadingPluginDataBase.</summary>
        public void CreateUpdateTaskListBeforeDownloadAndInstall(Update[] updates)
        {
            Change(root =>
            {
                foreach (Update update in updates)
                {
                    root.Elements("Item").Where(e => (string)e.Attribute("PackageID") == update.Id).Remove();
                    root.Add(new XElement("Item", new XAttribute("PackageID", update.Id), new XAttribute("Status", UpdateTaskStatus.NotStarted)));
                }

                root.SetAttributeValue("Stage", UpdateTaskStage.DownLoadingPluginDataBase);
                root.SetAttributeValue("Created", DateTime.UtcNow.ToBinary());
            });
        }

        /// <summary>Sets the state of a task item; with isCleanInstallerPath the downloaded copy of its package is deleted.</summary>
        public void ChangeUpdateTaskStatus(string packageId, UpdateTaskStatus status, bool isCleanInstallerPath)
        {
            Change(root =>
            {
                foreach (XElement item in root.Elements("Item").Where(e => (string)e.Attribute("PackageID") == packageId))
                {
                    item.SetAttributeValue("Status", status);
                }
            });

            string download = SessionStore.DownloadFolder(packageId);
            if (isCleanInstallerPath && Directory.Exists(download))
            {
                Directory.Delete(download, true);
            }
        }

        /// <summary>Stage Idle when no item is pending; otherwise the pending items wait in stage DownLoadingPluginDataBase.</summary>
        public void CheckAndNotify()
        {
            bool pending = GetTaskPendingUpdateList().Length > 0;
            TvsuLogger.Instance.Info("Update task " + (pending ? "has pending updates" : "is complete"));
            SetUpdateTaskStage(pending ? UpdateTaskStage.DownLoadingPluginDataBase : UpdateTaskStage.Idle);
        }

        public void SetUpdateTaskStage(UpdateTaskStage stage)
        {
            Change(root => root.SetAttributeValue("Stage", stage));
        }

        public string GetUpdateTaskStage()
        {
            return (string)Read().Attribute("Stage") ?? UpdateTaskStage.Idle.ToString();
        }

        /// <summary>The items that are not Installed, failed or abandoned.</summary>
        public string[] GetTaskPendingUpdateList()
        {
            UpdateTaskStatus[] done = { UpdateTaskStatus.Installed, UpdateTaskStatus.DownloadFailed, UpdateTaskStatus.InstallFailed, UpdateTaskStatus.Abandon };
            return GetUpdateStatusList().Where(i => !done.Contains(i.Status)).Select(i => i.PackageID).ToArray();
        }

        public void DeleteUpdateTaskList()
        {
            lock (_sync)
            {
                File.Delete(SessionStore.PathOf(FileName));
            }
        }

        public UpdateStatusItem[] GetUpdateStatusList()
        {
            return Read().Elements("Item").Select(e => new UpdateStatusItem
            {
                PackageID = (string)e.Attribute("PackageID"),
                Status = (UpdateTaskStatus)Enum.Parse(typeof(UpdateTaskStatus), (string)e.Attribute("Status"))
            }).ToArray();
        }

        public void SetCheckForUpdatesResult(CheckForUpdatesResult result)
        {
            Change(root =>
            {
                root.Elements("CheckForUpdatesResult").Remove();
                root.Add(SessionStore.ToElement(result));
            });
        }

        public CheckForUpdatesResult GetCheckForUpdatesResult()
        {
            XElement result = Read().Element("CheckForUpdatesResult");
            return result == null ? null : SessionStore.FromElement<CheckForUpdatesResult>(result);
        }

        /// <summary>A task list older than a day is checked against a new search before it is resumed.</summary>
        public bool NeedToRefreshUpdateList()
        {
            long? created = (long?)Read().Attribute("Created");
            return created == null || DateTime.UtcNow - DateTime.FromBinary(created.Value) > TimeSpan.FromDays(1);
        }

        private XElement Read()
        {
            lock (_sync)
            {
                return SessionStore.Load(FileName) ?? new XElement("UpdateTaskList");
            }
        }

        private void Change(Action<XElement> change)
        {
            lock (_sync)
            {
                XElement root = SessionStore.Load(FileName) ?? new XElement("UpdateTaskList");
                change(root);
                SessionStore.Save(FileName, root);
            }
        }
    }

    /// <summary>The session folder's XML files.</summary>
    internal static class SessionStore
    {
        internal static string PathOf(string name)
        {
            return EnvironmentManager.GetAppDataFolder() + "session\\" + name;
        }

        internal static string DownloadFolder(string packageId)
        {
            return PathOf("Packages\\" + packageId);
        }

        internal static XElement Load(string name)
        {
            string path = PathOf(name);
            return File.Exists(path) ? XElement.Load(path) : null;
        }

        internal static void Save(string name, XElement root)
        {
            root.Save(PathOf(name));
        }

        internal static XElement ToElement<T>(T value)
        {
            var document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }

            document.Root.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            return document.Root;
        }

        internal static T FromElement<T>(XElement element)
        {
            using (var reader = element.CreateReader())
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Tvsu.Sdk
{
    using Tvsu.Engine;

    public class SuSdk
    {
        public static SuSdk Instance { get; } = new SuSdk();

        /// <summary>The recorded updates in that state, with Status and InstallDate filled.</summary>
        public Update[] GetUpdatesByStatus(UpdateStatus status)
        {
            return UpdateRecords.ByStatus(status);
        }
    }

    /// <summary>
    /// The engine's record of each update (session\UpdateRecords.xml): id, version, status, install date and the bean.
    /// A None/ReadyForInstall record is the live one of its id and version; a search refreshes it, a run ends it as
    /// Installed or failed, and a failed one stays as history beside the next live record.
    /// </summary>
    internal static class UpdateRecords
    {
        private const string FileName = "UpdateRecords.xml";
        private static readonly object Sync = new object();

        /// <summary>The records in that state; each update's coreqs are resolved among the recorded updates.</summary>
        internal static Update[] ByStatus(UpdateStatus status)
        {
            XElement[] records = Read().Elements("Record").ToArray();
            List<Update> updates = records.Select(r => SessionStore.FromElement<Update>(r.Element("Update"))).ToList();
            for (int i = 0; i < records.Length; i++)
            {
                updates[i].Status = StatusOf(records[i]);
                updates[i].InstallDate = (long)records[i].Attribute("InstallDate");
                updates[i].LoadUpdateDetector(updates);
            }

            return updates.Where(u => u.Status == status).ToArray();
        }

        internal static bool IsInstalled(string id, string version)
        {
            return Read().Elements("Record").Any(r => StatusOf(r) == UpdateStatus.Installed
                && (string)r.Attribute("Id") == id && (version == null || (string)r.Attribute("Version") == version));
        }

        /// <summary>The version of the last install of that package, or an empty string.</summary>
        internal static string InstalledVersion(string id)
        {
            return Read().Elements("Record")
                .Where(r => StatusOf(r) == UpdateStatus.Installed && (string)r.Attribute("Id") == id)
                .OrderByDescending(r => (long)r.Attribute("InstallDate"))
                .Select(r => (string)r.Attribute("Version")).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>The offered updates become ReadyForInstall; live records of updates no longer offered become None.</summary>
        internal static void RecordSearch(Update[] offered)
        {
            lock (Sync)
            {
                XElement root = Read();
                foreach (XElement record in root.Elements("Record").Where(r => StatusOf(r) == UpdateStatus.ReadyForInstall))
                {
                    record.SetAttributeValue("Status", UpdateStatus.None);
                }

                foreach (Update update in offered)
                {
                    Set(root, update, UpdateStatus.ReadyForInstall, 0);
                }

                SessionStore.Save(FileName, root);
            }
        }

        /// <summary>Ends (or refreshes) the live record of the update; Installed and failures carry the current UTC ticks.</summary>
        internal static void SetStatus(Update update, UpdateStatus status)
        {
            lock (Sync)
            {
                XElement root = Read();
                long date = status == UpdateStatus.None || status == UpdateStatus.ReadyForInstall ? 0 : DateTime.UtcNow.Ticks;
                Set(root, update, status, date);
                update.Status = status;
                update.InstallDate = date;
                SessionStore.Save(FileName, root);
            }
        }

        private static void Set(XElement root, Update update, UpdateStatus status, long date)
        {
            XElement record = root.Elements("Record").FirstOrDefault(r => (string)r.Attribute("Id") == update.Id
                && (string)r.Attribute("Version") == update.Package.Version
                && (StatusOf(r) == UpdateStatus.None || StatusOf(r) == UpdateStatus.ReadyForInstall));
            if (record == null)
            {
                record = new XElement("Record", new XAttribute("Id", update.Id), new XAttribute("Version", update.Package.Version ?? string.Empty));
                root.Add(record);
            }

            record.SetAttributeValue("Status", status);
            record.SetAttributeValue("InstallDate", date);
            record.Elements().Remove();
            record.Add(SessionStore.ToElement(update));
        }

        private static UpdateStatus StatusOf(XElement record)
        {
            return (UpdateStatus)Enum.Parse(typeof(UpdateStatus), (string)record.Attribute("Status"));
        }

        private static XElement Read()
        {
            lock (Sync)
            {
                return SessionStore.Load(FileName) ?? new XElement("UpdateRecords");
            }
        }
    }
}
