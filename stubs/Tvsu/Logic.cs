// Stand-in for the update engine's logic (Tvsu.Logic, Tvsu.Coreq): search of the repository's catalog, download of
// the package files into the session folder and their install, each with progress, and the coreq rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Sdk;
using Tvsu.Util.Log;

namespace Tvsu.Logic
{
    public static class ProgressThread
    {
        public enum ResultStatus
        {
            SucceedInAll = 0,
            Cancelled = 1,
            DownloadCabError = 2,
            NetworkIssues = 3,
            UnknownError = 4,
            AnotherActivityInProgress = 5,
            InstalledByAutoUpdate = 6,
            NotReady = 7,
            ThereAreSameInstancesRunning = 8
        }
    }

    public enum CURRENT_ACTION_TYPE
    {
        CurrentAction_DOWNLOAD,
        CurrentAction_INSTALL
    }

    public class SEARCH_PROGRESS_INFO
    {
        public int CurrentStep { get; set; }
        public int Percentage { get; set; }
    }

    public class DOWNLOAD_PROGRESS_INFO
    {
        public long DownloadSize { get; set; }
        public long TotalSize { get; set; }
        public int Percentage { get; set; }
    }

    public class INSTALL_PROGRESS_INFO
    {
        public string PackageID { get; set; }
        public int DownloadNumber { get; set; }
        public int TotalNumber { get; set; }
        public int Percentage { get; set; }
    }

    public class DOWNLOAD_AND_INSTALL_PROGRESS_INFO
    {
        public CURRENT_ACTION_TYPE CurrentActionType { get; set; }
        public DOWNLOAD_PROGRESS_INFO DownloadProgress { get; set; }
        public INSTALL_PROGRESS_INFO InstallProgress { get; set; }
    }

    public delegate void pluginsearchprogressDelegate(SEARCH_PROGRESS_INFO info);

    public delegate void plugindownloadandinstallprogressDelegate(DOWNLOAD_AND_INSTALL_PROGRESS_INFO info);

    /// <summary>Puts the coreqs of an update before it, otherwise keeps the order.</summary>
    public class OrderOfInstallProcessor
    {
        public Update[] ProcessUpdates(Update[] updates)
        {
            var ordered = new List<Update>();
            foreach (Update update in updates)
            {
                Visit(update, updates, ordered, new HashSet<Update>());
            }

            return ordered.ToArray();
        }

        private static void Visit(Update update, Update[] updates, List<Update> ordered, HashSet<Update> path)
        {
            if (ordered.Contains(update) || !path.Add(update))
            {
                return;
            }

            foreach (Update coreq in updates.Where(u => update.Package.Coreqs.Contains(u.Id)))
            {
                Visit(coreq, updates, ordered, path);
            }

            ordered.Add(update);
        }
    }

    /// <summary>The engine: one search or one download-and-install run at a time; Cancel/Pause/Resume act on it.</summary>
    public class PluginController
    {
        private const int ChunkSize = 64 * 1024;

        private enum Phase
        {
            Idle,
            Search,
            Download,
            Install
        }

        private readonly object _sync = new object();
        private readonly ManualResetEventSlim _notPaused = new ManualResetEventSlim(true);
        private Phase _phase = Phase.Idle;
        private volatile bool _cancelled;
        private Update[] _details = new Update[0];
        private string _exceptionMessage = string.Empty;

        public static PluginController Instance { get; } = new PluginController();

        /// <summary>The updates of the last search or run, with their Status.</summary>
        public Update[] UpdateDetails()
        {
            return _details;
        }

        /// <summary>Why the last search failed, empty otherwise.</summary>
        public string ExceptionMessage()
        {
            return _exceptionMessage;
        }

        public Task<ProgressThread.ResultStatus> SearchUpdates(pluginsearchprogressDelegate progress)
        {
            return Task.Run(() => Search(progress));
        }

        public Task DownLoadAndInstallUpdates(Update[] downloadAndInstall, Update[] downloadOnly, plugindownloadandinstallprogressDelegate progress)
        {
            return Task.Run(() => Run(downloadAndInstall ?? new Update[0], downloadOnly ?? new Update[0], progress));
        }

        /// <summary>"Search" and "CloseUI" stop a search, "Download" a download, "Install" a download or install; false when there is none.</summary>
        public bool Cancel(string what)
        {
            lock (_sync)
            {
                bool act = ((what == "Search" || what == "CloseUI") && _phase == Phase.Search)
                    || (what == "Download" && _phase == Phase.Download)
                    || (what == "Install" && (_phase == Phase.Download || _phase == Phase.Install));
                if (act)
                {
                    TvsuLogger.Instance.Info("Cancel " + what);
                    _cancelled = true;
                    _notPaused.Set();
                }

                return act;
            }
        }

        public bool PauseDownload()
        {
            lock (_sync)
            {
                bool act = _phase == Phase.Download && !_cancelled && _notPaused.IsSet;
                if (act)
                {
                    _notPaused.Reset();
                }

                return act;
            }
        }

        public bool ResumeDownload()
        {
            lock (_sync)
            {
                bool act = _phase == Phase.Download && !_notPaused.IsSet;
                if (act)
                {
                    _notPaused.Set();
                }

                return act;
            }
        }

        private ProgressThread.ResultStatus Search(pluginsearchprogressDelegate progress)
        {
            Enter(Phase.Search);
            _details = new Update[0];
            _exceptionMessage = string.Empty;
            try
            {
                progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = 1, Percentage = 10 });
                List<Update> catalog = Repository.ReadCatalog();
                if (catalog == null)
                {
                    _exceptionMessage = "Unable to connect to the remote server";
                    return ProgressThread.ResultStatus.DownloadCabError;
                }

                if (_cancelled)
                {
                    return ProgressThread.ResultStatus.Cancelled;
                }

                progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = 2, Percentage = 40 });
                Update[] offered = catalog.Where(u => !UpdateRecords.IsInstalled(u.Id, u.Package.Version)).ToArray();
                foreach (Update update in offered)
                {
                    update.Package.InstalledVersion = update.GetDetectVersion();
                    update.LoadUpdateDetector(catalog);
                    update.Status = UpdateStatus.ReadyForInstall;
                }

                if (_cancelled)
                {
                    return ProgressThread.ResultStatus.Cancelled;
                }

                progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = 3, Percentage = 80 });
                UpdateRecords.RecordSearch(offered);
                _details = offered;
                TvsuLogger.Instance.Info(string.Format("Search found {0} of {1} catalog updates", offered.Length, catalog.Count));
                progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = 4, Percentage = 100 });
                return ProgressThread.ResultStatus.SucceedInAll;
            }
            catch (Exception ex)
            {
                _exceptionMessage = ex.Message;
                TvsuLogger.Instance.Severe("Search failed: " + ex);
                return ProgressThread.ResultStatus.UnknownError;
            }
            finally
            {
                Enter(Phase.Idle);
            }
        }

        private void Run(Update[] downloadAndInstall, Update[] downloadOnly, plugindownloadandinstallprogressDelegate progress)
        {
            Enter(Phase.Download);
            UpateTaskListDataBase tasks = UpateTaskListDataBase.Instance;
            try
            {
                Update[] all = downloadAndInstall.Concat(downloadOnly).ToArray();
                _details = all;
                long total = all.Select(u => Repository.PathOf(u.Package.FileName ?? string.Empty)).Where(File.Exists).Sum(f => new FileInfo(f).Length);
                long done = 0;
                var downloaded = new List<Update>();
                foreach (Update update in all)
                {
                    if (_cancelled)
                    {
                        break;
                    }

                    tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.Downloading, false);
                    if (!Download(update, ref done, total, progress))
                    {
                        tasks.ChangeUpdateTaskStatus(update.Id, _cancelled ? UpdateTaskStatus.NotStarted : UpdateTaskStatus.DownloadFailed, false);
                        continue;
                    }

                    update.Status = UpdateStatus.ReadyForInstall;
                    downloaded.Add(update);
                }

                Update[] installs = downloadAndInstall.Where(downloaded.Contains).ToArray();
                Enter(Phase.Install);
                if (installs.Length > 0 && !_cancelled)
                {
                    tasks.SetUpdateTaskStage(UpdateTaskStage.Installing);
                }

                for (int i = 0; i < installs.Length; i++)
                {
                    if (_cancelled)
                    {
                        tasks.ChangeUpdateTaskStatus(installs[i].Id, UpdateTaskStatus.NotStarted, false);
                        continue;
                    }

                    ReportInstall(progress, installs[i].Id, i, installs.Length);
                    Install(installs[i]);
                }

                if (installs.Length > 0 && !_cancelled)
                {
                    ReportInstall(progress, installs[installs.Length - 1].Id, installs.Length, installs.Length);
                }

                if (!_cancelled)
                {
                    tasks.SetUpdateTaskStage(UpdateTaskStage.PluginDataBaseFilished);
                }
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Severe("Download and install failed: " + ex);
            }
            finally
            {
                Enter(Phase.Idle);
            }
        }

        /// <summary>Copies the package file from the repository into the session folder; false when missing or cancelled.</summary>
        private bool Download(Update update, ref long done, long total, plugindownloadandinstallprogressDelegate progress)
        {
            string source = Repository.PathOf(update.Package.FileName ?? string.Empty);
            if (string.IsNullOrEmpty(update.Package.FileName) || !File.Exists(source))
            {
                TvsuLogger.Instance.Info("Package file not found: " + source);
                UpdateRecords.SetStatus(update, UpdateStatus.DownloadFailed);
                return false;
            }

            string folder = SessionStore.DownloadFolder(update.Id);
            Directory.CreateDirectory(folder);
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = File.Create(folder + "\\" + Path.GetFileName(source)))
            {
                var buffer = new byte[ChunkSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _notPaused.Wait();
                    if (_cancelled)
                    {
                        return false;
                    }

                    output.Write(buffer, 0, read);
                    done += read;
                    progress?.Invoke(new DOWNLOAD_AND_INSTALL_PROGRESS_INFO
                    {
                        CurrentActionType = CURRENT_ACTION_TYPE.CurrentAction_DOWNLOAD,
                        DownloadProgress = new DOWNLOAD_PROGRESS_INFO
                        {
                            DownloadSize = done,
                            TotalSize = total,
                            Percentage = total == 0 ? 100 : (int)(done * 100 / total)
                        }
                    });
                }
            }

            return true;
        }

        /// <summary>Installs a downloaded update: it fails when one of its coreqs is not installed.</summary>
        private static void Install(Update update)
        {
            string missing = update.Package.Coreqs.FirstOrDefault(id => !UpdateRecords.IsInstalled(id, null));
            UpdateStatus status = missing == null ? UpdateStatus.Installed : UpdateStatus.InstallFailed;
            TvsuLogger.Instance.Info(string.Format("Install {0} {1}: {2}{3}", update.Id, update.Package.Version, status,
                missing == null ? string.Empty : " (coreq " + missing + " is not installed)"));
            UpdateRecords.SetStatus(update, status);
            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(update.Id,
                missing == null ? UpdateTaskStatus.Installed : UpdateTaskStatus.InstallFailed, false);
        }

        private static void ReportInstall(plugindownloadandinstallprogressDelegate progress, string packageId, int installed, int total)
        {
            if (installed < total)
            {
                UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(packageId, UpdateTaskStatus.Installing, false);
            }

            progress?.Invoke(new DOWNLOAD_AND_INSTALL_PROGRESS_INFO
            {
                CurrentActionType = CURRENT_ACTION_TYPE.CurrentAction_INSTALL,
                InstallProgress = new INSTALL_PROGRESS_INFO
                {
                    PackageID = packageId,
                    DownloadNumber = installed,
                    TotalNumber = total,
                    Percentage = installed * 100 / total
                }
            });
        }

        private void Enter(Phase phase)
        {
            lock (_sync)
            {
                if (phase != Phase.Install)
                {
                    _cancelled = false;
                }

                _phase = phase;
                _notPaused.Set();
            }
        }
    }
}

namespace Tvsu.Coreq
{
    public class CoreqProcessor
    {
        /// <summary>Drops each update with a coreq that is neither in the list (after the drops) nor installed.</summary>
        public Update[] DependPackageCheck(Update[] updates)
        {
            List<Update> kept = updates.ToList();
            while (true)
            {
                List<string> ids = kept.Select(u => u.Id).ToList();
                List<Update> dropped = kept.Where(u => u.Package.Coreqs.Any(id => !ids.Contains(id) && !UpdateRecords.IsInstalled(id, null))).ToList();
                if (dropped.Count == 0)
                {
                    return kept.ToArray();
                }

                kept = kept.Except(dropped).ToList();
            }
        }
    }
}
