/*
 * Handles the system-update contracts and the background runs around them: checking for updates,
 * downloading and installing them, reporting progress, and keeping the weekly schedule file and
 * the scheduled task in step. Ignored and problematic packages are stored as XML under the session
 * folder. A successful search fills a plugin database of available updates keyed by package ID.
 * The download, scheduler, status and resume paths later look packages up there by ID, so a search
 * has to come before them. Background triggers (scheduler registry value, network change, login,
 * resume) share one static instance-running flag, claimed through Get_IsInstancesRunning and
 * released with Set_IsInstancesRunning(false) before UnloadPlugin is tried. A stored task-list
 * stage decides what CheckUpdateTasklist resumes after an interruption.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Common.tvt_util;
using ConfigScheduledTask;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.CoreTypes.Contracts.Capabilities.CapabilityResponse;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Plugins.SystemUpdatePlugin.DataTypes;
using Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.SystemContext.Settings;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Microsoft.Win32;
using Tvsu.Beans;
using Tvsu.Coreq;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.Nls;
using Tvsu.Sdk;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvt.FileDownloader;
using Tvt.Mapping;
using Tvt.Util.Log;
using Tvt.XmlPackageProcessor;
using static Tvsu.Util.MetricEventFactory;


namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
    /// <summary>
    /// Each agent handles contract calls, but most of the state it depends on is static: the
    /// instance flag, the GetStatus counter, the status callback, the delayed-restart flag and the
    /// file paths. That state is therefore shared by every agent in the process. Only the search
    /// and download callbacks are stored per instance.
    /// </summary>
    public class SystemUpdateAgent
    {
        /// <summary>
        /// Values of the schedule's PackageType item. CriticalAndRecommended lets
        /// ExecuteSchedulerUpdate also pick Recommended-severity updates; Critical is the default
        /// whenever no package type is stored.
        /// </summary>
        public enum SchedulePackageType
        {
            Critical,
            CriticalAndRecommended
        }

        private static MessagePumpManager messagePumpManager = MessagePumpManager.Instance;

        /// <summary>
        /// Static field initializers run in textual order when the type is first used. This folder
        /// migration therefore runs once per process, before the session paths declared further
        /// down are built from the application data folder.
        /// </summary>
        private static HistoryDataTransfer _sHistoryDataTransfer = new HistoryDataTransfer();

        /// <summary>
        /// Moves the plugin's data from the old application-data folder into the SystemPluginData
        /// location. Every exception is swallowed, so an interrupted move leaves the remaining data
        /// where it was, and the same steps are tried again the next time the type is loaded in a
        /// new process.
        /// </summary>
        private class HistoryDataTransfer
        {
            public HistoryDataTransfer()
            {
                try
                {
                    string newSystemPluginDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\ImController\SystemPluginData\");
                    string sourceFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\SystemUpdatePlugin\");
                    string newFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\ImController\SystemPluginData\RalroTia\");
                    string sourceSessionFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\SystemUpdatePlugin\session\");
                    string newSessionFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Evritra\ImController\SystemPluginData\RalroTia\session\");
                    // The new parent folder is created first because Directory.Move needs the
                    // destination's parent directory to exist.
                    if (!Directory.Exists(newSystemPluginDataFolder))
                    {
                        Tvt.Util.Utilities.CreateSystemPluginDataFolder();
                    }

                    if (Directory.Exists(sourceFileFolder))
                    {
                        // If nothing has been migrated yet, the whole old folder is moved in one
                        // step and the else branch is not needed.
                        if (!Directory.Exists(newFileFolder))
                        {
                            Directory.Move(sourceFileFolder, newFileFolder);
                        }
                        else
                        {
                            // When the new folder already exists it takes precedence. Only the
                            // session subfolder is carried over, and only when the new location
                            // lacks one. The old folder is then deleted recursively, together with
                            // any other files it still holds.
                            if (Directory.Exists(sourceSessionFolder) && !Directory.Exists(newSessionFolder))
                            {
                                Directory.Move(sourceSessionFolder, newSessionFolder);
                            }
                            Directory.Delete(sourceFileFolder, true);
                        }
                    }
                }
                catch (System.Exception)
                {

                }
            }
        }

        #region [DLL Imports]
        /// <summary>
        /// Win32 MessageBox, used for the reboot prompts. It blocks the calling thread until the
        /// user answers and returns the ID of the pressed button; the callers check for IDOK (1) or
        /// IDYES (6).
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int MessageBox(IntPtr hWnd, String text, String caption, int options);


        /// <summary>
        /// Style flags are ORed together for each prompt: a button set (MB_OKCANCEL or MB_YESNO),
        /// MB_ICONWARNING, and MB_DEFAULT_DESKTOP_ONLY, which shows the box on the default desktop.
        /// </summary>
        private const int MB_DEFAULT_DESKTOP_ONLY = 0x00020000;
        private const int MB_OK = 0x00000000;
        private const int MB_OKCANCEL = 0x00000001;
        private const int MB_ICONWARNING = 0x00000030;

        private const int MB_YESNO = 0x00000004;

        #endregion [DLL Imports]

        /// <summary>
        /// Package family names searched through PackageLocator. Everywhere in this class the first
        /// name is tried before the second, for installation checks, version lookups and activation
        /// alike.
        /// </summary>
        private const string UAP_FAMILYNAME = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string UAP_FAMILYNAME_BETA = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";
        private const string CURRENT_UAP_NAME = "Evritra Vantage";
        private const string OLD_UAP_NAME = "Evritra Companion";

        #region [delegate definitions]
        /// <summary>
        /// Both writers of the schedule file force Frequency to Weekly, and only the weekly task is
        /// created and read.
        /// </summary>
        public enum ScheduleFrequency
        {
            Weekly,
            Monthly
        }

        /// <summary>
        /// Stored as the schedule's Notify item. DownloadAndInstallIfNoReboot is the default
        /// written whenever no Notify value is stored yet.
        /// </summary>
        public enum ScheduleAction
        {
            NotifyUser,
            DownloadOnly,
            DownloadAndInstallAll,
            DownloadAndInstallIfNoReboot
        }

        /// <summary>
        /// ON/OFF text stored as SchedulerAbility. Most comparisons against it are exact, but
        /// ExecuteSchedulerUpdate upper-cases the stored value and the DISABLE check in
        /// SystemUpdate_SetUpdateSchedule ignores case.
        /// </summary>
        public enum ScheduleSwitch
        {
            ON,
            OFF
        }

        public enum RecommendedSwitch
        {
            ON,
            OFF
        }

        /// <summary>
        /// Selects which progress block ConstructSystemUpdateStatusResponse fills in. None adds no
        /// progress block and no package item list.
        /// </summary>
        public enum PROGRESS_TYPE
        {
            SearchProgress,
            DownloadProgress,
            InstallProgress,
            None

        }

        public enum MetricsSwitch
        {
            YES,
            NO
        }

        /// <summary>
        /// The enum names are the Status strings of the simple contract responses, and callers
        /// compare them as text, for example Result.Success.ToString() == response.Status.
        /// </summary>
        public enum Result
        {
            Success,
            Failure
        }

        public enum DownloadInstallAciton
        {
            DownloadOnly,
            InstallOnly,
            DownloadAndInstall
        }

        /// <summary>
        /// Text values of ResultItem.actionResult. DownloadAndInstallUpdatesByList treats Success
        /// on a reboot-delayed package as the cue to start DelayedRestart. Queued is not produced
        /// by the status mapping in this class.
        /// </summary>
        public enum DownloadInstallResult
        {
            Success,
            DownloadFailed,
            InstallFailed,
            Queued
        }

        /// <summary>
        /// Set by SystemUpdate_GetAvailableUpdates and read by
        /// SystemUpdate_GetAvailableUpdateCallBack during the search. While it is null, search
        /// progress is dropped silently.
        /// </summary>
        private SystemUpdateAgent.getAvailableUpdatesDelegate _getavailableupdatesdelegate;

        public enum MSG_TYPE
        {
            GetAvailableUpdate,
            DownloadAndInstall
        }


        /// <summary>
        /// Stdcall callback shapes built from the broker's Func&lt;string, bool&gt;. Each one
        /// receives a serialized BrokerResponseTask envelope.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate bool getAvailableUpdatesDelegate(string responseXml);

        private SystemUpdateAgent.downloadAndinstallDelegate _downloadandinstalldelegate;

        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate bool downloadAndinstallDelegate(string responseXml);


        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate bool systemUpdateStatusDelegate(string responseXml);

        /// <summary>
        /// True only while at least one SystemUpdate_GetStatus call that asked for progress is
        /// still running.
        /// </summary>
        public static bool IsReportProgress
        {
            get { return _IsReportProgress; }
        }

        /// <summary>
        /// Number of SystemUpdate_GetStatus calls in flight. It is changed with Interlocked so that
        /// overlapping calls count correctly.
        /// </summary>
        public static int CallGetStatusCount
        {
            get { return _callGetStatusCount; }
        }

        /// <summary>
        /// Static, so progress from any agent's search or download reaches the callback of the
        /// latest GetStatus caller. It is reset to null when the last GetStatus call finishes.
        /// </summary>
        private static systemUpdateStatusDelegate _systemupdatestatusdelegate = null;

        private static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;
        #endregion

        /// <summary>
        /// Shared store for the update task list and its stage. CheckUpdateTasklist, the suspend
        /// and resume handlers and the status response all read the stage from here.
        /// </summary>
        private static UpateTaskListDataBase initupdatetasklist = UpateTaskListDataBase.Instance;

        /// <summary>
        /// Holds the weekly schedule as a serialized SetScheduleRequest. ExecuteSchedulerUpdate,
        /// both schedule contracts, CreateSchedule and UpdateScheduleXml read or write it.
        /// </summary>
        private static string _UpdateScheduleXmlPath = EnvironmentManager.GetAppDataFolder() + "session\\UpdateSchedule.xml";

        /// <summary>
        /// Holds the ignored packages as a serialized IgnoredUpdateResponse, matched by package
        /// name rather than by package ID.
        /// </summary>
        private static string _IgnoredUpdatesXmlPath = EnvironmentManager.GetAppDataFolder() + "session\\IgnoredUpdates.xml";

        /// <summary>
        /// Records packages that were offered again after being installed, so that the
        /// repeat-occurrence metric for each one goes out only once.
        /// </summary>
        private static string _SentMetricOfPackage = EnvironmentManager.GetAppDataFolder() + "session\\ProblematicUpdates.xml";

        /// <summary>
        /// Task Scheduler folder for both the legacy task and the weekly task. CreateSchedule
        /// removes the legacy task once the weekly task exists.
        /// </summary>
        private static string _ScheduleTaskPath = "\\Evritra\\ImController\\Plugins";
        private static string _ScheduleTaskName = "RalroTia_TVSUUpdateTask";

        private static string _ScheduleWeeklyTaskName = "RalroTia_WeeklyTask";

        /// <summary>
        /// Guarded by thisLock. True while a background run, a GetStatus wait or a resume owns the
        /// update engine; claim it only through Get_IsInstancesRunning.
        /// </summary>
        private static bool _isInstanceRunning = false;

        private static object thisLock = new object();

        private static bool _IsReportProgress = false;

        /// <summary>
        /// Only SystemUpdate_GetStatus changes this, with Interlocked increment and decrement, and
        /// it clamps the value to 0 when the last call ends.
        /// </summary>
        private static int _callGetStatusCount = 0;

        /// <summary>
        /// Set while DelayedRestart may still restart Windows. UnloadPlugin refuses to unload the
        /// plugin while it is true, so the pending restart is not lost.
        /// </summary>
        private static bool _isDelayedRestartRunning = false;

        #region [MetricsTable]
        /// <summary>
        /// One record in ProblematicUpdates.xml. IsMetricSent true means the repeat-occurrence
        /// metric for PackageID has already been sent and must not be sent again.
        /// </summary>
        public class ProblematicPackage
        {
            public string PackageID { get; set; }
            public bool IsMetricSent { get; set; }
            public string Issue { get; set; }

            /// <summary>
            /// Filled with the current UTC time, formatted in the current culture, when the record
            /// is created.
            /// </summary>
            public string Date { get; set; } = DateTime.UtcNow.ToString();
        }

        public class ProblematicPackages
        {
            public List<ProblematicPackage> ProblematicPackagesHistory { get; set; } = new List<ProblematicPackage>();
        }
        #endregion

        /// <summary>
        /// Starts the shared message pump with this agent's suspend and resume handlers, so
        /// HandleSuspendEvent and HandleResumeEvent are called on power events.
        /// </summary>
        public SystemUpdateAgent()
        {
            MessagePumpManager.Instance.StartMessagePump(new OnSystemSuspendDelegate(HandleSuspendEvent), new OnSystemResumeDelegate(HandleResumeEvent));
        }

        /// <summary>
        /// Copies the per-user metrics registry value into EnvironmentManager.MetricsEnabled. The
        /// value "1" gives YES and "0" gives NO. Any other value, a missing key or a read error
        /// keeps the current setting and only logs.
        /// </summary>
        public void SetMetricsPreference()
        {
            string MetricsPreference = string.Empty;
            try
            {
                IContainer container = new SystemContextRegistrySystem().LoadContainer("HKEY_CURRENT_USER\\SOFTWARE\\Evritra\\Metrics");

                if (container != null)
                {
                    IContainerValue value = container.GetValue("com.evritra.companion");

                    if (value != null)
                    {
                        MetricsPreference = value.GetValueAsString();
                        // The registry value is compared as text, so a value such as "01" matches
                        // neither branch.
                        if (1.ToString() == MetricsPreference)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.YES.ToString();
                        }
                        else if (0.ToString() == MetricsPreference)
                        {
                            EnvironmentManager.Instance.MetricsEnabled = MetricsSwitch.NO.ToString();
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                logger.Info("Exception SetMetricsPreference " + excep.Message);
            }

            // Also reached after a read error, because the catch leaves MetricsPreference empty.
            if (string.Empty == MetricsPreference || MetricsPreference == null)
            {
                logger.Info("Unable to get metrics setting");
            }

            logger.Info("MetricsEnabled is " + EnvironmentManager.Instance.MetricsEnabled);
        }

        /// <summary>
        /// Fixed capability list returned to the broker. Keyvalue "false" marks a command as not
        /// offered, such as Set-Proxy, Set-UNCCredential and Get-UpdateParameters, even though
        /// handlers for them exist.
        /// </summary>
        public CapabilityResponse GetCapabilities()
        {
            Capability[] capabilityList = 
            { 
                new Capability
                {
                    Key = "Get-AvailableUpdates",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Do-DownloadAndInstallUpdates",
                    Keyvalue = "true"
                },

                new Capability
                {
                    Key = "Do-ControlUpdateProgress",
                    Keyvalue = "true"
                },

                new Capability
                {
                    Key = "Set-Proxy",
                    Keyvalue = "false"
                },
                new Capability
                {
                    Key = "Set-UNCCredential",
                    Keyvalue = "false"
                },
                new Capability
                {
                    Key = "Get-CriticalUpdateNumber",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Get-UpdateSchedule",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Set-UpdateSchedule",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Get-UpdateParameters",
                    Keyvalue = "false"
                },

                new Capability
                {
                    Key = "Get-UpdateHistory",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Get-MostRecentUpdateInfo",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = "Do-ExitWindows",
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = ContractConstants.Get.CommandNameSetIgnoredUpdates,
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = ContractConstants.Get.CommandNameGetIgnoredUpdates,
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = ContractConstants.Get.CommandNameDoUnloadPlugin,
                    Keyvalue = "true"
                },
                new Capability
                {
                    Key = ContractConstants.Get.CommandNameCommonDownloadAndInstall,
                    Keyvalue = "true"
                }

            };

            return new CapabilityResponse
            {
                CapabilityList = capabilityList
            };
        }

        /// <summary>
        /// Acknowledges the request only. A non-null request gets Success, a null one leaves Status
        /// unset, and nothing from the request is stored.
        /// </summary>
        public SetProxyResponse SystemUpdate_SetProxy(SetProxyRequest requestXml)
        {
            SetProxyResponse response = new SetProxyResponse();

            try
            {
                if (requestXml != null)
                {
                    response.Status = Result.Success.ToString();
                }
            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-Proxy contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Same pattern as SystemUpdate_SetProxy: Success for any non-null request, Status unset
        /// for null, and no credential is stored.
        /// </summary>
        public SetUNCCredentialResponse SetUNCCredential(SetUNCCredentialRequest requestXml)
        {
            SetUNCCredentialResponse response = new SetUNCCredentialResponse();

            try
            {
                if (requestXml != null)
                {
                    response.Status = Result.Success.ToString();
                }
            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Set-UNCCredential contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Counts critical updates either from a fresh search, when RetrievalMethod is
        /// "ForceRefresh", or from the statuses cached by earlier runs. It returns the count as
        /// text together with the matching UpdateInformation entries. A null request returns an
        /// empty response with no Status.
        /// </summary>
        public async Task<CriticalUpdateNumberResponse> GetCriticalUpdateNumber(CriticalUpdateRequest requestXml)
        {
            Tvsu.Beans.Update[] InstalledList = null;
            CriticalUpdateNumberResponse response = new CriticalUpdateNumberResponse();

            logger.Info(string.Format("GetCriticalUpdateNumber.\r\n"));

            try
            {
                if (requestXml == null)
                    return response;

                var db = Tvsu.Engine.DataBase.Instance;
                var sdk = SuSdk.Instance;


                if (requestXml.Language != null)
                {
                    // Any non-null Language triggers this, but the language actually used comes
                    // from the user's regional settings, not from the value in the request.
                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                }

                List<UpdateInformation> criticalUpdateInfoList = new List<UpdateInformation>();

                var checkForUpdate = false;
                // The comparison is exact and case-sensitive; any other value, including null or
                // "forcerefresh", takes the cached path.
                if (requestXml.RetrievalMethod != null && requestXml.RetrievalMethod == "ForceRefresh")
                {
                    checkForUpdate = true;
                }

                //check for update first
                int countOfCriticalUpdatesPickList = 0;


                // A forced refresh runs a full SystemUpdate_GetAvailableUpdates. That call also
                // rewrites the plugin database and sends its own check-for-updates metric.
                if (checkForUpdate)
                {
                    logger.Info(string.Format("GetCriticalUpdateNumber,check for update.\r\n"));

                    // A forced refresh is recorded as a manual launch for metrics.
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Manual.ToString();

                    UpdateInformationRequest ParameterRequest = new UpdateInformationRequest
                    {
                        Language = "en"
                    };

                    // Passing null as the callback leaves _getavailableupdatesdelegate unchanged,
                    // so the progress of this search goes to whatever callback an earlier call
                    // stored, if any.
                    UpdateInformationResponse availableres = await SystemUpdate_GetAvailableUpdates(ParameterRequest, null);

                    InstalledList = sdk.GetUpdatesByStatus(UpdateStatus.Installed);
                    if (availableres.UpdateInfo != null && availableres.UpdateInfo.Length > 0)
                    {
                        List<UpdateInformation> updateinfolist = availableres.UpdateInfo.ToList();


                        logger.Info(string.Format("GetCriticalUpdateNumber.cheachge\r", ""));
                        // Severity is compared as the enum name, which is the same text
                        // SystemUpdate_GetAvailableUpdates writes into PackageSeverity.
                        var criticalPackagePickcounts = updateinfolist.ToList().Where(e => e.PackageSeverity == SeverityType.Critical.ToString());
                        if (criticalPackagePickcounts != null && criticalPackagePickcounts.Count() > 0)
                        {
                            //if a coreq package is not critical, the package is not counted
                            foreach (var item in criticalPackagePickcounts)
                            {
                                //check Coreq packageid
                                bool AddCoreqPackageCritical = true;
                                // A critical update counts only if every coreq that also appears
                                // in this search result is critical; coreq IDs absent from the
                                // result do not block it. Example: A is critical with
                                // CoreqPackageID "B,C", B is Recommended in the result and C is
                                // absent, so A is skipped. If B were Critical, A would count.
                                if (!string.IsNullOrEmpty(item.CoreqPackageID) && item.CoreqPackageID != "")
                                {
                                    var CoreqPackageIDArray = item.CoreqPackageID.Split(',');
                                    for (int i = 0; i < CoreqPackageIDArray.Length; i++)
                                    {
                                        var CoreqPID = CoreqPackageIDArray[i];
                                        var CoreqPackageUpdateInfo = availableres.UpdateInfo.FirstOrDefault(e => e.PackageID == CoreqPID);
                                        if (CoreqPackageUpdateInfo != null)
                                        {
                                            if (CoreqPackageUpdateInfo.PackageSeverity != SeverityType.Critical.ToString())
                                            {
                                                AddCoreqPackageCritical = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (AddCoreqPackageCritical)
                                {
                                    countOfCriticalUpdatesPickList++;
                                    criticalUpdateInfoList.Add(item);
                                }
                            }
                        }
                    }

                    // Status is Success even when the search itself failed; UpdateInfo is then
                    // null, so the count is "0" and the list is empty.
                    response.Status = Result.Success.ToString();

                    response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();

                    response.UpdateInfo = criticalUpdateInfoList.ToArray();
                }
                else
                {
                    //use cached value

                    logger.Info(string.Format("GetCriticalUpdateNumber,UseCachedValue.\r\n{0}", System.DateTime.Now));


                    // The None and ReadyForInstall lists together show whether any search has
                    // stored results. When both are empty, the response says "NeverChecked" with a
                    // count of "0".
                    Update[] NoAction = sdk.GetUpdatesByStatus(UpdateStatus.None);
                    Update[] ReadyForInstall = sdk.GetUpdatesByStatus(UpdateStatus.ReadyForInstall);
                    CoreqProcessor obj = new CoreqProcessor();
                    Update[] installedList = sdk.GetUpdatesByStatus(Tvsu.Beans.UpdateStatus.Installed);
                    // Only the ready list returned by CoreqProcessor.DependPackageCheck is used
                    // for counting.
                    ReadyForInstall = obj.DependPackageCheck(ReadyForInstall);
                    if (NoAction.Length == 0 && ReadyForInstall.Length == 0)
                    {
                        response.Status = "NeverChecked";
                        response.CriticalUpdateNumber = "0";
                        return response;
                    }

                    // In the cached path, only ReadyForInstall updates can be counted; updates
                    // with status None are used only for the never-checked test above.
                    IEnumerable<Update> CriticalPackage = ReadyForInstall.Where(e => e.Package.Severity.Type == SeverityType.Critical);
                    if (CriticalPackage != null && CriticalPackage.Count() > 0)
                    {
                        foreach (Update updt in CriticalPackage)
                        {
                            // Critical updates already in the installed list are skipped. An
                            // uninstalled one counts only if each of its coreqs that is not yet
                            // installed is critical, so installed non-critical coreqs do not block
                            // it.
                            Update upd = installedList.ToList().FirstOrDefault(e => e.Package.Id == updt.Package.Id);
                            if (null == upd)
                            {
                                bool AllCoreqsAreCritical = true;
                                if (updt.Detector != null && updt.Detector.CoreqUpdates != null && updt.Detector.CoreqUpdates.Count() > 0)
                                {

                                    foreach (Update item in updt.Detector.CoreqUpdates)
                                    {
                                        if (installedList.ToList().FirstOrDefault(e => e.Package.Id == item.Package.Id) == null)
                                        {
                                            if (item.Package.Severity.Type != SeverityType.Critical)
                                            {
                                                AllCoreqsAreCritical = false;
                                                break;
                                            }
                                        }

                                    }

                                }

                                if ((null == upd) && AllCoreqsAreCritical)
                                {
                                    countOfCriticalUpdatesPickList++;
                                    UpdateInformation updInfo = setCriticalUpdateInfo(updt);
                                    criticalUpdateInfoList.Add(updInfo);
                                }
                            }


                        }

                    }
                    response.Status = Result.Success.ToString();

                    response.CriticalUpdateNumber = countOfCriticalUpdatesPickList.ToString();

                    response.UpdateInfo = criticalUpdateInfoList.ToArray();
                }
            }

            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling Get-CriticalUpdateNumber contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
                response.Status = Result.Failure.ToString();
            }

            return response;
        }

        /// <summary>
        /// Converts an engine Update into the contract's UpdateInformation. This is the same field
        /// mapping SystemUpdate_GetAvailableUpdates uses, except that no LicenseUrl is set.
        /// </summary>
        private UpdateInformation setCriticalUpdateInfo(Tvsu.Beans.Update updt)
        {
            UpdateInformation updateInfo = new UpdateInformation();

            updateInfo.PackageID = updt.Id;

            updateInfo.CoreqPackageID = "";
            // Coreq IDs are joined with commas and the trailing comma is cut. Example: coreqs A
            // and B give "A,B". An empty coreq array leaves "", and no Detector leaves the "" set
            // above.
            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
            {
                var packageIDs = string.Empty;
                for (int i = 0; i < updt.Detector.CoreqUpdates.Length; i++)
                {
                    packageIDs += updt.Detector.CoreqUpdates[i].Id + ",";
                }
                if (packageIDs.Length > 0)
                {
                    packageIDs = packageIDs.Substring(0, packageIDs.Length - 1);
                }

                updateInfo.CoreqPackageID = packageIDs;
            }



            updateInfo.PackageName = updt.Package.Name;

            updateInfo.PackageDesc = updt.Title;

            updateInfo.PackageVersion = updt.Package.Version;

            updateInfo.CurrentInstalledVersion = updt.Package.InstalledVersion;

            var date = updt.Package.ReleaseDate.Date;
            // Builds year-month-day text with two-digit month and day, so month 3 and day 7 give
            // "-03-07" after the year. The year itself is not padded.
            updateInfo.PackageReleaseDate = date.Year + "-" + date.Month.ToString("00") + "-" + date.Day.ToString("00");

            updateInfo.PackageVendor = updt.Package.Vendor.VendorValue;

            if (updt.Package.PackageType != null)
            {
                updateInfo.PackageType = updt.Package.PackageType.Type.ToString();
            }

            if (updt.Package.Severity != null)
            {
                updateInfo.PackageSeverity = updt.Package.Severity.Type.ToString();
            }

            if (updt.Package.Reboot != null)
            {
                updateInfo.PackageRebootType = updt.Package.Reboot.Type.ToString();
            }

            // Sizes are passed on as the decimal text of the engine's numbers, with no unit
            // conversion.
            updateInfo.PackageSize = updt.DownloadSize.ToString();

            updateInfo.DiskSpaceRequired = updt.DiskSpaceNeeded.ToString();
            updateInfo.PackageTips = updt.Summary;

            //NOTE: readme is only one
            var listReadme = updt.GetReadmeFiles();
            // Only the first readme file is used, and its server path becomes ReadmeUrl. An empty
            // list leaves ReadmeUrl unset.
            if (listReadme.Count > 0)
            {
                FileToDownloadBean bean = (FileToDownloadBean)listReadme[0];
                if (bean != null)
                {
                    updateInfo.ReadmeUrl = bean.ServerPath;
                }
            }

            return updateInfo;
        }

        /// <summary>
        /// Fixed answer saying that neither a proxy nor UNC credentials are needed.
        /// </summary>
        public UpdateParameters GetUpdateParameters()
        {
            UpdateParameters response = new UpdateParameters();

            try
            {
                UpdateParameterItem[] updateParameterList = 
                {
                    new UpdateParameterItem
                    {
                        name = "ProxyRequired",
                        value = "false"
                    },
                    new UpdateParameterItem
                    {
                        name = "UNCCredentialRequired",
                        value = "false"
                    }
                };

                response.ParameterList = updateParameterList;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling Get-UpdateParameters contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Sorts the array in place by InstallDate, oldest first. Each position i is compared with
        /// every later element and swapped whenever the later one is older, so n elements take
        /// n(n-1)/2 comparisons. Example: install dates [3,1,2] become [1,3,2] after i=0 and
        /// [1,2,3] after i=1. Null or single-element arrays are returned untouched.
        /// </summary>
        private void SortUpdatelist(ref Update[] updatelist)
        {
            if (updatelist == null)
            {
                return;
            }

            if (updatelist.Length < 2)
            {
                return;
            }

            Update tmp = null;
            for (int i = 0; i < updatelist.Length - 1; i++)
            {
                for (int j = i + 1; j < updatelist.Length; j++)
                {
                    if (updatelist[i].InstallDate > updatelist[j].InstallDate)
                    {
                        tmp = updatelist[j];
                        updatelist[j] = updatelist[i];
                        updatelist[i] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the three history statuses to text: Installed to "Installed", InstallFailed and
        /// DownloadFailed to "Failed", and anything else to "Unknown" with a log line.
        /// </summary>
        private static string ParseStatus(UpdateStatus status)
        {
            string sta = "Unknown";


            switch (status)
            {
                case Tvsu.Beans.UpdateStatus.Installed: { sta = "Installed"; break; }
                case Tvsu.Beans.UpdateStatus.InstallFailed:
                case Tvsu.Beans.UpdateStatus.DownloadFailed:
                    { sta = "Failed"; break; }
                default:
                    logger.Info(string.Format("error update status:{0}", status));
                    break;
            }

            return sta;
        }

        /// <summary>
        /// Builds the update history from updates the engine marks Installed, InstallFailed or
        /// DownloadFailed, oldest install first. Each row is a name/value list, and
        /// SendMetricOfProblematicPackage later searches these rows by the names "PackageID" and
        /// "Status". If any step throws, UpdateHistoryList stays unset.
        /// </summary>
        public UpdateHistory GetUpdateHistory()
        {
            UpdateHistory response = new UpdateHistory();

            var updatehisItemlist = new List<UpdateHistoryItem>();
            try
            {
                logger.Info("Get UpDateHistory list...");

                var sdk = SuSdk.Instance;

                // JoinLists is applied twice so that the three status lists end up in one array.
                Update[] totalList = Tools.JoinLists(Tools.JoinLists(sdk.GetUpdatesByStatus(UpdateStatus.Installed), sdk.GetUpdatesByStatus(UpdateStatus.InstallFailed)), sdk.GetUpdatesByStatus(UpdateStatus.DownloadFailed));

                if (totalList != null)
                {
                    logger.Info(string.Format("Before sort update list:\r\nlength: {0}\r\n{1}", totalList.Length, GetUpdateListAsString(totalList)));

                    // The list is logged before and after sorting, as title plus reboot type per
                    // line.
                    SortUpdatelist(ref totalList);

                    logger.Info(string.Format("After sort update list:\r\nlength: {0}\r\n{1}", totalList.Length, GetUpdateListAsString(totalList)));

                    foreach (Update installedPackage in totalList)
                    {
                        // InstallDate is read as a tick count here and written with the "s"
                        // pattern, yyyy-MM-ddTHH:mm:ss, without a time-zone suffix.
                        DateTime dt = new DateTime(installedPackage.InstallDate);
                        string dtstring = dt.ToString("s");

                        DateTime preleaseDate = installedPackage.Package.ReleaseDate.Date;
                        string ReleaseDatestring = preleaseDate.Year + "-" + preleaseDate.Month.ToString("00") + "-" + preleaseDate.Day.ToString("00");

                        UpdateHistoryItem item = new UpdateHistoryItem
                        {
                            UpdateAttributeItemList = new List<UpdateAttributeItem>()
                                    {
                                        new UpdateAttributeItem
                                        {
                                            name ="PackageID",
                                            value =installedPackage.Id
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="PackageName",
                                            value =installedPackage.Package.Name
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="PackageDesc",
                                            value =installedPackage.Title
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="Version",
                                            value =installedPackage.Package.Version
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="UTCInstallDate",
                                            value =dtstring
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="Status",
                                            value =ParseStatus(installedPackage.Status)
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="PackageSize",
                                            value =installedPackage.DownloadSize.ToString()
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="PackageReleaseDate",
                                            value =ReleaseDatestring
                                        },
                                        new UpdateAttributeItem
                                        {
                                            name ="RebootType",
                                            value =installedPackage.Package.Reboot.Type.ToString()
                                        }
                                    }
                        };

                        updatehisItemlist.Add(item);
                    }
                }


                response.UpdateHistoryList = updatehisItemlist.ToArray();
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling Get-UpdateHistory contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Reports three timestamps in "s" format: the last scan, the newest install and the weekly
        /// task's next run. Any value that cannot be found stays an empty string. The task lookup
        /// has its own try, so a failure there still returns the other two values.
        /// </summary>
        public MostRecentUpdateInfo GetMostRecentUpdateInfo()
        {
            MostRecentUpdateInfo response = new MostRecentUpdateInfo();
            try
            {
                logger.Info("Get MostRecentUpdateInfo list...");
                var ScanTimestamp = string.Empty;
                var LastInstalledTimestamp = string.Empty;
                var NextScheduledTimestamp = string.Empty;

                //MostrecentScantimestamp
                ScanTimestamp = DateTime.FromBinary(PluginDataBase.Instance.GetCheckUpdateHistoys()).ToString("s");

                //LastInstalledTimestamp
                Tvsu.Beans.Update[] totalList = SuSdk.Instance.GetUpdatesByStatus(UpdateStatus.Installed);
                if (totalList.Count() > 0)
                {
                    // The newest install is found by ordering the installed updates on the
                    // FromBinary value of InstallDate, descending, and taking the first.
                    LastInstalledTimestamp = DateTime.FromBinary(totalList.OrderByDescending(e => DateTime.FromBinary(e.InstallDate)).FirstOrDefault().InstallDate).ToString("s");
                }

                //NextScheduledTimestamp
                try
                {
                    TaskScheduler.IRegisteredTaskCollection allTask = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (allTask != null)
                    {
                        // Task Scheduler collections are indexed from 1, so the loop runs from 1
                        // to Count inclusive.
                        for (int i = 1; i <= allTask.Count; i++)
                        {
                            TaskScheduler.IRegisteredTask task = allTask[i];
                            if (task.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                NextScheduledTimestamp = task.NextRunTime.ToString("s");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Info(string.Format("Exception while handling GetMostRecentUpdateInfo file path contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
                }

                MostRecentUpdateItem[] MostRecentUpdateList = 
                {
                    new MostRecentUpdateItem
                    {
                        name = "MostRecentScan",
                        value = ScanTimestamp
                    },

                    new MostRecentUpdateItem
                    {
                        name = "UpdatesLastInstalled",
                        value = LastInstalledTimestamp
                    },

                    new MostRecentUpdateItem
                    {
                        name = "NextScheduledScan",
                        value = NextScheduledTimestamp
                    }


                };

                response.MostRecentUpdateList = MostRecentUpdateList;


            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling GetMostRecentUpdateInfo contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Reads IgnoredUpdates.xml. A missing or unreadable file gives a new, empty response
        /// object instead of an error, and read failures are logged at ERROR level.
        /// </summary>
        internal IgnoredUpdateResponse GetIgnoredUpdates()
        {
            IgnoredUpdateResponse reponse = new IgnoredUpdateResponse();
            try
            {
                if (File.Exists(_IgnoredUpdatesXmlPath))
                {
                    using (var stream = File.OpenRead(_IgnoredUpdatesXmlPath))
                    {
                        reponse = Serializer.Deserialize<IgnoredUpdateResponse>(XDocument.Load(stream).ToString());
                    }
                }
                else
                {
                    reponse = new IgnoredUpdateResponse();
                }

            }
            catch (Exception e)
            {
                reponse = new IgnoredUpdateResponse();

                logger.Logger.Log(Level.ERROR, "Exception in GetIgnoredUpdates.", e);
            }

            return reponse;
        }

        /// <summary>
        /// Merges the request into the stored list by PackageName and saves the whole list back.
        /// IsIgnored "true" adds a name that is not yet present, "false" removes it, and any other
        /// text changes nothing. Example: stored [X]; a request with X "false" and Y "true" gives
        /// [Y].
        /// </summary>
        internal IgnoredUpdateResponse SetIgnoredUpdates(SetIgnoredUpdateRequest request)
        {
            IgnoredUpdateResponse response = GetIgnoredUpdates();
            foreach (IgnoredUpdate update in request.IgnoredUpdates)
            {
                // The test is exact on both the package name and the IsIgnored text, so "True"
                // neither adds nor removes anything.
                if ((!(response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName))) && (update.IsIgnored == "true"))
                {
                    response.IgnoredUpdates.Add(update);
                }
                if ((response.IgnoredUpdates.Any(x => x.PackageName == update.PackageName)) && (update.IsIgnored == "false"))
                {
                    // The add branch keeps each name at most once, which SingleOrDefault here
                    // relies on.
                    response.IgnoredUpdates.Remove(response.IgnoredUpdates.SingleOrDefault(x => x.PackageName == update.PackageName));
                }
            }

            // The file is rewritten on every call, even when the request changed nothing.
            XDocument document = XDocument.Parse(Serializer.Serialize(response) ?? string.Empty);
            document.Save(_IgnoredUpdatesXmlPath);
            return response;
        }

        /// <summary>
        /// Method is matched case-insensitively against "restart" and "shutdown". Any other value,
        /// or a null request or Method, returns with Status unset.
        /// </summary>
        public ExitWindowsResponse DoExitWindows(ExitWindowsRequest requestXml)
        {
            ExitWindowsResponse response = new ExitWindowsResponse();

            try
            {
                if ((requestXml != null) && (requestXml.Method != null))
                {
                    if (requestXml.Method.ToLower() == "restart")
                    {
                        ExitWindows.RestartSystem();
                        response.Status = Result.Success.ToString();
                    }
                    else if (requestXml.Method.ToLower() == "shutdown")
                    {
                        ExitWindows.ShutdownSystem();
                        response.Status = Result.Success.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = Result.Failure.ToString();
                logger.Info(string.Format("Exception while handling Do-ExitWindows contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Reads sLanguage from the user's regional settings and maps it through the mapping file's
        /// Languages table to an LPS code. If that lookup throws, the ENU entry is used instead.
        /// </summary>
        private string GetCurrentUserLanguage()
        {
            Tvt.Mapping.MappingParser parser = new Tvt.Mapping.MappingParser(EnvironmentManager.MappingInterfacePath);
            string language = "en";
            // Without the registry container the lookup key stays "en".
            IContainer container = new SystemContextRegistrySystem().LoadContainer(@"HKEY_CURRENT_USER\Control Panel\International");
            if (container != null)
            {
                language = container.GetValue("sLanguage").GetValueAsString();
            }

            // The fallback lookup for "ENU" has no try of its own, so a table without that entry
            // throws to the caller.
            try
            {
                language = parser.Languages[language].LPS;
            }
            catch
            {
                language = parser.Languages["ENU"].LPS;
            }

            return language;
        }


        /// <summary>
        /// Runs a full search through PluginController and converts the found updates into
        /// UpdateInformation. On success it also stores them in the plugin database that the
        /// download, scheduler and status paths later read by package ID, records the check time
        /// and sends the check-for-updates metric. On failure it sends that metric with a failure
        /// reason. Status is the numeric value of ProgressThread.ResultStatus as text. A null
        /// request skips the search and leaves Status unset.
        /// </summary>
        public async Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Func<string, bool> intermediateResponseFunction)
        {
            UpdateInformationResponse response = new UpdateInformationResponse();

            UpdateInformation[] updateInfoList = null;



            // Login state and app version are stored on EnvironmentManager before the search, so
            // the metrics built below carry them.
            EnvironmentManager.IsLIDLoggedIn = (await EvritraAccountAgent.CheckEvritraIdLoggedOn()) ? "yes" : "no";
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion();



            Stopwatch taskDurationTimer = new Stopwatch();

            try
            {
                if (requestXml != null)
                {
                    if (requestXml.Language != null)
                    {
                        NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    }

                    // A null function keeps the previously stored callback, so background callers
                    // pass DiscardIntermediateResponse to avoid sending progress to an earlier
                    // caller.
                    if (intermediateResponseFunction != null)
                    {
                        this._getavailableupdatesdelegate = new SystemUpdateAgent.getAvailableUpdatesDelegate(intermediateResponseFunction);
                    }

                    // Cached egather data is invalidated before each search.
                    Tvsu.Egather.EgatherManager.InvalidateEgather();

                    // Both dictionaries are filled in step, one from ID to Update and one from
                    // Update to ID, and they are saved together into the plugin database.
                    Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                    Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                    // The timer covers only the search itself, and its total seconds go into the
                    // metric.
                    taskDurationTimer.Start();

                    ProgressThread.ResultStatus searchResult = await PluginController.Instance.SearchUpdates(new pluginsearchprogressDelegate(this.SystemUpdate_GetAvailableUpdateCallBack));

                    taskDurationTimer.Stop();


                    // Only SucceedInAll stores results. Every other result code takes the failure
                    // branch and leaves UpdateInfo null.
                    if (searchResult == ProgressThread.ResultStatus.SucceedInAll)
                    {
                        Update[] availableUpdate = PluginController.Instance.UpdateDetails();
                        // A null result from UpdateDetails is treated as no updates, which gives
                        // an empty UpdateInfo array rather than null.
                        availableUpdate = availableUpdate ?? new Update[0];
                        updateInfoList = new UpdateInformation[availableUpdate.Length];
                        uint index = 0;

                        foreach (Update updt in availableUpdate)
                        {
                            UpdateInformation updInfo = new UpdateInformation();

                            updInfo.PackageID = updt.Id;

                            if (updt.Detector != null && updt.Detector.CoreqUpdates != null)
                            {
                                var packageIDs = string.Empty;
                                for (int i = 0; i < updt.Detector.CoreqUpdates.Length; i++)
                                {
                                    packageIDs += updt.Detector.CoreqUpdates[i].Id + ",";
                                }
                                if (packageIDs.Length > 0)
                                {
                                    packageIDs = packageIDs.Substring(0, packageIDs.Length - 1);
                                }

                                updInfo.CoreqPackageID = packageIDs;
                            }

                            updInfo.PackageName = updt.Package.Name;

                            updInfo.PackageDesc = updt.Title;

                            updInfo.PackageVersion = updt.Package.Version;

                            updInfo.CurrentInstalledVersion = updt.Package.InstalledVersion;

                            var date = updt.Package.ReleaseDate.Date;
                            updInfo.PackageReleaseDate = date.Year + "-" + date.Month.ToString("00") + "-" + date.Day.ToString("00");

                            updInfo.PackageVendor = updt.Package.Vendor.VendorValue;

                            if (updt.Package.PackageType != null)
                            {
                                updInfo.PackageType = updt.Package.PackageType.Type.ToString();
                            }

                            if (updt.Package.Severity != null)
                            {
                                updInfo.PackageSeverity = updt.Package.Severity.Type.ToString();
                            }

                            if (updt.Package.Reboot != null)
                            {
                                updInfo.PackageRebootType = updt.Package.Reboot.Type.ToString();
                            }

                            updInfo.PackageSize = updt.DownloadSize.ToString();

                            updInfo.DiskSpaceRequired = updt.DiskSpaceNeeded.ToString();

                            updInfo.PackageTips = updt.Summary;

                            //NOTE: readme is only one
                            var listReadme = updt.GetReadmeFiles();
                            if (listReadme.Count > 0)
                            {
                                FileToDownloadBean bean = (FileToDownloadBean)listReadme[0];
                                if (bean != null)
                                {
                                    updInfo.ReadmeUrl = bean.ServerPath;
                                }
                            }

                            // As with the readme, only the first license file's server path is
                            // used, as LicenseUrl.
                            var listLicense = updt.GetLicenseFiles();
                            if (listLicense.Count > 0)
                            {
                                FileToDownloadBean bean = (FileToDownloadBean)listLicense[0];
                                if (bean != null)
                                {
                                    updInfo.LicenseUrl = bean.ServerPath;
                                }
                            }
                            // The response keeps every entry, duplicates included; only the
                            // database copy below is de-duplicated, with the first occurrence of
                            // an ID winning.
                            updateInfoList[index] = updInfo;

                            #region [DataBase]loadAvailableUpdateList
                            //load for pluginDabase,filter the same update
                            if (!AvailableupdateList.ContainsKey(updt.Id))
                            {
                                AvailableupdateList.Add(updt.Id, updt);
                                AvailableupdateListBackup.Add(updt, updt.Id);
                            }
                            #endregion
                            index++;
                        }

                        // SucceedInAll converted to its numeric value and sent as text.
                        response.Status = Convert.ToUInt32(searchResult).ToString();

                        response.UpdateInfo = updateInfoList;

                        // Compares the new offer with the install history to detect packages
                        // offered again after they were installed.
                        SendMetricOfProblematicPackage(updateInfoList);

                        #region [DataBase]SaveCheckUpdateHistory and PluginDataBase
                        //NOTE: Save PluginDataBase
                        PluginDataBase.Instance.SavePluginDatabase(AvailableupdateList, AvailableupdateListBackup);

                        //Just used for metrics
                        PluginDataBase.Instance.SaveCheckUpdateHistoy();
                        #endregion

                        #region [Metrics]ChangeSchedule
                        int updateCount = updateInfoList.Length;
                        int criticalCount = 0;
                        int recommendedCount = 0;
                        int optionalCount = 0;

                        foreach (Update updt in availableUpdate)
                        {
                            if (updt.Package.Severity != null)
                            {
                                if (updt.Package.Severity.Type == SeverityType.Critical)
                                {
                                    criticalCount++;
                                }
                                else if (updt.Package.Severity.Type == SeverityType.Recommended)
                                {
                                    recommendedCount++;
                                }
                                else if (updt.Package.Severity.Type == SeverityType.Optional)
                                {
                                    optionalCount++;
                                }
                            }
                        }

                        // The metric lists each offered update's ID and severity, along with the
                        // repository type, login state and app version.
                        var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                        checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;

                        checkForUpdatesEventTaskParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;
                        checkForUpdatesEventTaskParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;

                        var eventUpdates = new List<CheckForUpdatesEventUpdateDescrption>();
                        foreach (Update updt in availableUpdate)
                        {
                            var itemDescr = new CheckForUpdatesEventUpdateDescrption();

                            itemDescr.UpdateId = updt.Id;
                            itemDescr.UpdateSeverity = updt.Severity;

                            eventUpdates.Add(itemDescr);
                        }

                        // updateCount is the length of the response array, duplicates included.
                        NewMetricCollection.CheckForUpdates(
                           Tvsu.Util.MetricEventFactory.LaunchMode,
                           updateCount,
                           checkForUpdatesEventTaskParams,
                           taskDurationTimer.Elapsed.TotalSeconds.ToString(),
                           Tvsu.Util.MetricEventFactory.Constants.TaskResult.Success.ToString(),
                           eventUpdates);
                        #endregion [Metrics]ChangeSchedule
                    }
                    else
                    {
                        // The raw result code is reported first and may be replaced below or in
                        // the remapping at the end of the method.
                        response.Status = Convert.ToUInt32(searchResult).ToString();

                        // The metric reason reads "Failure-rc=<status in lower
                        // case>,reason=<engine message>", for example
                        // "Failure-rc=networkissues,reason=Unable to connect to the remote
                        // server".
                        string exception = PluginController.Instance.ExceptionMessage();

                        // An unreachable server reported as a CAB download error is reclassified
                        // as NetworkIssues, both in Status and in the metric reason built next.
                        if ("unable to connect to the remote server" == exception.ToLower(CultureInfo.InvariantCulture) && ProgressThread.ResultStatus.DownloadCabError == searchResult)
                        {
                            searchResult = ProgressThread.ResultStatus.NetworkIssues;
                            response.Status = Convert.ToUInt32(searchResult).ToString();
                        }

                        //candidate error code is select package and download cab
                        string logReason = MetricEventFactory.Constants.TaskResult.Failure.ToString()
                                + "-rc=" + searchResult.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exception;

                        // A user cancel still records the check time and is logged as a success,
                        // giving a reason such as "Success-rc=cancelled,reason=<engine message>".
                        if (ProgressThread.ResultStatus.Cancelled == searchResult)
                        {
                            //NOTE: Save SaveCheckUpdateHistory
                            PluginDataBase.Instance.SaveCheckUpdateHistoy();
                            logReason = MetricEventFactory.Constants.TaskResult.Success.ToString() + "-rc=" + ProgressThread.ResultStatus.Cancelled.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exception;
                        }

                        var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                        checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;

                        checkForUpdatesEventTaskParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;
                        checkForUpdatesEventTaskParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;

                        NewMetricCollection.CheckForUpdates(
                           Tvsu.Util.MetricEventFactory.LaunchMode,
                           0,
                           checkForUpdatesEventTaskParams,
                           taskDurationTimer.Elapsed.TotalSeconds.ToString(),
                           logReason, null);

                        logger.Info(string.Format("Checking for updates result info:{0}", logReason));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception reports UnknownError. The engine's own message is preferred over
                // the exception text when it is not empty.
                response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.UnknownError).ToString();

                string exception = PluginController.Instance.ExceptionMessage();
                if (string.IsNullOrEmpty(exception))
                {
                    exception = ex.Message;
                }
                string logReason = MetricEventFactory.Constants.TaskResult.Failure.ToString()
                                + "-rc=" + ProgressThread.ResultStatus.UnknownError.ToString().ToLower(CultureInfo.InvariantCulture) + ",reason=" + exception;


                var checkForUpdatesEventTaskParams = new CheckForUpdatesEventTaskParams();
                checkForUpdatesEventTaskParams.RepoType = MetricEventFactory.RepositoryType;

                checkForUpdatesEventTaskParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;
                checkForUpdatesEventTaskParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;

                NewMetricCollection.CheckForUpdates(
                            Tvsu.Util.MetricEventFactory.LaunchMode,
                            0,
                            checkForUpdatesEventTaskParams,
                            taskDurationTimer.Elapsed.TotalSeconds.ToString(),
                            logReason, null);

                logger.Info(string.Format("Exception while handling GetAvailableUpdates contract request.exception info:{0}", ex.ToString()));

            }

            // DownloadCabError and InstalledByAutoUpdate are both reported to the caller as
            // AnotherActivityInProgress, while the metrics sent above keep the original code.
            if (response != null && response.Status == Convert.ToUInt32(ProgressThread.ResultStatus.DownloadCabError).ToString())
            {
                response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.AnotherActivityInProgress).ToString();
            }

            if (response != null && response.Status == Convert.ToUInt32(ProgressThread.ResultStatus.InstalledByAutoUpdate).ToString())
            {
                response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.AnotherActivityInProgress).ToString();
            }

            return response;
        }

        /// <summary>
        /// Sends a "Repeat occurrence" exception metric for each offered update whose ID already
        /// appears in the history with Status "Installed". ProblematicUpdates.xml keeps each
        /// package from being reported more than once. The file is written back on every call, even
        /// when updates is null.
        /// </summary>
        internal void SendMetricOfProblematicPackage(UpdateInformation[] updates)
        {
            var installhistory = this.GetUpdateHistory();

            var problematicPackage = GetProblematicPackages();

            if (updates != null)
            {
                if (installhistory?.UpdateHistoryList != null)
                {
                    foreach (var update in updates)
                    {
                        // Example: update P is offered, the history has a row with PackageID P and
                        // Status "Installed", and no record with IsMetricSent for P exists, so one
                        // metric goes out and a record is added. A later search that offers P
                        // again sends nothing.
                        if (installhistory.UpdateHistoryList.Any(x => x.UpdateAttributeItemList.Any(y => y.name == "PackageID" && y.value == update.PackageID) && x.UpdateAttributeItemList.Any(y => y.name == "Status" && y.value == "Installed")))
                        {
                            if (!problematicPackage.ProblematicPackagesHistory.Any(x => x.PackageID == update.PackageID && x.IsMetricSent == true))
                            {
                                NewMetricCollection.Exception(new ExceptionEventTaskParams() { ExceptionInfo = "Repeat occurrence: " + update.PackageID });

                                problematicPackage.ProblematicPackagesHistory.Add(new ProblematicPackage() { PackageID = update.PackageID, IsMetricSent = true, Issue = "Repeat occurrence" });
                            }
                        }
                    }
                }
            }

            // Saving failures only log; the bool result is not checked here.
            SetProblematicPackages(problematicPackage);
        }



        /// <summary>
        /// Reads the history of problematic packages that were offered again after being installed.
        /// </summary>
        /// <returns>The stored problematic packages, or an empty list if none could be read.</returns>
        internal ProblematicPackages GetProblematicPackages()
        {
            ProblematicPackages problematicPackages = new ProblematicPackages();

            try
            {
                // A missing file gives an empty history, so every match found by the caller counts
                // as not yet reported.
                if (File.Exists(_SentMetricOfPackage))
                {
                    using (var stream = File.OpenRead(_SentMetricOfPackage))
                    {
                        problematicPackages = Serializer.Deserialize<ProblematicPackages>(XDocument.Load(stream).ToString());
                    }
                }
                else
                    problematicPackages = new ProblematicPackages();
            }
            catch (Exception)
            {
                problematicPackages = new ProblematicPackages();
                logger.Logger.Log(Level.ERROR, "Error reading file " + _SentMetricOfPackage);
            }

            return problematicPackages;
        }

        /// <summary>
        /// Saves the history of problematic packages.
        /// </summary>
        /// <param name="problematicPackages">The problematic packages to store.</param>
        internal bool SetProblematicPackages(ProblematicPackages problematicPackages)
        {
            // Returns false when serializing or saving fails.
            bool successful = true;

            try
            {
                // The ?? turns a null serialization into an empty string; XDocument.Parse throws
                // on that, and the catch returns false.
                XDocument document = XDocument.Parse(Serializer.Serialize(problematicPackages) ?? string.Empty);
                document.Save(_SentMetricOfPackage);
            }
            catch (Exception)
            {
                logger.Logger.Log(Level.ERROR, "Error saving the file ProblematicUpdates.xml.");
                successful = false;
            }

            return successful;
        }

        #region [Schedule]
        /// <summary>
        /// Test-and-set under thisLock: returns the previous value and claims the flag when it was
        /// free. False means the caller now owns the engine and must release it with
        /// Set_IsInstancesRunning(false). True means another run owns it, and the flag is left as
        /// it is.
        /// </summary>
        public bool Get_IsInstancesRunning()
        {
            bool IsInstanceRunning = false;
            lock (thisLock)
            {
                IsInstanceRunning = _isInstanceRunning;
                if (!_isInstanceRunning)
                {
                    _isInstanceRunning = true;
                }
            }

            return IsInstanceRunning;
        }

        /// <summary>
        /// Releases or sets the flag under the same lock. Callers pass false after finishing work
        /// they claimed.
        /// </summary>
        public void Set_IsInstancesRunning(bool val)
        {
            lock (thisLock)
            {
                _isInstanceRunning = val;
            }
        }

        /// <summary>
        /// Reads the flag without claiming it. Used where a caller only needs to know whether
        /// unloading would interrupt a run.
        /// </summary>
        public bool GetInstanceRunningValue()
        {
            lock (thisLock)
            {
                return _isInstanceRunning;
            }
        }
        /// <summary>
        /// Copies each known item name into its ref slot. A later item with the same name
        /// overwrites an earlier one. Slots with no matching item keep their incoming value, and
        /// unknown names are logged and dropped.
        /// </summary>
        private void ScheduleInfoParser(ScheduleItem[] ScheduleItemList, ref string Frequency, ref string PackageType, ref string DayOfWeek, ref string DayOfMonth, ref string UTCTimeToCheck, ref string SchedulerAbility, ref string RecommendedAutoUpdates, ref string Notify)
        {
            foreach (ScheduleItem item in ScheduleItemList)
            {
                switch (item.name)
                {
                    case "Frequency":
                        Frequency = item.value;
                        break;
                    case "PackageType":
                        PackageType = item.value;
                        break;
                    case "DayOfWeek":
                        DayOfWeek = item.value;
                        break;
                    case "DayOfMonth":
                        DayOfMonth = item.value;
                        break;
                    case "UTCTimeToCheck":
                        UTCTimeToCheck = item.value;
                        break;
                    case "SchedulerAbility":
                        SchedulerAbility = item.value;
                        break;
                    case "RecommendedAutoUpdates":
                        RecommendedAutoUpdates = item.value;
                        break;
                    case "Notify":
                        Notify = item.value;
                        break;
                    default:
                        logger.Info(string.Format("error item.name info {0}", item.name));
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the stored item list in a fixed order of seven entries: Frequency and
        /// PackageType, then DayOfMonth for Monthly or DayOfWeek otherwise, then the time, the two
        /// switches and Notify. Returns null if building fails.
        /// </summary>
        private ScheduleItem[] ScheduleItemInfoOfResponse(string Frequency, string PackageType, string DayOfWeek, string DayOfMonth, string UTCTimeToCheck, string SchedulerAbility, string RecommendedAutoUpdates, string Notify)
        {
            ScheduleItem[] response = null;

            try
            {
                ArrayList ScheduleItemarray = new ArrayList();
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "Frequency",
                    value = Frequency
                });
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "PackageType",
                    value = PackageType
                });
                if (Frequency.Equals(ScheduleFrequency.Monthly.ToString()))
                {
                    ScheduleItemarray.Add(new ScheduleItem
                    {
                        name = "DayOfMonth",
                        value = DayOfMonth
                    });
                }
                else
                {
                    ScheduleItemarray.Add(new ScheduleItem
                    {
                        name = "DayOfWeek",
                        value = DayOfWeek
                    });
                }
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "UTCTimeToCheck",
                    value = UTCTimeToCheck
                });
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "SchedulerAbility",
                    value = SchedulerAbility
                });
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "RecommendedAutoUpdates",
                    value = RecommendedAutoUpdates
                });
                ScheduleItemarray.Add(new ScheduleItem
                {
                    name = "Notify",
                    value = Notify
                });

                // ArrayList.ToArray with the element type gives a typed ScheduleItem array, so the
                // cast does not yield null.
                response = ScheduleItemarray.ToArray(typeof(ScheduleItem)) as ScheduleItem[];

            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling ScheduleItemInfoOfResponse :{0}", ex.ToString()));
            }

            return response;
        }

        /// <summary>
        /// Merges the requested schedule with the stored file and policy overrides, creates or
        /// toggles the weekly task as needed, sends a metric when the switches change, and saves
        /// the merged schedule. Fields absent from the request keep their stored values; fields
        /// absent from both get defaults or random values. With forADPolicy true, the file is
        /// written only when a switch changed.
        /// </summary>
        public ScheduleResponse SystemUpdate_SetUpdateSchedule(SetScheduleRequest requestXml, bool forADPolicy = false)
        {
            ScheduleResponse response = new ScheduleResponse();
            response.Status = Result.Failure.ToString();

            string new_Frequency = string.Empty;
            string new_PackageType = string.Empty;
            string new_DayOfWeek = string.Empty;
            string new_DayOfMonth = string.Empty;
            string new_UTCTimeToCheck = string.Empty;
            string new_SchedulerAbility = string.Empty;
            string new_RecommendedAutoUpdate = string.Empty;
            string new_Notify = string.Empty;


            string old_Frequency = string.Empty;
            string old_PackageType = string.Empty;
            string old_DayOfWeek = string.Empty;
            string old_DayOfMonth = string.Empty;
            string old_UTCTimeToCheck = string.Empty;
            string old_SchedulerAbility = string.Empty;
            string old_RecommendedAutoUpdate = string.Empty;
            string old_Notify = string.Empty;
            bool needToUpdateFile = false;

            try
            {
                if (requestXml != null)
                {
                    ScheduleInfoParser(requestXml.ScheduleleItem, ref new_Frequency, ref new_PackageType, ref new_DayOfWeek, ref new_DayOfMonth, ref new_UTCTimeToCheck, ref new_SchedulerAbility, ref new_RecommendedAutoUpdate, ref new_Notify);

                    // Group policy overrides the request. A set RecommendedUpdateEnabled fixes the
                    // recommended switch. A set CriticalUpdateEnabled fixes the scheduler switch,
                    // and a false value also forces the recommended switch OFF.
                    if (ADPolicyAgent.RecommendedUpdateEnabled != null)
                        new_RecommendedAutoUpdate = (bool)ADPolicyAgent.RecommendedUpdateEnabled ? ScheduleSwitch.ON.ToString() : ScheduleSwitch.OFF.ToString();

                    if (ADPolicyAgent.CriticalUpdateEnabled != null)
                    {
                        new_SchedulerAbility = (bool)ADPolicyAgent.CriticalUpdateEnabled ? ScheduleSwitch.ON.ToString() : ScheduleSwitch.OFF.ToString();
                        if (!(bool)ADPolicyAgent.CriticalUpdateEnabled)
                        {
                            new_RecommendedAutoUpdate = ScheduleSwitch.OFF.ToString();
                        }
                    }

                    logger.Info(string.Format("Request ScheduleInfo info: Frequency {0}, PackageType {1}, DayOfWeek {2}, DayOfMonth {3}, UTCTimeToCheck {4}, SchedulerAbility {5}, RecommendedAutoUpdates {6}, Notify {7}", new_Frequency, new_PackageType, new_DayOfWeek, new_DayOfMonth, new_UTCTimeToCheck, new_SchedulerAbility, new_RecommendedAutoUpdate, new_Notify));


                    // The stored file is read with DTDs ignored and no resolver, only to fill the
                    // old_* values. These serve as fallbacks below and for change detection.
                    if (File.Exists(_UpdateScheduleXmlPath))
                    {
                        using (var stream = File.Open(_UpdateScheduleXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var xs = new XmlReaderSettings
                            {
                                DtdProcessing = DtdProcessing.Ignore,
                                XmlResolver = null,
                                CheckCharacters = false,
                                IgnoreWhitespace = true
                            };

                            using (XmlReader reader = XmlReader.Create(stream, xs))
                            {
                                SetScheduleRequest scheduleSaveRequest = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(reader).ToString());

                                ScheduleInfoParser(scheduleSaveRequest.ScheduleleItem, ref old_Frequency, ref old_PackageType, ref old_DayOfWeek, ref old_DayOfMonth, ref old_UTCTimeToCheck, ref old_SchedulerAbility, ref old_RecommendedAutoUpdate, ref old_Notify);
                            }
                        }
                    }

                    logger.Info(string.Format("UpdateSchedule.xml ScheduleInfo info: Frequency {0}, PackageType {1}, DayOfWeek {2}, DayOfMonth {3}, UTCTimeToCheck {4}, SchedulerAbility {5}, RecommendedAutoUpdates{6}, Notify {7}", old_Frequency, old_PackageType, old_DayOfWeek, old_DayOfMonth, old_UTCTimeToCheck, old_SchedulerAbility, old_RecommendedAutoUpdate, old_Notify));



                    // One Random serves every random choice in this call.
                    Random r2 = new Random();
                    // Frequency is forced to Weekly whatever the request says, so the weekday
                    // branch below is the one that runs.
                    new_Frequency = ScheduleFrequency.Weekly.ToString();
                    bool needToCreateTask = false;
                    // Each empty field is filled from the stored value when there is one,
                    // otherwise from a default or a random value.
                    if (string.Empty == new_PackageType)
                    {
                        string packagetype = string.Empty;
                        if (string.Empty == old_PackageType)
                        {
                            packagetype = SchedulePackageType.Critical.ToString();
                        }
                        else
                        {
                            packagetype = old_PackageType;
                        }

                        new_PackageType = packagetype;
                    }

                    if (new_Frequency.Equals(ScheduleFrequency.Monthly.ToString()))
                    {
                        if (string.Empty == new_DayOfMonth)
                        {
                            string dayofmonth = string.Empty;
                            if (string.Empty == old_DayOfMonth)
                            {
                                dayofmonth = r2.Next(1, 29).ToString();
                                needToCreateTask = true;
                            }
                            else
                            {
                                dayofmonth = old_DayOfMonth;
                            }

                            new_DayOfMonth = dayofmonth;
                        }
                        new_DayOfWeek = string.Empty;
                    }
                    else
                    {
                        if (string.Empty == new_DayOfWeek)
                        {
                            string dayofweek = string.Empty;
                            if (string.Empty == old_DayOfWeek)
                            {
                                string[] weekdays = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
                                // r2.Next(1, 6) returns 1 to 5, so a newly picked day is always
                                // Monday through Friday. Picking a new day also means the weekly
                                // task must be created.
                                dayofweek = weekdays[r2.Next(1, 6)];
                                needToCreateTask = true;
                            }
                            else
                            {
                                dayofweek = old_DayOfWeek;
                            }
                            new_DayOfWeek = dayofweek;
                        }
                        new_DayOfMonth = string.Empty;
                    }

                    if (string.Empty == new_UTCTimeToCheck)
                    {
                        string utctime = string.Empty;
                        if (string.Empty == old_UTCTimeToCheck)
                        {
                            // Random time of day, zero-padded; for example, picks 7, 5 and 42 give
                            // "07:05:42". A new time also requires creating the task.
                            int h = r2.Next(0, 24);
                            int m = r2.Next(0, 60);
                            int s = r2.Next(0, 60);
                            utctime = h.ToString("00") + ":" + m.ToString("00") + ":" + s.ToString("00");
                            needToCreateTask = true;
                        }
                        else
                        {
                            utctime = old_UTCTimeToCheck;
                        }

                        new_UTCTimeToCheck = utctime;
                    }

                    // With no value in the request or the file, the scheduler switch defaults to
                    // ON; this choice alone does not create the task.
                    if (string.Empty == new_SchedulerAbility)
                    {
                        string schedulerAbility = string.Empty;
                        if (string.Empty == old_SchedulerAbility)
                        {
                            schedulerAbility = ScheduleSwitch.ON.ToString();
                        }
                        else
                        {
                            schedulerAbility = old_SchedulerAbility;
                        }

                        new_SchedulerAbility = schedulerAbility;
                    }

                    // With no stored recommended switch, it follows the scheduler switch, and the
                    // task is created. A first-time setup with the scheduler ON therefore gets
                    // Recommended ON.
                    if (string.Empty == new_RecommendedAutoUpdate)
                    {
                        if (string.Empty == old_RecommendedAutoUpdate)
                        {
                            if (ScheduleSwitch.ON.ToString() == new_SchedulerAbility)
                            {
                                new_RecommendedAutoUpdate = RecommendedSwitch.ON.ToString();
                            }
                            else
                            {
                                new_RecommendedAutoUpdate = RecommendedSwitch.OFF.ToString();
                            }

                            needToCreateTask = true;
                        }
                        else
                        {
                            new_RecommendedAutoUpdate = old_RecommendedAutoUpdate;
                        }
                    }
                    // Notify defaults to DownloadAndInstallIfNoReboot and never causes the task to
                    // be created.
                    if (string.Empty == new_Notify)
                    {
                        if (string.Empty == old_Notify)
                        {
                            new_Notify = ScheduleAction.DownloadAndInstallIfNoReboot.ToString();
                        }
                        else
                        {
                            new_Notify = old_Notify;
                        }
                    }

                    logger.Info(string.Format("Combine ScheduleInfo info: Frequency {0}, PackageType {1}, DayOfWeek {2}, DayOfMonth {3}, UTCTimeToCheck {4}, SchedulerAbility {5}, RecommendedAutoUpdates {6}, Notify {7}", new_Frequency, new_PackageType, new_DayOfWeek, new_DayOfMonth, new_UTCTimeToCheck, new_SchedulerAbility, new_RecommendedAutoUpdate, new_Notify));

                    // The merged time must split into exactly three parts on ':'. A two-part value
                    // such as "07:05" only logs and leaves Failure; non-numeric parts make
                    // Int32.Parse throw, which the catch also turns into Failure.
                    string[] utctimearray = new_UTCTimeToCheck.Trim().Split(':');
                    if (3 == utctimearray.Length)
                    {
                        int h = Int32.Parse(utctimearray[0]);
                        int m = Int32.Parse(utctimearray[1]);
                        int s = Int32.Parse(utctimearray[2]);

                        if (needToCreateTask)
                        {
                            // dt carries the chosen hour, minute and second in "s" format, and its
                            // date part is fixed. The task is created with the merged weekday.
                            DateTime dt = new DateTime(2000, 1, 1, h, m, s);

                            ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", dt.ToString("s"), new_DayOfWeek });
                        }

                        // A change in either switch toggles the task and sends a ChangeSchedule
                        // metric. needToUpdateFile also tells the AD-policy path below that a save
                        // is needed. A newly created task is not enabled or disabled when both
                        // switches are unchanged.
                        if ((old_SchedulerAbility != new_SchedulerAbility) || (old_RecommendedAutoUpdate != new_RecommendedAutoUpdate))
                        {
                            needToUpdateFile = true;
                            // OFF in any letter case disables the task; any other value enables
                            // it.
                            if (string.Compare(new_SchedulerAbility, ScheduleSwitch.OFF.ToString(), true) == 0)
                            {
                                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "DISABLE" });
                            }
                            else
                            {
                                ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "ENABLE" });
                            }

                            ChangeScheduleEventTaskParams changeScheduleEventTaskParams = new ChangeScheduleEventTaskParams();

                            if (new_SchedulerAbility.Equals(ScheduleSwitch.ON.ToString()))
                            {
                                changeScheduleEventTaskParams.CriticalAutoUpdates = MetricEventFactory.Constants.CriticalAutoUpdates.On.ToString();
                            }
                            else
                            {
                                changeScheduleEventTaskParams.CriticalAutoUpdates = MetricEventFactory.Constants.CriticalAutoUpdates.Off.ToString();
                            }

                            // Recommended ON is reported to metrics as Recommended, and OFF as
                            // Critical.
                            if (new_RecommendedAutoUpdate.Equals(RecommendedSwitch.ON.ToString()))
                            {
                                changeScheduleEventTaskParams.RecommendedAutoUpdates = MetricEventFactory.Constants.RecommendedAutoUpdates.Recommended.ToString();
                            }
                            else
                            {
                                changeScheduleEventTaskParams.RecommendedAutoUpdates = MetricEventFactory.Constants.RecommendedAutoUpdates.Critical.ToString();
                            }
                            NewMetricCollection.ChangeSchedule(changeScheduleEventTaskParams);
                        }

                        response.Status = Result.Success.ToString();
                    }
                    else
                    {
                        logger.Info(string.Format("error time info utctime Length: {0}", utctimearray.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling SetUpdateSchedule contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            if (Result.Success.ToString() == response.Status)
            {

                // Saves unless this is a policy call with no switch change, so an ordinary request
                // always saves the merged schedule and returns it.
                if (((forADPolicy) && (!needToUpdateFile)) == false)
                {
                    response.ScheduleleItem = ScheduleItemInfoOfResponse(new_Frequency, new_PackageType, new_DayOfWeek, new_DayOfMonth, new_UTCTimeToCheck, new_SchedulerAbility, new_RecommendedAutoUpdate, new_Notify);

                    XDocument document = XDocument.Parse(Serializer.Serialize(new SetScheduleRequest { ScheduleleItem = response.ScheduleleItem }));
                    document.Save(_UpdateScheduleXmlPath);
                }
            }
            else
            {
                // On failure the caller gets the values read from the file; they are all empty
                // when there was no file.
                response.ScheduleleItem = ScheduleItemInfoOfResponse(old_Frequency, old_PackageType, old_DayOfWeek, old_DayOfMonth, old_UTCTimeToCheck, old_SchedulerAbility, old_RecommendedAutoUpdate, old_Notify);
            }



            return response;
        }

        /// <summary>
        /// Reconciles the task and the file through CreateSchedule first, then returns the stored
        /// items. A missing file leaves Status at Failure.
        /// </summary>
        public ScheduleResponse SystemUpdate_GetUpdateSchedule()
        {
            ScheduleResponse response = new ScheduleResponse();
            response.Status = Result.Failure.ToString();

            try
            {
                CreateSchedule();


                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    using (var stream = File.Open(_UpdateScheduleXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var xs = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };

                        using (XmlReader reader = XmlReader.Create(stream, xs))
                        {
                            SetScheduleRequest scheduleSaveRequest = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(reader).ToString());

                            response.Status = Result.Success.ToString();

                            response.ScheduleleItem = scheduleSaveRequest.ScheduleleItem;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling GetUpdateSchedule contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }
            return response;
        }
        #endregion [Schedule]

        /// <summary>
        /// shuffle the update
        /// </summary>
        /// <param name="updatesList">updates to shuffle</param>
        /// <returns>updatesList</returns>
        private Update[] ShuffleUpdates(Update[] updatesList)
        {
            Random rd = new Random();

            List<Tvsu.Beans.Update> oldupdatelist = updatesList.ToList();

            List<Tvsu.Beans.Update> newupdatelist = new List<Tvsu.Beans.Update>();
            try
            {
                for (int i = 0; updatesList.Count() > i; i++)
                {
                    // Each step picks a random index among the remaining items and removes that
                    // item, so every item appears exactly once. Example: [A,B,C] with picks 2, 0,
                    // 0 gives [C,A,B]. If anything throws, the input order is returned.
                    int radIndex = rd.Next(0, oldupdatelist.Count());
                    newupdatelist.Add(oldupdatelist.ElementAt(radIndex));
                    oldupdatelist.RemoveAt(radIndex);
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling ShuffleUpdates(),will return old_UpDateList  .\r\n exception info:{0}", ex.ToString()));
                return updatesList;
            }

            return newupdatelist.ToArray();
        }

        /// <summary>
        /// Shuffles the list, drops updates whose coreq tree contains a forced reboot or shutdown,
        /// and keeps every update that needs neither. At most one force-type update is kept,
        /// appended last; the first one seen after shuffling is kept unless a later one is critical
        /// and it is not. Example: shuffled [F1 optional forced, N, F2 critical forced] gives [N,
        /// F2].
        /// </summary>
        private Update[] FilterUpdateByRebootType(Update[] updatesList)
        {

            List<Update> resultlist = new List<Update>();
            Update forceitem = null;

            try
            {
                if ((updatesList != null) && (updatesList.Length != 0))
                {
                    updatesList = ShuffleUpdates(updatesList);

                    foreach (Tvsu.Beans.Update temp in updatesList)
                    {
                        if ((temp.Detector != null) && (temp.Detector.CoreqUpdates != null))
                        {
                            if (IsCoreqUpdateNeedForceOperation(temp.Detector.CoreqUpdates) == false)
                            {
                                CheckUpdateWhetherSave(temp, ref resultlist, ref forceitem);
                            }
                        }
                        else
                        {
                            CheckUpdateWhetherSave(temp, ref resultlist, ref forceitem);
                        }


                    }

                    if ((forceitem != null) && (!(resultlist.Contains(forceitem))))
                    {
                        resultlist.Add(forceitem);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling FilterUpdateByRebootType.\r\n exception info:{0}", ex.ToString()));
            }

            return resultlist.ToArray();
        }

        /// <summary>
        /// Recursive: an entry with coreqs is judged only by its coreqs, and an entry without
        /// coreqs by its own reboot type. Returns true at the first Forced or ForceShutdown leaf
        /// found.
        /// </summary>
        private bool IsCoreqUpdateNeedForceOperation(Tvsu.Beans.Update[] UpdateList)
        {
            foreach (Tvsu.Beans.Update temp in UpdateList)
            {
                if ((temp.Detector != null) && (temp.Detector.CoreqUpdates != null))
                {
                    if (IsCoreqUpdateNeedForceOperation(temp.Detector.CoreqUpdates) == true)
                    {
                        return true;
                    }
                }
                else
                if ((temp.Package.Reboot != null) &&
                    ((temp.Package.Reboot.Type == RebootType.Forced) || (temp.Package.Reboot.Type == RebootType.ForceShutdown)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for an update whose own reboot type is Forced or ForceShutdown; its coreqs are not
        /// looked at.
        /// </summary>
        private bool IsUpdateNeedForceOperation(Tvsu.Beans.Update upd)
        {
            if ((upd.Package.Reboot != null) &&
                    ((upd.Package.Reboot.Type == RebootType.Forced) || (upd.Package.Reboot.Type == RebootType.ForceShutdown)))
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Non-force updates go straight to the result. The first force-type update is held in
        /// forceitem, and only a critical update replaces a holder that is not critical.
        /// </summary>
        private void CheckUpdateWhetherSave(Tvsu.Beans.Update up, ref List<Tvsu.Beans.Update> resultlist, ref Tvsu.Beans.Update forceitem)
        {
            if (IsUpdateNeedForceOperation(up) == false)
            {
                resultlist.Add(up);
                return;
            }

            if (forceitem == null)
            {
                forceitem = up;
                return;
            }


            if ((forceitem.Package.Severity.Type != SeverityType.Critical) && (up.Package.Severity.Type == SeverityType.Critical))
            {
                forceitem = up;
            }
        }

        /// <summary>
        /// Consumes the scheduler trigger in the Scheduler registry key. A start value of 1 or 2
        /// returns true and is reset to 0, so each trigger runs once. With
        /// needToSetFirstTimeSchedulerFlag, value 2 also marks this as the first scheduler run. A
        /// missing key or any other value returns false, and errors log and return false.
        /// </summary>
        public bool IsStartScheduler(bool needToSetFirstTimeSchedulerFlag = false)
        {
            bool retval = false;
            try
            {
                RegistryKey regeditKey;
                // On 64-bit Windows the Wow6432Node path is opened explicitly, which is the same
                // key a 32-bit process is redirected to.
                if (Environment.Is64BitOperatingSystem)
                {
                    regeditKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Evritra\SystemUpdatePlugin\Scheduler", true);
                }
                else
                {
                    regeditKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\SystemUpdatePlugin\Scheduler", true);
                }

                if (regeditKey != null)
                {
                    // The cast expects a DWORD; a value of another registry type throws and ends
                    // in the catch.
                    if (((int)regeditKey.GetValue("start", 0)) == 1 || ((int)regeditKey.GetValue("start", 0)) == 2)
                    {
                        if (needToSetFirstTimeSchedulerFlag && ((int)regeditKey.GetValue("start", 0)) == 2)
                        {
                            EnvironmentManager.IsFirstTimeScheduler = true;
                        }

                        regeditKey.SetValue("start", 0, RegistryValueKind.DWord);
                        retval = true;
                    }
                    regeditKey.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling IsStartScheduler.regeditKey is \r\n exception info:{0}", ex.ToString()));
            }

            return retval;
        }

        /// <summary>
        /// Callback for background runs with no broker waiting. It drops each progress message and
        /// reports it as handled.
        /// </summary>
        private bool DiscardIntermediateResponse(string responseXml)
        {
            return true;
        }

        /// <summary>
        /// Scheduler trigger path. It unloads if the app is missing, and runs only when
        /// IsStartScheduler consumes a trigger and the instance flag can be claimed. Pending
        /// task-list work is resumed before the scheduled check starts. The finally call clears any
        /// trigger written during the run, so that trigger is not run again.
        /// </summary>
        public async Task OnRegistryChangeEvent()
        {
            logger.Info("OnRegistryChangeEvent() Start");

            try
            {
                if (!IsVantageInstalled())
                {
                    logger.Info("OnRegistryChangeEvent Vantage not installed!");
                    Set_IsInstancesRunning(false);
                    UnloadPlugin();
                    return;
                }

                if (!IsStartScheduler(needToSetFirstTimeSchedulerFlag: true))
                {
                    return;
                }

                // Returning here leaves the flag with its current owner, so it is not released at
                // the end of this method.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("OnRegistryChangeEvent instances is running!");
                    return;
                }

                // Scheduler runs are recorded as automatic launches for metrics.
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Auto.ToString();
                await CheckUpdateTasklist();
                await ExecuteSchedulerUpdate();
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling OnRegistryChangeEvent \r\n exception info:{0}", ex.ToString()));
            } finally
            {
                IsStartScheduler(needToSetFirstTimeSchedulerFlag: false);
            }

            Set_IsInstancesRunning(false);
            UnloadPlugin();
        }

        /// <summary>
        /// Reads the stored schedule and, unless the scheduler switch is OFF, runs a search and
        /// installs the selected updates. Items missing from the file keep the defaults: scheduler
        /// ON, package type Critical, recommended ON. Nothing happens when the file is missing.
        /// </summary>
        public async Task ExecuteSchedulerUpdate()
        {
            try
            {
                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    XElement xelement = XElement.Load(_UpdateScheduleXmlPath);
                    string schedulerAbility = ScheduleSwitch.ON.ToString();
                    string packagetype = SchedulePackageType.Critical.ToString();
                    string action = ScheduleAction.DownloadAndInstallIfNoReboot.ToString();
                    string RecommendedAutoUpdates = RecommendedSwitch.ON.ToString();
                    foreach (ScheduleItem scheduleItem in (Serializer.Deserialize<SetScheduleRequest>(xelement.ToString()).ScheduleleItem))
                    {
                        switch (scheduleItem.name)
                        {
                            case "PackageType":
                                packagetype = scheduleItem.value;
                                break;
                            case "Notify":
                                action = scheduleItem.value;
                                break;
                            case "SchedulerAbility":
                                schedulerAbility = scheduleItem.value;
                                break;
                            case "RecommendedAutoUpdates":
                                RecommendedAutoUpdates = scheduleItem.value;
                                break;
                            default:
                                break;
                        }
                    }



                    // The stored switch is upper-cased before comparing, so "off" also stops the
                    // run.
                    if (schedulerAbility.ToUpper() != ScheduleSwitch.OFF.ToString())
                    {
                        logger.Info("Scheduler start to get available updates");

                        UpdateInformationRequest updateInformationReq = new UpdateInformationRequest();
                        updateInformationReq.Language = GetCurrentUserLanguage();
                        // The task list is created before the search using the first-time flag.
                        // The flag is then cleared so that only this run is treated as the first.
                        initupdatetasklist.CreatUpateTaskListBeforeSchedulerSearch(EnvironmentManager.IsFirstTimeScheduler);

                        EnvironmentManager.IsFirstTimeScheduler = false;

                        UpdateInformationResponse updateInformationRes = await SystemUpdate_GetAvailableUpdates(updateInformationReq, new Func<string, bool>(DiscardIntermediateResponse));

                        bool hasupdate = false;
                        if (((updateInformationRes.UpdateInfo != null) && (updateInformationRes.UpdateInfo.Length != 0)))
                        {
                            ArrayList updatelist = new ArrayList();
                            foreach (var item in updateInformationRes.UpdateInfo)
                            {
                                // Critical updates are always selected. Recommended severity is
                                // selected when the package type is CriticalAndRecommended.
                                // Otherwise, outside the first scheduler run and with the
                                // recommended switch ON, updates whose package type and severity
                                // are both Recommended are selected. Example: a first run with
                                // package type Critical selects only critical updates.
                                if ((item.PackageSeverity == SeverityType.Critical.ToString()) ||
                                    ((item.PackageSeverity == SeverityType.Recommended.ToString()) && (packagetype == SchedulePackageType.CriticalAndRecommended.ToString())))
                                {
                                    updatelist.Add(item.PackageID);
                                }
                                else if (!(initupdatetasklist.IsFirstTimeScheduler()))
                                {
                                    if ((RecommendedAutoUpdates.ToUpper() == RecommendedSwitch.ON.ToString()) &&
                                        (item.PackageType != null) &&
                                        (item.PackageType == PackageType.Recommended.ToString()) &&
                                        (item.PackageSeverity == SeverityType.Recommended.ToString()))
                                    {
                                        updatelist.Add(item.PackageID);
                                    }
                                }
                            }

                            if (updatelist.Count > 0)
                            {
                                // Ordering can drop IDs for being ignored or unknown, so an empty
                                // ordered list leaves hasupdate false and the stage goes to Idle
                                // below.
                                string[] downloadinstalllist = OrderBeforeSchedulerDownloadAndInstall(updatelist);
                                if ((downloadinstalllist != null) && (downloadinstalllist.Length != 0))
                                {
                                    hasupdate = true;
                                    logger.Info("Scheduler start to download and install updates");
                                    await DownloadAndInstallAction(downloadinstalllist);
                                }
                            }
                        }
                        if (!hasupdate)
                        {
                            //do not set idle stage if a suspend happened
                            if (!EnvironmentManager.Instance.IsSystemSuspend)
                            {
                                initupdatetasklist.SetUpdateTaskStage(UpdateTaskStage.Idle);
                            }
                            else
                            {
                                logger.Info("NO need to chanage the status to idle because system is suspending");
                            }
                            
                        }
                        logger.Info("Scheduler complete");
                    }
                }
            }

            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling OnRegistryChangeEvent \r\n exception info:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Turns selected package IDs into an install order. IDs missing from the plugin database
        /// are dropped. Critical updates are kept even when ignored; other updates are dropped when
        /// their package name is in the ignored list. The ordered list seeds the task list, entries
        /// the orderer left out are marked Abandon, and the ordered package IDs are returned. An
        /// exception before the last loop returns an empty array.
        /// </summary>
        public string[] OrderBeforeSchedulerDownloadAndInstall(ArrayList updatelist)
        {
            ArrayList resultlist = new ArrayList();
            try
            {
                logger.Info("OrderBeforeSchedulerDownloadAndInstall begin");
                Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref AvailableupdateListBackup);

                ArrayList DownloadAndInstallUpdateList = new ArrayList();

                IgnoredUpdateResponse ignoredUpdate = GetIgnoredUpdates();

                foreach (string packageid in updatelist)
                {
                    if (AvailableupdateList.ContainsKey(packageid))
                    {
                        if (AvailableupdateList[packageid].Package.Severity.Type == SeverityType.Critical)
                        {
                            DownloadAndInstallUpdateList.Add(AvailableupdateList[packageid]);
                        }
                        else if (!ignoredUpdate.IgnoredUpdates.Any(x => x.PackageName == AvailableupdateList[packageid].Package.Name))
                        {
                            DownloadAndInstallUpdateList.Add(AvailableupdateList[packageid]);
                        }
                    }
                }

                Update[] installUpdateList = DownloadAndInstallUpdateList.ToArray(typeof(Update)) as Update[];
                // RefreshUpdateTaskListAfterOrder marks as Abandon any update that this ordering
                // leaves out.
                Update[] installOrderUpdateList = new OrderOfInstallProcessor().ProcessUpdates(installUpdateList);

                UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(installOrderUpdateList);
                RefreshUpdateTaskListAfterOrder(installUpdateList, installOrderUpdateList);

                foreach (Update updt in installOrderUpdateList)
                {
                    resultlist.Add(updt.Package.Id);
                }

            }
            catch (Exception ex)
            {
                logger.Info("OrderBeforeSchedulerDownloadAndInstall exception: " + ex.ToString());
            }

            return resultlist.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Installs updates that need no forced reboot first, without asking, and then handles the
        /// rest behind a message box. Reboot-delayed packages get their dedicated prompt only when
        /// the app supports them; otherwise they go through the generic prompt together with the
        /// forced ones.
        /// </summary>
        public async Task DownloadAndInstallAction(string[] updatelist)
        {
            try
            {
                bool hasRebootDelayed = false;
                bool hasForceReboot = false;
                bool hasRestartUpdate = false;
                string[] normalupdatelist = null;
                Dictionary<string, Update> AvailableupdateList = SeparateListByRebootType(updatelist, ref normalupdatelist, ref hasRebootDelayed, ref hasForceReboot, ref hasRestartUpdate);

                if (normalupdatelist != null && normalupdatelist.Length != 0)
                {
                    logger.Info("Start to download and install normal updates");
                    await DownloadAndInstallUpdatesByList(normalupdatelist);
                }

                List<string> forceupdatearray = new List<string>();
                // Every ID not in the normal list counts as forced here, including reboot-delayed
                // packages and IDs the plugin database does not know.
                foreach (string id in updatelist)
                {
                    if (!normalupdatelist.Contains(id))
                    {
                        forceupdatearray.Add(id);
                    }
                }
                string[] forcedupdatelist = forceupdatearray.ToArray();

                //reboot-delayed packages need a Vantage version that supports them.
                if (hasRebootDelayed && IsVantageSupportRebootDelayed())
                {
                    if (IsContinueAfterPopNotifyRebootDelayedMessageBox(forcedupdatelist, AvailableupdateList))
                    {
                        //need to filter out reboot-delayed packages if AC adapter is not plugged in.
                        forcedupdatelist = FilterRebootDelayedPackageIfNoACadapter(forcedupdatelist, AvailableupdateList);

                        // The app is activated with this protocol URI before the remaining
                        // installs start.
                        LaunchVantageWithParameter("evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus");

                        if (forcedupdatelist != null && forcedupdatelist.Length != 0)
                        {
                            await DownloadAndInstallUpdatesByList(forcedupdatelist);
                        }
                    }
                    else
                    {
                        logger.Info("User cancelled installation");
                        foreach (var id in forcedupdatelist)
                        {
                            // Each cancelled package returns to NotStarted with its installer path
                            // cleaned and gets a cancel metric; CheckAndNotify runs once after the
                            // loop.
                            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(id, UpdateTaskStatus.NotStarted, isCleanInstallerPath: true);
                            RecordMetricsForRebootDelayedInstallation(id, "false", MetricEventFactory.Constants.TaskResult.Cancelled.ToString(), "Cancelled-BeforeInstallationOfRebootDelayedPackagesUserCancelled", AvailableupdateList);
                        }
                        UpateTaskListDataBase.Instance.CheckAndNotify();
                    }
                }
                //normal reboot packages.
                else if (forcedupdatelist != null && forcedupdatelist.Length != 0)
                {
                    logger.Info("Start to download and install force reboot or force shutdown updates");
                    // Forced packages are installed only after OK. Cancel returns them to
                    // NotStarted, and CheckAndNotify then runs once.
                    if (IsContinueAfterPopNotifyMessageBox(hasRestartUpdate, forcedupdatelist, AvailableupdateList))
                    {
                        await DownloadAndInstallUpdatesByList(forcedupdatelist);
                    }
                    else
                    {
                        foreach (var id in forcedupdatelist)
                        {
                            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(id, UpdateTaskStatus.NotStarted, isCleanInstallerPath: true);
                        }
                        UpateTaskListDataBase.Instance.CheckAndNotify();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("DownloadAndInstallAction exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// On battery, or whenever the power line is not reported Online, removes reboot-delayed
        /// packages and, recursively, their child updates from the list, marking them
        /// QueuedForInstall. On AC power the list is returned unchanged. Example: [D delayed with
        /// child C, C, N forced] on battery gives [N].
        /// </summary>
        private string[] FilterRebootDelayedPackageIfNoACadapter(string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            var installPackageID = forcedupdatelist.ToList();
            var ignoreList = new List<string>();

            if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online)
            {
                var filteredList = new List<string>();

                foreach (var id in forcedupdatelist)
                {
                    var updt = availableupdateList[id];
                    if (updt != null && updt.Package.Reboot.Type == RebootType.RebootDelayed)
                    {
                        ProcessACNotPluggedIgnoreUpdate(updt, ignoreList, forcedupdatelist, availableupdateList);
                    }
                }

                foreach (var id in forcedupdatelist)
                {
                    if (!ignoreList.Contains(id))
                    {
                        filteredList.Add(id);
                    }
                }

                installPackageID = filteredList;
            }

            return installPackageID.ToArray();
        }

        /// <summary>
        /// Marks one update as skipped and then recurses into its child updates. LoadUpdateDetector
        /// is called first so that Detector is filled. Each child's ID is looked up in
        /// availableupdateList for its metric.
        /// </summary>
        private void ProcessACNotPluggedIgnoreUpdate(Update updt, List<string> ignoreList, string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            logger.Info("Ignore to install reboot delayed package due to AC adapter not plugged in:" + updt.Id);
            ignoreList.Add(updt.Id);

            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(updt.Id, UpdateTaskStatus.QueuedForInstall, isCleanInstallerPath: true);

            RecordMetricsForRebootDelayedInstallation(updt.Id, "false", MetricEventFactory.Constants.TaskResult.Cancelled.ToString(), "Cancelled-ACAdapterNotPluggedIn", availableupdateList);

            updt.LoadUpdateDetector();
            if (updt.Detector != null && updt.Detector.ChildUpdates != null)
            {
                foreach (var item in updt.Detector.ChildUpdates)
                {
                    ProcessACNotPluggedIgnoreUpdate(item, ignoreList, forcedupdatelist, availableupdateList);
                }
            }
        }

        private bool IsVantageSupportRebootDelayed()
        {
            var supportRebootDelayPackage = false;
            var vantageVersion = string.Empty;
            try
            {
                vantageVersion = GetCurrentVantageVersion();
                var packageVersionReference = Version.Parse("4.15.0.0");
                if (!string.IsNullOrEmpty(vantageVersion) && Version.Parse(vantageVersion.Replace(",", ".")).CompareTo(packageVersionReference) > 0)
                {
                    supportRebootDelayPackage = true;
                }
            }
            catch (Exception)
            {
            }

            logger.Info("Vantage " + (supportRebootDelayPackage ? "support" : "not support") + " reboot delayed packages");
            return supportRebootDelayPackage;
        }

        /// <summary>
        /// Sends an InstallUpdate metric for a reboot-delayed package that was not installed, with
        /// the caller's result and reason. An empty detected version is reported as OldVersion "0".
        /// PrivLevel is set only when the administrator check function is available.
        /// </summary>
        private static void RecordMetricsForRebootDelayedInstallation(string packageid, string installerExecuted, string result, string reason, Dictionary<string, Update> availableUpdateList)
        {
            InstallUpdateEventTaskParams installUpdateEventTaskParams = new InstallUpdateEventTaskParams();
            installUpdateEventTaskParams.InstallerExecuted = installerExecuted;
            installUpdateEventTaskParams.VantageVersion = Tvsu.Environment.EnvironmentManager.CurrentUapVersion;
            installUpdateEventTaskParams.IsPreloadedSystem = Tvsu.Environment.EnvironmentManager.IsPreloadSystem;
            installUpdateEventTaskParams.RepoType = MetricEventFactory.RepositoryType;
            installUpdateEventTaskParams.IsLoggedIn = Tvsu.Environment.EnvironmentManager.IsLIDLoggedIn;

            Update update = availableUpdateList[packageid];
            installUpdateEventTaskParams.UpdateId = update.Package.Id;
            installUpdateEventTaskParams.UpdateName = update.Title;
            installUpdateEventTaskParams.UpdateSeverity = update.Package.Severity.Type.ToString();
            var strDetectVersion = update.GetDetectVersion();
            installUpdateEventTaskParams.OldVersion = string.Empty == strDetectVersion ? "0" : strDetectVersion;
            installUpdateEventTaskParams.NewVersion = update.Package.Version;
            if (null != DllImportWrapper.IsCurrentLoggedUserAdministratorFunc)
            {
                installUpdateEventTaskParams.PrivLevel = DllImportWrapper.IsCurrentLoggedUserAdministratorFunc()
                    ? MetricEventFactory.Constants.PrivLevel.Admin.ToString()
                    : MetricEventFactory.Constants.PrivLevel.StandardUser.ToString();
            }

            NewMetricCollection.InstallUpdate(MetricEventFactory.LaunchMode,
                     installUpdateEventTaskParams,
                     "0", result, reason);
        }

        /// <summary>
        /// Use this method to launch Vantage if it's not running, use UpdateCallback to provide update to Vantage UI when Vantage is running.
        /// </summary>
        private uint LaunchVantageWithParameter(string param)
        {
            uint process_id = 0;

            // Activation happens while impersonating the logged-on user, when that hook is set.
            // The stable package is preferred over the beta one, and process_id stays 0 when
            // neither is installed.
            if (null != DllImportWrapper.StartImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }

            var packageLocator = new PackageLocator();
            var currentUapPackages = packageLocator.GetInstalledPackagesByFmailyName(UAP_FAMILYNAME);
            if (currentUapPackages != null)
            {
                // The ID passed is the package family name followed by "!App", which is the app
                // user model ID form used for activation.
                ApplicationActivationHelper.ActivateApplication(@"E046963F.EvritraCompanion_k1h2ywk1493x8!App", param, ActivateOptions.NoErrorUI | ActivateOptions.NoSplashScreen, ref process_id);
            }
            else
            {
                var currentBetaUapPackages = packageLocator.GetInstalledPackagesByFmailyName(UAP_FAMILYNAME_BETA);
                if (currentBetaUapPackages != null)
                {
                    ApplicationActivationHelper.ActivateApplication(@"E046963F.EvritraCompanionBeta_k1h2ywk1493x8!App", param, ActivateOptions.NoErrorUI | ActivateOptions.NoSplashScreen, ref process_id);
                }
            }

            if (null != DllImportWrapper.StopImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }

            return process_id;
        }

        /// <summary>
        /// Asks Yes/No about an immediate restart, with message text built from timeOut. Returns
        /// true only for Yes, which MessageBox reports as 6 (IDYES). The title changes to the older
        /// app name when the installed version is below the reference; parsing errors keep the
        /// default title.
        /// </summary>
        public bool IsContinueToRebootSystem(int timeOut)
        {
            bool retval = false;
            string detail = NotificationManager.GetForceRebootMessage(timeOut);

            var currentApp = "Evritra Vantage";
            var packageVersion = string.Empty;
            try
            {
                packageVersion = GetCurrentVantageVersion();
                var packageVersionReference = Version.Parse("4.8.92.0");
                if (!string.IsNullOrEmpty(packageVersion) && Version.Parse(packageVersion.Replace(",", ".")).CompareTo(packageVersionReference) < 0)
                {
                    currentApp = "Evritra Companion";
                }
            }
            catch (Exception)
            {
            }

            if (null != DllImportWrapper.StartImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
            // MessageBox blocks this thread until the user answers, and the call runs between the
            // start and stop impersonation hooks.
            int val = MessageBox(IntPtr.Zero, detail,
                currentApp, MB_YESNO | MB_ICONWARNING | MB_DEFAULT_DESKTOP_ONLY);
            if (null != DllImportWrapper.StopImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }

            if (val == 6)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Wraps the IDs as DownloadAndInstall items and runs them through
        /// SystemUpdate_DownloadAndInstallUpdates with progress discarded. Starts DelayedRestart on
        /// a pool task when any successfully installed package is reboot-delayed.
        /// </summary>
        public async Task DownloadAndInstallUpdatesByList(string[] updatelist)
        {
            try
            {
                if ((null != updatelist) && (updatelist.Length > 0))
                {
                    ArrayList itemlist = new ArrayList();

                    foreach (string updateinfo in updatelist)
                    {
                        Item item = new Item();
                        item.PackageID = updateinfo;

                        item.action = DownloadInstallAciton.DownloadAndInstall.ToString();

                        itemlist.Add(item);
                    }

                    DownloadAndInstallRequest downloadandinstallReq = new DownloadAndInstallRequest();
                    downloadandinstallReq.UpdateItem = itemlist.ToArray(typeof(Item)) as Item[];

                    DownloadAndInstallResponse response = await SystemUpdate_DownloadAndInstallUpdates(downloadandinstallReq, new Func<string, bool>(DiscardIntermediateResponse));

                    bool needDelayedRestart = false;

                    if ((response.UpdateResultItem != null) && (response.UpdateResultItem.Length != 0))
                    {
                        Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                        Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                        PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref AvailableupdateListBackup);

                        foreach (ResultItem result in response.UpdateResultItem)
                        {
                            // Each result ID is read with the indexer, so it has to be in the
                            // plugin database that the request was built from.
                            if (AvailableupdateList[result.PackageID].Package.Reboot.Type == RebootType.RebootDelayed
                                && result.actionResult == DownloadInstallResult.Success.ToString())
                            {
                                needDelayedRestart = true;
                                break;
                            }
                        }

                    }

                    if (needDelayedRestart)
                    {
                        // Set before the task starts so that UnloadPlugin already refuses to
                        // unload while the restart is pending.
                        _isDelayedRestartRunning = true;
                        Task.Factory.StartNew(new Action(DelayedRestart));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling DownloadAndInstallUpdates contract request.\r\n{0}\r\n exception info:{1}"
                    , updatelist, ex.ToString()));
            }
        }

        /// <summary>
        /// Shows a restart prompt while a five-minute timer (300000 ms) runs. The timer restarts
        /// Windows when it elapses, even if the prompt is still open. Yes restarts immediately, and
        /// No waits out the five minutes. Both the timer and the end of this method clear
        /// _isDelayedRestartRunning.
        /// </summary>
        private void DelayedRestart()
        {
            var restartTimer = new System.Timers.Timer(300000d) { Enabled = true };
            restartTimer.Elapsed += (sender, e) =>
            {
                ExitWindows.RestartSystem();
                _isDelayedRestartRunning = false;
            };

            if (IsContinueToRebootSystem(Constants.REBOOT_TIMEOUT))
            {
                ExitWindows.RestartSystem();
            }
            else
            {
                Task.Delay(300000).Wait();
            }

            _isDelayedRestartRunning = false;
        }

        /// <summary>
        /// OK/Cancel prompt about installing the forced updates; returns true only for OK, which
        /// MessageBox reports as 1 (IDOK). hasRestartUpdate and the package list are passed on to
        /// the message builder. The title is chosen as in IsContinueToRebootSystem.
        /// </summary>
        public bool IsContinueAfterPopNotifyMessageBox(bool hasRestartUpdate, string[] updatelist, Dictionary<string, Update> AvailableupdateList)
        {
            bool retval = false;
            string detail = NotificationManager.GetUpdateRebootMessage(hasRestartUpdate, updatelist, AvailableupdateList);

            var currentApp = "Evritra Vantage";
            var packageVersion = string.Empty;
            try
            {
                packageVersion = GetCurrentVantageVersion();
                var packageVersionReference = Version.Parse("4.8.92.0");
                if (!string.IsNullOrEmpty(packageVersion) && Version.Parse(packageVersion.Replace(",", ".")).CompareTo(packageVersionReference) < 0)
                {
                    currentApp = "Evritra Companion";
                }
            }
            catch (Exception)
            {
            }

            if (null != DllImportWrapper.StartImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
            int val = MessageBox(IntPtr.Zero, detail,
                currentApp, MB_OKCANCEL | MB_ICONWARNING | MB_DEFAULT_DESKTOP_ONLY);
            if (null != DllImportWrapper.StopImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }

            if (val == 1)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Same OK/Cancel flow for reboot-delayed packages, with the message built by
        /// GetInstallRebootDelayedUpdateMessage. Only OK (1) continues.
        /// </summary>
        private bool IsContinueAfterPopNotifyRebootDelayedMessageBox(string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            var retval = false;
            var detail = NotificationManager.GetInstallRebootDelayedUpdateMessage(forcedupdatelist, availableupdateList);

            var currentApp = "Evritra Vantage";
            var packageVersion = string.Empty;
            try
            {
                packageVersion = GetCurrentVantageVersion();
                var packageVersionReference = Version.Parse("4.8.92.0");
                if (!string.IsNullOrEmpty(packageVersion) && Version.Parse(packageVersion.Replace(",", ".")).CompareTo(packageVersionReference) < 0)
                {
                    currentApp = "Evritra Companion";
                }
            }
            catch (Exception)
            {
            }

            if (null != DllImportWrapper.StartImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }
            var val = MessageBox(IntPtr.Zero, detail,
                currentApp, MB_OKCANCEL | MB_ICONWARNING | MB_DEFAULT_DESKTOP_ONLY);
            if (null != DllImportWrapper.StopImpersonateLoggedOnUserFunc)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }

            if (val == 1)
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Network-change trigger. It calls only CheckUpdateTasklist, so a scheduled check runs
        /// here only when the stored stage is scheduler. When offline, it unloads only if no run
        /// owns the flag, and it leaves the flag untouched.
        /// </summary>
        public async Task OnNetworkStatusChangedEvent()
        {
            try
            {
                if (!IsVantageInstalled())
                {
                    logger.Info("OnRegistryChangeEvent Vantage not installed!");
                    Set_IsInstancesRunning(false);
                    UnloadPlugin();
                    return;
                }

                if (!IsInternetConnected())
                {
                    if (GetInstanceRunningValue() == false)
                    {
                        UnloadPlugin();
                    }
                    return;
                }

                // A true result means another run owns the engine, so this handler returns without
                // releasing the flag or unloading.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("OnNetworkStatusChangedEvent instances is running!");
                    return;
                }

                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Auto.ToString();
                await CheckUpdateTasklist();
            }
            catch (Exception ex)
            {
                logger.Info("OnNetworkStatusChangedEvent Exception: " + ex.ToString());
            }

            Set_IsInstancesRunning(false);
            UnloadPlugin();
        }

        /// <summary>
        /// Same flow as OnNetworkStatusChangedEvent, triggered at user login, with an extra log
        /// line when offline.
        /// </summary>
        public async Task OnUserLoginEvent()
        {
            try
            {
                if (!IsVantageInstalled())
                {
                    logger.Info("OnRegistryChangeEvent Vantage not installed!");
                    Set_IsInstancesRunning(false);
                    UnloadPlugin();
                    return;
                }

                if (!IsInternetConnected())
                {
                    logger.Info("OnUserLoginEvent internet is not connected!");
                    if (GetInstanceRunningValue() == false)
                    {
                        UnloadPlugin();
                    }
                    return;
                }

                if (Get_IsInstancesRunning())
                {
                    logger.Info("userloginaction instances is running!");
                    return;
                }

                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Auto.ToString();
                await CheckUpdateTasklist();
            }
            catch (Exception ex)
            {
                logger.Info("userloginaction Exception: " + ex.ToString());
            }
            Set_IsInstancesRunning(false);
            UnloadPlugin();
        }

        /// <summary>
        /// Resumes work according to the stored stage. During a download or install stage it
        /// refreshes the pending IDs and installs them again, or deletes the task list when none
        /// are pending. During scheduler it runs the scheduled check again. PluginDataBaseFilished
        /// becomes Idle, and other stages do nothing. Callers are expected to hold the instance
        /// flag while it runs.
        /// </summary>
        public async Task CheckUpdateTasklist()
        {
            try
            {
                string stage = initupdatetasklist.GetUpdateTaskStage();
                logger.Info("CheckUpdateTasklist get stage is " + stage);

                if ((UpdateTaskStage.DownLoadingPluginDataBase.ToString() == stage)
                   || (UpdateTaskStage.Installing.ToString() == stage))
                {
                    string[] taskPendingUpdateList = initupdatetasklist.GetTaskPendingUpdateList();
                    if (taskPendingUpdateList == null || taskPendingUpdateList.Length == 0)
                    {
                        initupdatetasklist.DeleteUpdateTaskList();
                        return;
                    }
                    // The refresh may repeat the search and abandon IDs that are no longer
                    // offered, so an empty result skips installing.
                    string[] refreshedPendingUpdateList = await GetRefreshedPendingUpdateList(taskPendingUpdateList);
                    if (refreshedPendingUpdateList != null && refreshedPendingUpdateList.Length != 0)
                    {
                        await DownloadAndInstallAction(refreshedPendingUpdateList);
                    }
                }
                else if (UpdateTaskStage.scheduler.ToString() == stage)
                {
                    await ExecuteSchedulerUpdate();
                }
                else if (UpdateTaskStage.PluginDataBaseFilished.ToString() == stage)
                {
                    initupdatetasklist.SetUpdateTaskStage(UpdateTaskStage.Idle);
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: CheckUpdateTasklist " + ex.Message);
            }
        }

        /// <summary>
        /// Splits pending IDs by the reboot type stored in the plugin database and returns that
        /// database for later lookups. No reboot info or an ordinary reboot type goes to
        /// normalupdatelist. Forced and ForceShutdown set hasForceReboot, and RebootDelayed sets
        /// hasRebootDelayed. Unknown IDs go nowhere. On failure normalupdatelist stays null.
        /// </summary>
        public Dictionary<string, Update> SeparateListByRebootType(string[] pendinglist, ref string[] normalupdatelist, ref bool hasRebootDelayed, ref bool hasForceReboot, ref bool hasRestartUpdate)
        {
            Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
            Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();
            hasRebootDelayed = false;
            hasForceReboot = false;
            hasRestartUpdate = false;
            normalupdatelist = null;

            try
            {
                var resetOnce = false;
                PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref AvailableupdateListBackup);

                ArrayList normallist = new ArrayList();
                ArrayList forcelist = new ArrayList();
                foreach (string pendingPackageid in pendinglist)
                {
                    if (AvailableupdateList.ContainsKey(pendingPackageid))
                    {
                        Update updt = AvailableupdateList[pendingPackageid];
                        if (updt.Package.Reboot != null)
                        {
                            if (((RebootType.Forced == updt.Package.Reboot.Type) ||
                            (RebootType.ForceShutdown == updt.Package.Reboot.Type)))
                            {
                                hasForceReboot = true;
                                // hasRestartUpdate reflects only the first force-type package:
                                // [Forced, ForceShutdown] sets it, but [ForceShutdown, Forced]
                                // does not.
                                if ((RebootType.Forced == updt.Package.Reboot.Type) && !resetOnce)
                                {
                                    hasRestartUpdate = true; //FOR Restart Message
                                }
                                resetOnce = true;
                            }
                            else if (updt.Package.Reboot != null && RebootType.RebootDelayed == updt.Package.Reboot.Type)
                            {
                                hasRebootDelayed = true;
                            }
                            else
                            {
                                normallist.Add(pendingPackageid);
                            } 
                        }
                        else
                        {
                            normallist.Add(pendingPackageid);
                        }
                    }
                }

                normalupdatelist = normallist.ToArray(typeof(string)) as string[];
            }
            catch (Exception ex)
            {
                logger.Info("SeparateListByRebootType exception: " + ex.Message);
            }

            return AvailableupdateList;
        }

        /// <summary>
        /// Builds the status reply: the stage, the plugin version and, while progress reporting is
        /// on, one progress block, the package item list and the check-for-updates result.
        /// StatusCode is SucceedInAll unless an exception occurs, which makes it NotReady.
        /// </summary>
        public SystemUpdateStatusResponse ConstructSystemUpdateStatusResponse(PROGRESS_TYPE progresstype,
            string Percentage,
            SearchProgressResponse searchprogress,
            DownloadProgressResponse downloadprogress,
            InstallProgressResponse installprogress
            )
        {
            SystemUpdateStatusResponse systemupdateprogress = new SystemUpdateStatusResponse();
            systemupdateprogress.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.SucceedInAll).ToString();
            try
            {
                string stage = initupdatetasklist.GetUpdateTaskStage();

                // PluginDataBaseFilished is reported as Idle; every other stage name is passed
                // through as stored.
                if (UpdateTaskStage.PluginDataBaseFilished.ToString() == stage)
                {
                    systemupdateprogress.status = UpdateTaskStage.Idle.ToString();
                }
                else
                {
                    systemupdateprogress.status = stage;
                }

                // The plugin version is read from RalroTia.dll in the folder of this assembly. A
                // missing file leaves pluginVersion unset.
                string DLLPath = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location) + "\\RalroTia.dll";

                if (File.Exists(DLLPath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(DLLPath);
                    systemupdateprogress.pluginVersion = versionInfo.ProductMajorPart
                        + "." + versionInfo.ProductMinorPart
                        + "." + versionInfo.ProductBuildPart
                        + "." + versionInfo.ProductPrivatePart;
                }

                if (_IsReportProgress)
                {
                    switch (progresstype)
                    {
                        case PROGRESS_TYPE.SearchProgress:
                            {
                                if (searchprogress != null)
                                {
                                    SearchProgress searchprogresstemp = new SearchProgress();
                                    searchprogresstemp.CurrentStep = searchprogress.CurrentStep.ToString();
                                    searchprogresstemp.ProgressinPercentage = Percentage;
                                    systemupdateprogress.searchprogress = searchprogresstemp;
                                }
                            }
                            break;
                        case PROGRESS_TYPE.DownloadProgress:
                            {
                                if (downloadprogress != null)
                                {
                                    DownloadProgress downloadprogresstemp = new DownloadProgress();
                                    downloadprogresstemp.DownloadedSize = downloadprogress.DownloadSize;
                                    downloadprogresstemp.TotalSize = downloadprogress.TotalSize;
                                    downloadprogresstemp.ProgressinPercentage = Percentage;
                                    systemupdateprogress.downloadprogress = downloadprogresstemp;
                                }
                            }
                            break;
                        case PROGRESS_TYPE.InstallProgress:
                            {
                                if (installprogress != null)
                                {
                                    InstallProgress installprogresstemp = new InstallProgress();
                                    installprogresstemp.CurrentlyInstallPackageID = installprogress.PackageID;
                                    installprogresstemp.InstalledpackagesNumber = installprogress.DownloadNumber;
                                    installprogresstemp.PendingInstallPackagesNumber = installprogress.TotalNumber;
                                    installprogresstemp.ProgressinPercentage = Percentage;
                                    systemupdateprogress.installprogress = installprogresstemp;
                                }
                            }
                            break;
                        default:
                            break;
                    }

                    // Item indices count only packages found in the plugin database, so they run
                    // from 0 without gaps even when status entries are skipped.
                    if (PROGRESS_TYPE.None != progresstype)
                    {
                        UpdateStatusItem[] updatestatuslist = initupdatetasklist.GetUpdateStatusList();

                        if (updatestatuslist != null)
                        {
                            Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                            Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                            PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref AvailableupdateListBackup);
                            int itemindex = 0;

                            ArrayList ItemListArray = new ArrayList();
                            foreach (UpdateStatusItem temp in updatestatuslist)
                            {
                                if (AvailableupdateList.ContainsKey(temp.PackageID))
                                {
                                    PackageItem item = new PackageItem();
                                    item.PackageItemIndex = itemindex.ToString();
                                    item.PackageID = temp.PackageID;
                                    item.PackageState = UpateTaskListDataBase.GetStatusStringForResponse(temp.Status);

                                    Update upd = AvailableupdateList[temp.PackageID];
                                    item.PackageDisplayName = upd.Title;

                                    item.PackageVersion = upd.Package.Version;
                                    if (upd.Package.Severity != null)
                                    {
                                        item.PackageType = upd.Package.Severity.Type.ToString();
                                    }

                                    if (upd.Package.Reboot != null)
                                    {
                                        item.PackageRebootType = upd.Package.Reboot.Type.ToString();
                                    }

                                    ItemListArray.Add(item);
                                    itemindex++;
                                }
                            }

                            systemupdateprogress.itemlist = ItemListArray.ToArray(typeof(PackageItem)) as PackageItem[];
                        }
                    }

                    systemupdateprogress.checkforupdatesresult = initupdatetasklist.GetCheckForUpdatesResult();
                }
            }
            catch (Exception ex)
            {
                systemupdateprogress.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.NotReady).ToString();
                logger.Info("Exception: ConstructSystemUpdateStatusResponse " + ex.Message);
            }

            return systemupdateprogress;
        }

        /// <summary>
        /// When the task list asks for a refresh, repeats the search and keeps each pending ID that
        /// is still offered, once; the rest are marked Abandon. Example: pending [A,B,A] with a
        /// search offering [A,C] gives [A] and abandons B. A search with no results gives an empty
        /// list and abandons nothing. Without a refresh, or after an exception, the input list is
        /// returned.
        /// </summary>
        private async Task<string[]> GetRefreshedPendingUpdateList(string[] tempPendingList)
        {
            string[] pendingList = tempPendingList;

            try
            {
                if (initupdatetasklist.NeedToRefreshUpdateList())
                {
                    ArrayList arrayPendingList = new ArrayList(tempPendingList);
                    ArrayList newPendingList = new ArrayList();

                    UpdateInformationRequest ParameterRequest = new UpdateInformationRequest
                    {
                        Language = "en"
                    };

                    UpdateInformationResponse availableres = await SystemUpdate_GetAvailableUpdates(ParameterRequest, new Func<string, bool>(DiscardIntermediateResponse));

                    if (availableres.UpdateInfo != null && availableres.UpdateInfo.Length != 0)
                    {
                        foreach (string id in arrayPendingList)
                        {
                            bool matchFound = false;

                            foreach (UpdateInformation info in availableres.UpdateInfo)
                            {
                                if (id == info.PackageID)
                                {
                                    matchFound = true;
                                    break;
                                }
                            }

                            if (!matchFound)
                            {
                                initupdatetasklist.ChangeUpdateTaskStatus(id, UpdateTaskStatus.Abandon, isCleanInstallerPath: false);
                            }
                            else if (!newPendingList.Contains(id))
                            {
                                newPendingList.Add(id);
                            }
                        }
                    }

                    pendingList = newPendingList.ToArray(typeof(string)) as string[];
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: GetRefreshedPendingUpdateList " + e.Message);
            }

            return pendingList;

        }

        /// <summary>
        /// Applies directory permissions, then checks them on the GeneralDownload folder under the
        /// plugin's data folder.
        /// </summary>
        public void CheckDirectoryPermission()
        {
            Tvt.Util.Utilities.SetDirectoryPermission();
            Tvt.Util.Utilities.CheckDirectoryPermission(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                string.Format("Evritra\\ImController\\SystemPluginData\\RalroTia\\GeneralDownload")));
        }

        /// <summary>
        /// Keeps the weekly task and UpdateSchedule.xml consistent. If the weekly task exists, the
        /// legacy task is removed and the file is refreshed from the task's next run time and
        /// enabled state. If it does not exist, any file is deleted, the registry trigger is reset,
        /// and a new task and a default file are created. Failures only log.
        /// </summary>
        public void CreateSchedule()
        {
            try
            {
                string exePath = ConfigScheduledTask.ConfigScheduledTask.GetAppDataFolder();
                if (!Directory.Exists(exePath))
                {
                    Tvt.Util.Utilities.SetDirectoryPermission();
                }
                if (Tool_Schedule.IsExists(_ScheduleWeeklyTaskName, _ScheduleTaskPath))
                {
                    if (Tool_Schedule.IsExists(_ScheduleTaskName, _ScheduleTaskPath))
                    {
                        ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "DELETE_LEGACY_TASKS" });
                    }
                    if (!File.Exists(_UpdateScheduleXmlPath))
                    {
                        logger.Info(string.Format("ScheduleFile isn't exist , ScheduleTask is exist ,Use ScheduleTask " +
                            " ScheduleFile"));
                    }
                    else
                    {
                        logger.Info(string.Format("ScheduleFile is exist , ScheduleTask is exist ,Use ScheduleTask " +
                            " create ScheduleFile"));
                    }

                    TaskScheduler.IRegisteredTaskCollection allTask = Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (allTask == null)
                    {
                        return;
                    }
                    for (int i = 1; i <= allTask.Count; i++)
                    {
                        TaskScheduler.IRegisteredTask task = allTask[i];
                        if (task.Name.Equals(_ScheduleWeeklyTaskName))
                        {
                            // The task's next run time supplies the weekday and HH:mm:ss, and
                            // Enabled supplies ON or OFF; UpdateScheduleXml writes them only if
                            // they differ from the file.
                            DateTime dt = task.NextRunTime;
                            string dateTime = dt.Hour.ToString("00") + ":" + dt.Minute.ToString("00") +
                                              ":" + dt.Second.ToString("00");
                            string schedulerAbility = task.Enabled ? ScheduleSwitch.ON.ToString() : ScheduleSwitch.OFF.ToString();
                            UpdateScheduleXml(dt.DayOfWeek.ToString(), string.Empty, dateTime, schedulerAbility);
                            break;
                        }
                    }
                }
                else
                {
                    bool isScheduleFileFound = false;
                    if (File.Exists(_UpdateScheduleXmlPath))
                    {
                        logger.Info(string.Format("ScheduleFile is exist , ScheduleTask isn't exist ,Use ScheduleFile" +
                            " create ScheduleTask"));
                        // Deleting the file makes the new task and the new file agree; the old
                        // file's settings are not carried over.
                        File.Delete(_UpdateScheduleXmlPath);
                        isScheduleFileFound = true;
                    }
                    else
                    {
                        logger.Info(string.Format("ScheduleFile isn't exist , ScheduleTask isn't exist ,Random create ScheduleTask " +
                            " and ScheduleFile"));
                    }

                    try
                    {
                        RegistryKey regeditKey = null;
                        if (Environment.Is64BitOperatingSystem)
                        {
                            regeditKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\Evritra\\"
                                        + "SystemUpdatePlugin\\Scheduler");
                        }
                        else
                        {
                            regeditKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\"
                                        + "SystemUpdatePlugin\\Scheduler");
                        }

                        if (regeditKey != null)
                        {
                            // Resetting start to 0 means no scheduler trigger is left pending for
                            // IsStartScheduler.
                            regeditKey.SetValue("start", 0, RegistryValueKind.DWord);
                        }
                    }
                    catch (Exception)
                    {
                        logger.Info(
                            string.Format(
                                "SOFTWARE.Wow6432Node.Evritra.SystemUpdatePlugin.Scheduler  RegistryKey"));
                    }
                    DateTime dt1 = DateTime.Now;
                    DayOfWeek day = dt1.DayOfWeek;

                    // The first run day is the next weekday: Friday and Saturday jump to Monday,
                    // and every other day moves one ahead, so Sunday gives Monday and Thursday
                    // gives Friday.
                    day = day == DayOfWeek.Friday ? DayOfWeek.Monday
                          : day == DayOfWeek.Saturday ? DayOfWeek.Monday : day + 1;

                    Random r = new Random();
                    // The hour is random in 9 to 17, while the minute and second come from the
                    // current time. Example: on Friday at 14:23:07, a picked hour of 11 gives
                    // Monday at 11:23:07.
                    int rh = r.Next(9, 18);
                    int rm = dt1.Minute;
                    int rs = dt1.Second;
                    DateTime dt2 = new DateTime(2000, 1, 1, rh, rm, rs);

                    ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEWEEK", dt2.ToString("s"), day.ToString() });

                    string dateTime1 = rh.ToString("00") + ":" + rm.ToString("00") + ":" + rs.ToString("00");

                    SetScheduleRequest setupdatescheduleReq = new SetScheduleRequest();
                    setupdatescheduleReq.ScheduleleItem = ScheduleItemInfoOfResponse(ScheduleFrequency.Weekly.ToString(),
                        SchedulePackageType.Critical.ToString(), day.ToString(), string.Empty, dateTime1,
                        ScheduleSwitch.ON.ToString(), RecommendedSwitch.ON.ToString(), ScheduleAction.DownloadAndInstallIfNoReboot.ToString());

                    XDocument document = XDocument.Parse(Serializer.Serialize(setupdatescheduleReq));
                    document.Save(_UpdateScheduleXmlPath);

                    // CREATEONCE is requested only when there was no earlier schedule file.
                    if (!isScheduleFileFound)
                    {
                        ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "CREATEONCE" });
                    }

                    // If the legacy task still exists after creation, it is removed so that only
                    // the weekly task remains.
                    if ((Tool_Schedule.IsExists(_ScheduleWeeklyTaskName, _ScheduleTaskPath)
                        && Tool_Schedule.IsExists(_ScheduleTaskName, _ScheduleTaskPath)))
                    {
                        ConfigScheduledTask.ConfigScheduledTask.Execute(new[] { "DELETE_LEGACY_TASKS" });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling CreateSchedule exception info:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Copies the task's weekday, time and enabled state into UpdateSchedule.xml, keeping the
        /// stored package type, recommended switch and Notify, or their defaults. Returns early
        /// when the weekday, time or ability is empty, or when the file already matches and its
        /// other fields are filled.
        /// </summary>
        public void UpdateScheduleXml(string DayOfWeekSch, string DayOfMonthSch,
            string UTCTimeToCheckSch, string SchedulerAbilitySch)
        {
            string new_Frequency = string.Empty;
            string new_PackageType = string.Empty;
            string new_DayOfWeek = string.Empty;
            string new_DayOfMonth = string.Empty;
            string new_UTCTimeToCheck = string.Empty;
            string new_SchedulerAbility = string.Empty;

            string old_Frequency = string.Empty;
            string old_PackageType = string.Empty;
            string old_DayOfWeek = string.Empty;
            string old_DayOfMonth = string.Empty;
            string old_UTCTimeToCheck = string.Empty;
            string old_SchedulerAbility = string.Empty;

            string old_RecommendedAutoUpdate = string.Empty;
            string old_Notify = string.Empty;

            string new_RecommendedAutoUpdate = string.Empty;
            string new_Notify = string.Empty;

            try
            {
                logger.Info(string.Format("Task ScheduleInfo info: DayOfWeekSch {0}, DayOfMonthSch {1}, UTCTimeToCheck {2}, SchedulerAbility" +
                            " {3}", DayOfWeekSch, DayOfMonthSch, UTCTimeToCheckSch, SchedulerAbilitySch));
                if (string.Empty == DayOfWeekSch || string.Empty == UTCTimeToCheckSch || string.Empty == SchedulerAbilitySch)
                {
                    return;
                }

                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    using (var stream = File.Open(_UpdateScheduleXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var xs = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };

                        using (XmlReader reader = XmlReader.Create(stream, xs))
                        {
                            SetScheduleRequest scheduleSaveRequest = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(reader).ToString());

                            ScheduleInfoParser(scheduleSaveRequest.ScheduleleItem, ref old_Frequency, ref old_PackageType, ref old_DayOfWeek, ref old_DayOfMonth, ref old_UTCTimeToCheck, ref old_SchedulerAbility, ref old_RecommendedAutoUpdate, ref old_Notify);

                            // All conditions must hold to skip the write, so a stored Monthly
                            // schedule or a missing Notify value forces a rewrite.
                            if ((ScheduleFrequency.Weekly.ToString() == old_Frequency) &&
                                (string.Empty != old_PackageType) && (DayOfWeekSch == old_DayOfWeek) &&
                                (string.Empty == old_DayOfMonth) && (UTCTimeToCheckSch == old_UTCTimeToCheck) &&
                                (SchedulerAbilitySch == old_SchedulerAbility) && (string.Empty != old_RecommendedAutoUpdate) &&
                                (string.Empty != old_Notify))
                            {
                                logger.Info(string.Format("Settings in UpdateSchedule.xml is same with task, not need to update"));
                                return;
                            }
                        }
                    }
                }

                logger.Info(string.Format("UpdateSchedule.xml ScheduleInfo info: Frequency {0}, PackageType {1}, DayOfWeek {2}, DayOfMonth {3}, UTCTimeToCheck {4}, SchedulerAbility" +
                                " {5}, RecommendedAutoUpdates {6}, Notify {7}", old_Frequency, old_PackageType, old_DayOfWeek, old_DayOfMonth, old_UTCTimeToCheck, old_SchedulerAbility, old_RecommendedAutoUpdate, old_Notify));

                new_Frequency = ScheduleFrequency.Weekly.ToString();
                if (string.Empty == old_PackageType)
                {
                    new_PackageType = SchedulePackageType.Critical.ToString();
                }
                else
                {
                    new_PackageType = old_PackageType;
                }
                if (new_Frequency.Equals(ScheduleFrequency.Monthly.ToString()))
                {
                    new_DayOfMonth = DayOfMonthSch;
                    new_DayOfWeek = string.Empty;
                }
                else
                {
                    new_DayOfWeek = DayOfWeekSch;
                    new_DayOfMonth = string.Empty;
                }
                new_UTCTimeToCheck = UTCTimeToCheckSch;
                new_SchedulerAbility = SchedulerAbilitySch;

                // With no stored recommended switch, it follows the ability: ON gives ON and OFF
                // gives OFF.
                if (string.Empty == old_RecommendedAutoUpdate)
                {
                    if (ScheduleSwitch.ON.ToString() == SchedulerAbilitySch)
                    {
                        new_RecommendedAutoUpdate = RecommendedSwitch.ON.ToString();
                    }
                    else
                    {
                        new_RecommendedAutoUpdate = RecommendedSwitch.OFF.ToString();
                    }
                }
                else
                {
                    new_RecommendedAutoUpdate = old_RecommendedAutoUpdate;
                }
                if (string.Empty == old_Notify)
                {
                    new_Notify = ScheduleAction.DownloadAndInstallIfNoReboot.ToString();
                }
                else
                {
                    new_Notify = old_Notify;
                }
                logger.Info(string.Format("Combine ScheduleInfo info: Frequency {0}, PackageType {1}, DayOfWeek {2}, DayOfMonth {3}, UTCTimeToCheck {4}," +
                        " SchedulerAbility {5}, RecommendedAutoUpdates {6}, Notify {7}", new_Frequency, new_PackageType, new_DayOfWeek, new_DayOfMonth, new_UTCTimeToCheck, new_SchedulerAbility, new_RecommendedAutoUpdate, new_Notify));

                ScheduleItem[] ScheduleItemList = ScheduleItemInfoOfResponse(new_Frequency, new_PackageType, new_DayOfWeek,
                        new_DayOfMonth, new_UTCTimeToCheck, new_SchedulerAbility, new_RecommendedAutoUpdate, new_Notify);
                XDocument document = XDocument.Parse(Serializer.Serialize(new SetScheduleRequest { ScheduleleItem = ScheduleItemList }));
                document.Save(_UpdateScheduleXmlPath);

            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling UpdateScheduleXml exception info:{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Do-DownloadAndInstallUpdates
        /// </summary>
        /// <param name="requestXml"></param>
        /// <returns></returns>
        public async Task<DownloadAndInstallResponse> SystemUpdate_DownloadAndInstallUpdates(DownloadAndInstallRequest requestXml, Func<string, bool> intermediateResponseFunction)
        {
            // Splits the requested items by action into three lists of database updates, runs them
            // through StartDownLoadAndInstall, and maps each resulting status to an actionResult.
            // Requested IDs have to come from the last search, because only entries in the plugin
            // database are used; other IDs are logged and skipped.
            DownloadAndInstallResponse response = new DownloadAndInstallResponse();

            //initialize the information from IMBroker 
            EnvironmentManager.IsLIDLoggedIn = (await EvritraAccountAgent.CheckEvritraIdLoggedOn()) ? "yes" : "no";
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion();
            // The preload state depends only on whether that log file exists.
            EnvironmentManager.IsPreloadSystem = File.Exists(@"C:\Windows\modules.log") ? "yes" : "no";

            //handle response data

            try
            {
                Tvsu.Engine.DataBase.bClear = false;

                if (intermediateResponseFunction != null)
                {
                    // Stored for SystemUpdate_DownloaderAndInstallCallBack; with a null function,
                    // the earlier callback stays in place.
                    _downloadandinstalldelegate = new downloadAndinstallDelegate(intermediateResponseFunction);
                }


                if (requestXml != null)
                {
                    ArrayList DownloadOnlyArray = new ArrayList();
                    ArrayList InstallOnlyArray = new ArrayList();
                    ArrayList DownloadAndInstallArray = new ArrayList();

                    Update[] DownloadOnlyList = null;
                    Update[] InstallOnlyList = null;
                    Update[] DownloadAndInstallList = null;

                    Dictionary<string, Update> AvailableupdateList = new Dictionary<string, Update>();
                    Dictionary<Update, string> AvailableupdateListBackup = new Dictionary<Update, string>();

                    PluginDataBase.Instance.GetPluginDataBase(ref AvailableupdateList, ref AvailableupdateListBackup);
                    for (int k = 0, j = requestXml.UpdateItem.Length; k < j; k++)
                    {
                        string PackageIDtemp = requestXml.UpdateItem[k].PackageID.Trim();
                        string actiontemp = requestXml.UpdateItem[k].action.Trim();

                        if (PackageIDtemp != string.Empty && actiontemp != string.Empty)
                        {
                            // Actions are matched by exact enum name, so differently cased text
                            // falls through to the log-only branch.
                            if (actiontemp.Equals(DownloadInstallAciton.DownloadOnly.ToString()))
                            {
                                if (AvailableupdateList.ContainsKey(PackageIDtemp))
                                {
                                    DownloadOnlyArray.Add(AvailableupdateList[PackageIDtemp]);
                                }
                                else
                                {
                                    logger.Info(string.Format("AvailableupdateList is not containskey DownloadOnlyList PackageID:{0}",
                                       PackageIDtemp));
                                }
                            }
                            else if (actiontemp.Equals(DownloadInstallAciton.InstallOnly.ToString()))
                            {
                                if (AvailableupdateList.ContainsKey(PackageIDtemp))
                                {
                                    InstallOnlyArray.Add(AvailableupdateList[PackageIDtemp]);
                                }
                                else
                                {
                                    logger.Info(string.Format("AvailableupdateList is not containskey InstallOnlyArray PackageID:{0}",
                                       PackageIDtemp));
                                }
                            }
                            else if (actiontemp.Equals(DownloadInstallAciton.DownloadAndInstall.ToString()))
                            {
                                if (AvailableupdateList.ContainsKey(PackageIDtemp))
                                {
                                    DownloadAndInstallArray.Add(AvailableupdateList[PackageIDtemp]);
                                }
                                else
                                {
                                    logger.Info(string.Format("AvailableupdateList is not containskey DownloadAndInstallArray PackageID:{0}",
                                       PackageIDtemp));
                                }
                            }
                            else
                            {
                                logger.Info(string.Format("have not found action:{0}", actiontemp));
                            }
                        }
                    }

                    DownloadOnlyList = DownloadOnlyArray.ToArray(typeof(Update)) as Update[];
                    InstallOnlyList = InstallOnlyArray.ToArray(typeof(Update)) as Update[];
                    DownloadAndInstallList = DownloadAndInstallArray.ToArray(typeof(Update)) as Update[];

                    LogDownloadAndInstallUpdatesInfo(DownloadOnlyList, InstallOnlyList, DownloadAndInstallList);

                    // Only the download-and-install list seeds the task list, and that is the list
                    // CheckUpdateTasklist can resume after an interruption.
                    UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(DownloadAndInstallList);

                    Update[] UpdateResult = await StartDownLoadAndInstall(DownloadOnlyList, InstallOnlyList, DownloadAndInstallList);

                    if (UpdateResult != null)
                    {
                        // Status is SucceedInAll whenever the engine returned a list, even if some
                        // packages failed; the per-package results carry those failures. Any
                        // status other than the three mapped leaves actionResult null.
                        response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.SucceedInAll).ToString();

                        List<ResultItem> resulttempList = new List<ResultItem>();
                        foreach (Update temp in UpdateResult)
                        {
                            ResultItem resulttemp = new ResultItem();
                            resulttemp.PackageID = temp.Id;
                            switch (temp.Status)
                            {
                                case UpdateStatus.Installed: { resulttemp.actionResult = DownloadInstallResult.Success.ToString(); break; }
                                case UpdateStatus.DownloadFailed: { resulttemp.actionResult = DownloadInstallResult.DownloadFailed.ToString(); break; }
                                case UpdateStatus.InstallFailed: { resulttemp.actionResult = DownloadInstallResult.InstallFailed.ToString(); break; }
                                default:
                                    logger.Info(string.Format("haven't found status:{0}", temp.Status));
                                    break;
                            }

                            resulttempList.Add(resulttemp);
                        }

                        response.UpdateResultItem = resulttempList.ToArray();
                    }
                    else
                    {
                        // A null result from StartDownLoadAndInstall is reported as UnknownError,
                        // with no result items.
                        response.Status = Convert.ToUInt32(ProgressThread.ResultStatus.UnknownError).ToString();
                        logger.Info(string.Format("Exception StartDownLoadAndInstall"));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling DownloadAndInstallUpdates contract request.\r\n{0}" +
                   "\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            return response;
        }
        private void LogUpdates(string messageString, Update[] installedList)
        {
            // Nothing is logged for a null or empty list.
            if ((null != installedList) && (installedList.Length > 0))
            {
                logger.Info(string.Format("{0} list:\r\nlength: {1}\r\n{2}", messageString, installedList.Length, GetUpdateListAsString(installedList)));
            }
        }

        /// <summary>
        /// Marks as Abandon the packages the orderer dropped: all of them when OrderList is null,
        /// the missing IDs when OrderList is shorter, and none when the lengths are equal or
        /// OrderList is longer. Example: [A,B,C] ordered to [C,A] abandons B.
        /// </summary>
        private void RefreshUpdateTaskListAfterOrder(Update[] DownloadAndInstallList, Update[] OrderList)
        {
            try
            {
                ArrayList itemlist = new ArrayList();
                if (DownloadAndInstallList != null)
                {
                    if (OrderList != null)
                    {
                        if (DownloadAndInstallList.Length > OrderList.Length)
                        {
                            foreach (Tvsu.Beans.Update temp1 in DownloadAndInstallList)
                            {
                                bool exist = false;
                                foreach (Tvsu.Beans.Update temp2 in OrderList)
                                {
                                    if (temp1.Package.Id == temp2.Package.Id)
                                    {
                                        exist = true;
                                        break;
                                    }
                                }
                                if (!exist)
                                {
                                    itemlist.Add(temp1);
                                }
                            }
                        }
                    }
                    else
                    {
                        itemlist.AddRange(DownloadAndInstallList);
                    }
                }


                if (itemlist.Count > 0)
                {
                    Update[] result = itemlist.ToArray(typeof(Update)) as Update[];

                    foreach (Update temp in result)
                    {
                        initupdatetasklist.ChangeUpdateTaskStatus(temp.Package.Id, UpdateTaskStatus.Abandon, isCleanInstallerPath: false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception RefreshUpdateTaskListAfterOrder :" + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a control command to PluginController and echoes its type and result.
        /// CancelSearch always reports Success and resets the stage and the flag. CancelDownload
        /// resets them only on success. InstallCancel releases the flag whatever the result. Pause,
        /// resume and CloseUI change no state here. Unknown types return without a controlreturn.
        /// </summary>
        public ControlUpdateResponse SystemUpdate_ControlUpdateProgress(ControlUpdateRequest requestXml)
        {
            ControlUpdateResponse response = new ControlUpdateResponse();

            try
            {
                if (requestXml != null)
                {

                    ControlReturn tempcontrol = new ControlReturn();
                    bool success = false;
                    switch (requestXml.control.type)
                    {
                        case "CancelSearch":
                            {
                                PluginController.Instance.Cancel("Search");

                                tempcontrol.type = "CancelSearch";
                                tempcontrol.Status = Result.Success.ToString();
                                response.controlreturn = tempcontrol;
                                initupdatetasklist.SetUpdateTaskStage(UpdateTaskStage.Idle);
                                Set_IsInstancesRunning(false);
                            }
                            break;
                        case "PauseDownload":
                            {
                                success = PluginController.Instance.PauseDownload();
                                tempcontrol.type = "PauseDownload";
                                tempcontrol.Status = (success) ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = tempcontrol;
                            }
                            break;
                        case "ResumeDownload":
                            {
                                success = PluginController.Instance.ResumeDownload();
                                tempcontrol.type = "ResumeDownload";
                                tempcontrol.Status = (success) ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = tempcontrol;
                            }
                            break;
                        case "CancelDownload":
                            {
                                success = PluginController.Instance.Cancel("Download");
                                tempcontrol.type = "CancelDownload";
                                tempcontrol.Status = (success) ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = tempcontrol;
                                if (success)
                                {
                                    initupdatetasklist.SetUpdateTaskStage(UpdateTaskStage.Idle);
                                    Set_IsInstancesRunning(false);
                                }
                            }
                            break;
                        case "InstallCancel":
                            {
                                success = PluginController.Instance.Cancel("Install");
                                tempcontrol.type = "InstallCancel";
                                tempcontrol.Status = (success) ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = tempcontrol;
                                Set_IsInstancesRunning(false);
                            }
                            break;
                        case "CloseUI":
                            {
                                success = PluginController.Instance.Cancel("CloseUI");
                                tempcontrol.type = "CloseUI";
                                tempcontrol.Status = (success) ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = tempcontrol;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling ControlUpdateProgress contract request.\r\n{0}" +
                   "\r\n exception info:{1}", requestXml, ex.ToString()));
            }
            return response;
        }



        #region event callback
        /// <summary>
        /// On suspend, cancels a running download or search and releases the instance flag. A
        /// running install is left alone and only noted in IsSuspendWhenInstall, which makes
        /// HandleResumeEvent skip its work.
        /// </summary>
        public void HandleSuspendEvent()
        {
            try
            {
                logger.Info("HandleSuspendEvent");
                string stage = initupdatetasklist.GetUpdateTaskStage();
                logger.Info("HandleSuspendEvent - current stage is " + stage);

                EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                EnvironmentManager.Instance.IsSystemSuspend = true;
                EnvironmentManager.Instance.IsSystemResume = false;

                if (UpdateTaskStage.DownLoadingPluginDataBase.ToString() == stage)
                {
                    PluginController.Instance.Cancel("Download");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.scheduler.ToString() == stage)
                {
                    PluginController.Instance.Cancel("Search");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.Installing.ToString() == stage)
                {
                    EnvironmentManager.Instance.IsSuspendWhenInstall = true;
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleSuspendEvent " + e.Message);
            }
        }

        /// <summary>
        /// After resume, waits 5 seconds if the app is running or 2 minutes otherwise, then claims
        /// the flag and resumes the task list. When an install was interrupted by the suspend, it
        /// returns at once without releasing the flag or unloading.
        /// </summary>
        public async void HandleResumeEvent()
        {
            try
            {
                EnvironmentManager.Instance.IsSystemSuspend = false;
                EnvironmentManager.Instance.IsSystemResume = true;
                EnvironmentManager.Instance.ResumeDateTime = DateTime.Now;
                logger.Info("HandleResumeEvent");


                //Install update will set this flag, do nothing
                if (EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    return;
                }

                if (IsVantageRunning() || Tools.IsVantage3Running())
                {
                    await Task.Delay(5 * 1000);
                }
                else
                {
                    await Task.Delay(2 * 60 * 1000);
                }

                // A true result means another run already owns the engine; this handler then
                // returns without touching the flag.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("HandleResumeEvent - Instances is running!");
                    return;
                }

                // An existing launch mode is kept, and only an empty one is set to Auto.
                if (string.IsNullOrEmpty(MetricEventFactory.LaunchMode))
                {
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Auto.ToString();
                }
                await CheckUpdateTasklist();
            }
            catch (Exception e)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleResumeEvent " + e.Message);
            }

            logger.Info("HandleResumeEvent - Set IsInstancesRunning as false");
            Set_IsInstancesRunning(false);

            UnloadPlugin();

        }

        /// <summary>
        /// Returns true only when PluginManager was asked to unload. Unloading is refused while
        /// another contract request is running or a delayed restart is pending. forContract decides
        /// whether the instance flag or a running app blocks it.
        /// </summary>
        public bool UnloadPlugin(bool forContract = false)
        {
            try
            {
                var isThirdRequestRunning = ContractAgent.CheckThirdRequestRunning();
                if (isThirdRequestRunning)
                {
                    return false;
                }

                if (_isDelayedRestartRunning)
                {
                    logger.Info("The delayed restart is running, not to unload plugin");
                    return false;
                }

                // HandleResumeEvent will delay 2 minutes before Unload, then if no vantage process running, Unload plugin
                // the plugin must not unload immediately while the screen is off, otherwise vantage can't run normally
                // So separate the condition for HandleResumeEvent and ControlUpdateProgress events
                if (forContract)
                {
                    if (GetInstanceRunningValue() == true)
                    {
                        return false;
                    }
                }
                else
                {
                    if (IsVantageRunning() || Tools.IsVantage3Running())
                    {
                        return false;
                    }
                }

                logger.Info("Unload SystemUpdatePlugin");
                logger.Info(string.Format("CheckThirdRequestRunning: {0}", isThirdRequestRunning));
                PluginManager.GetInstance().UnloadPlugin();
                return true;
            }
            catch (Exception e)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when any process with this name exists; an error counts as not running.
        /// </summary>
        private bool IsVantageRunning()
        {
            try
            {
                Process[] myProcesses = Process.GetProcessesByName("Evritra.Discovery");
                if ((myProcesses != null) && (myProcesses.Length >= 1))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// A simulated version set on EnvironmentManager takes precedence. Otherwise the installed
        /// package's version is returned, or "" when the package is absent or the lookup fails.
        /// </summary>
        private string GetCurrentUWPVersion(string familyName)
        {
            if (!string.IsNullOrEmpty(EnvironmentManager.Instance.SimulatedUapVersion))
            {
                return EnvironmentManager.Instance.SimulatedUapVersion;
            }

            string ret = "";

            try
            {
                var packageLocator = new PackageLocator();
                var package = packageLocator.GetInstalledPackagesByFmailyName(familyName);

                if (package != null)
                {
                    ret = package.AppVersion.ToString();
                }
            }
            catch (Exception e)
            {
                Evritra.Modern.Utilities.Services.Logging.Logger.Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity.Error, "Failed to get " + familyName + " version," + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Tries the stable package first and falls back to beta only when the stable one yields no
        /// version.
        /// </summary>
        private string GetCurrentVantageVersion()
        {
            var packageVersionString = GetCurrentUWPVersion(UAP_FAMILYNAME);
            if (string.IsNullOrEmpty(packageVersionString))
            {
                packageVersionString = GetCurrentUWPVersion(UAP_FAMILYNAME_BETA);
            }
            return packageVersionString;
        }

        /// <summary>
        /// True when either package family is installed; the stable family is checked first.
        /// </summary>
        private bool IsVantageInstalled()
        {
            var isInstalled = false;

            var packageLocator = new PackageLocator();
            var currentUapPackages = packageLocator.GetInstalledPackagesByFmailyName(UAP_FAMILYNAME);
            if (currentUapPackages != null)
            {
                isInstalled = true;
            }
            else
            {
                var currentBetaUapPackages = packageLocator.GetInstalledPackagesByFmailyName(UAP_FAMILYNAME_BETA);
                if (currentBetaUapPackages != null)
                {
                    isInstalled = true;
                }
            }

            return isInstalled;
        }

        /// <summary>
        /// Runs the engine only when there is something to download, then returns the engine's
        /// update details. Returns null when nothing ran or the run threw.
        /// </summary>
        private async Task<Update[]> StartDownLoadAndInstall(Update[] DownloadOnlyList, Update[] InstallOnlyList, Update[] DownloadAndInstallList)
        {
            Update[] UpdateResult = null;
            try
            {
                if ((DownloadAndInstallList != null && DownloadAndInstallList.Length != 0)
                   || (DownloadOnlyList != null && DownloadOnlyList.Length != 0))
                {
                    await PluginController.Instance.DownLoadAndInstallUpdates(DownloadAndInstallList,
                           DownloadOnlyList, new plugindownloadandinstallprogressDelegate(SystemUpdate_DownloaderAndInstallCallBack));

                    UpdateResult = PluginController.Instance.UpdateDetails();
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception: StartDownLoadAndInstall " + e.Message);
            }

            return UpdateResult;
        }

        /// <summary>
        /// plugin get available update 's call back method
        /// </summary>
        private void SystemUpdate_GetAvailableUpdateCallBack(Tvsu.Logic.SEARCH_PROGRESS_INFO msg_info)
        {
            // Without a stored search callback, progress is neither sent to the caller nor
            // mirrored to GetStatus.
            if (this._getavailableupdatesdelegate == null)
            {
                return;
            }

            try
            {
                SearchProgressResponse searchprogress = new SearchProgressResponse();
                searchprogress.CurrentStep = msg_info.CurrentStep.ToString();

                // The step is serialized on its own, then nested as Data inside the broker
                // envelope, with IsComplete false and KeepAliveMinutes 60.
                string responseXml = Evritra.Modern.Utilities.Services.Serializer.Serialize(searchprogress);


                string response = Serializer.Serialize(new BrokerResponseTask()
                {
                    IsComplete = false,
                    PercentageComplete = msg_info.Percentage,
                    KeepAliveMinutes = 60,
                    ContractResponse = new ContractResponse
                    {
                        ContractVersion = ContractConstants.Get.ContractVersion,
                        Response = new ResponseData
                        {
                            Data = responseXml,
                            DataType = ContractConstants.Get.DataTypeSearchProgress
                        }
                    }

                });

                this._getavailableupdatesdelegate.Invoke(response);

                // The same step is mirrored to an active GetStatus caller, with the percentage as
                // text.
                SendSystemUpdateStatusResponse(PROGRESS_TYPE.SearchProgress, msg_info.Percentage.ToString(), searchprogress, null, null);
            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Intermediate Responses when Search or Download and Install are in progress
        /// </summary>
        public void SendSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress = null, DownloadProgressResponse downloadprogress = null, InstallProgressResponse installprogress = null)
        {
            try
            {
                // Nothing is sent unless a GetStatus call asked for progress and supplied a
                // callback.
                if (_IsReportProgress && null != _systemupdatestatusdelegate)
                {
                    string responseXml = Serializer.Serialize(ConstructSystemUpdateStatusResponse(progresstype, Percentage, searchprogress, downloadprogress, installprogress));


                    string response = Serializer.Serialize(new BrokerResponseTask()
                    {
                        IsComplete = false,
                        KeepAliveMinutes = 60,
                        ContractResponse = new ContractResponse
                        {
                            ContractVersion = ContractConstants.Get.ContractVersion,
                            Response = new ResponseData
                            {
                                Data = responseXml,
                                DataType = ContractConstants.Get.DataTypeGetStatus
                            }
                        }

                    });

                    _systemupdatestatusdelegate.Invoke(response);
                }
            }
            catch (Exception e)
            {
                logger.Info("Exception: SendSystemUpdateStatusResponse " + e.Message);
            }
        }

        /// <summary>
        /// Sends one completed envelope, IsComplete true with PercentageComplete 1 and empty Data,
        /// to the given function. The data type is search or download progress; an unknown type
        /// falls back to search progress with a log line.
        /// </summary>
        public void SendProgressMsgIfInstanceIsRunning(Func<string, bool> intermediateResponseFunction, MSG_TYPE msgtype)
        {
            if (intermediateResponseFunction == null)
            {
                return;
            }

            try
            {
                string data_Type = string.Empty;
                switch (msgtype)
                {
                    case MSG_TYPE.GetAvailableUpdate:
                        data_Type = ContractConstants.Get.DataTypeSearchProgress;
                        break;
                    case MSG_TYPE.DownloadAndInstall:
                        data_Type = ContractConstants.Get.DataTypeDownloadProgress;
                        break;
                    default:
                        data_Type = ContractConstants.Get.DataTypeSearchProgress;
                        logger.Info("error msgtype " + msgtype);
                        break;
                }

                string response = Serializer.Serialize(new BrokerResponseTask()
                {
                    IsComplete = true,
                    PercentageComplete = 1,
                    KeepAliveMinutes = 60,
                    ContractResponse = new ContractResponse
                    {
                        ContractVersion = ContractConstants.Get.ContractVersion,
                        Response = new ResponseData
                        {
                            Data = string.Empty,
                            DataType = data_Type
                        }
                    }
                });

                intermediateResponseFunction.Invoke(response);

            }
            catch (Exception e)
            {
                logger.Info("Exception: SendProgressMsgIfInstanceIsRunning " + e.Message);
            }
        }
        /// <summary>
        /// Builds the progress block for the current download or install step and sends it. The
        /// method returns early when no download callback is stored, so GetStatus then gets no
        /// progress from that run either. An unknown action type sends an envelope with empty Data
        /// and DataType and 0 percent.
        /// </summary>
        private void SystemUpdate_DownloaderAndInstallCallBack(Tvsu.Logic.DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info)
        {
            if (_downloadandinstalldelegate == null)
            {
                return;
            }

            int percentage = 0;

            DownloadProgressResponse downloadprogress = null;
            InstallProgressResponse installprogress = null;

            string responseXml = string.Empty;
            string data_Type = string.Empty;
            PROGRESS_TYPE progresstype = PROGRESS_TYPE.None;

            try
            {
                switch (msg_info.CurrentActionType)
                {
                    case CURRENT_ACTION_TYPE.CurrentAction_DOWNLOAD:
                        progresstype = PROGRESS_TYPE.DownloadProgress;
                        downloadprogress = new DownloadProgressResponse();
                        downloadprogress.DownloadSize = msg_info.DownloadProgress.DownloadSize.ToString();
                        downloadprogress.TotalSize = msg_info.DownloadProgress.TotalSize.ToString();

                        responseXml = Evritra.Modern.Utilities.Services.Serializer.Serialize(downloadprogress);
                        data_Type = ContractConstants.Get.DataTypeDownloadProgress;
                        percentage = msg_info.DownloadProgress.Percentage;
                        break;
                    case CURRENT_ACTION_TYPE.CurrentAction_INSTALL:
                        progresstype = PROGRESS_TYPE.InstallProgress;
                        installprogress = new InstallProgressResponse();
                        installprogress.PackageID = msg_info.InstallProgress.PackageID;
                        installprogress.DownloadNumber = msg_info.InstallProgress.DownloadNumber.ToString();
                        installprogress.TotalNumber = msg_info.InstallProgress.TotalNumber.ToString();

                        responseXml = Evritra.Modern.Utilities.Services.Serializer.Serialize(installprogress);
                        data_Type = ContractConstants.Get.DataTypeInstallProgress;
                        percentage = msg_info.InstallProgress.Percentage;
                        break;
                    default:
                        logger.Info("Exception: msg_info.CurrentActionType :" + msg_info.CurrentActionType);
                        break;
                }

                string response = Serializer.Serialize(new BrokerResponseTask()
                {
                    IsComplete = false,
                    PercentageComplete = percentage,
                    KeepAliveMinutes = 60,
                    ContractResponse = new ContractResponse
                    {
                        ContractVersion = ContractConstants.Get.ContractVersion,
                        Response = new ResponseData
                        {
                            Data = responseXml,
                            DataType = data_Type
                        }
                    }
                });

                _downloadandinstalldelegate.Invoke(response);

                SendSystemUpdateStatusResponse(progresstype, percentage.ToString(), null, downloadprogress, installprogress);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One line per update: the title and the reboot type as its integer value, or "null" when
        /// there is no reboot info.
        /// </summary>
        private string GetUpdateListAsString(Tvsu.Beans.Update[] ups)
        {
            StringBuilder sb = new StringBuilder();

            foreach (Update up in ups)
            {
                string RebootType;

                if (up.Package.Reboot != null)
                {
                    RebootType = ((int)up.Package.Reboot.Type).ToString();
                }
                else
                {
                    RebootType = "null";
                }
                sb.AppendFormat("{0}[reboot type {1}]\r\n", up.Title, RebootType);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Logs each non-null list with its length; an empty list logs a length of 0.
        /// </summary>
        private void LogDownloadAndInstallUpdatesInfo(Tvsu.Beans.Update[] DownloadOnlyList, Tvsu.Beans.Update[] InstallOnlyList, Tvsu.Beans.Update[] DownloadAndInstallList)
        {
            if (DownloadOnlyList != null)
            {
                logger.Info(string.Format("DownloadOnly update list:\r\nlength: {0}\r\n{1}", DownloadOnlyList.Length, GetUpdateListAsString(DownloadOnlyList)));
            }
            if (InstallOnlyList != null)
            {
                logger.Info(string.Format("InstallOnly update list:\r\nlength: {0}\r\n{1}", InstallOnlyList.Length, GetUpdateListAsString(InstallOnlyList)));
            }
            if (DownloadAndInstallList != null)
            {
                logger.Info(string.Format("DownloadAndInstall update list:\r\nlength: {0}\r\n{1}", DownloadAndInstallList.Length, GetUpdateListAsString(DownloadAndInstallList)));
            }
        }

        /// <summary>
        /// Reports the task stage and, when reportProgress is "true", first resumes or waits for
        /// the running work so that progress flows to the status callback meanwhile. Overlapping
        /// calls share the static reporting state, which is reset only when the last one finishes.
        /// </summary>
        public async Task<SystemUpdateStatusResponse> SystemUpdate_GetStatus(SystemUpdateStatusRequest requestXml, Func<string, bool> intermediateResponseFunction)
        {
            System.Threading.Interlocked.Increment(ref _callGetStatusCount);
            SystemUpdateStatusResponse systemupdatestatusResponse = new SystemUpdateStatusResponse();

            try
            {
                if (requestXml != null)
                {
                    var stage = initupdatetasklist.GetUpdateTaskStage();
                    logger.Info("Get stage is:" + stage);
                    // Offline calls return NetworkIssues at once unless an install is running, and
                    // the finally block still decrements the counter.
                    if (false == IsInternetConnected())
                    {
                        if (stage != UpdateTaskStage.Installing.ToString())
                        {
                            logger.Info("GetStatus internet is not connected!");
                            systemupdatestatusResponse.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.NetworkIssues).ToString();
                            return systemupdatestatusResponse;
                        }
                    }
                    // Any letter case of "true" turns reporting on for every GetStatus call in
                    // flight, because the flag is static.
                    _IsReportProgress = requestXml.reportProgress.ToUpper() == "TRUE";


                    NlsResources.Instance.PluginLanguage = GetCurrentUserLanguage();
                    logger.Info("GetStatus IsReportProgress is " + _IsReportProgress.ToString() + ", PluginLanguage is " + NlsResources.Instance.PluginLanguage);

                    if (intermediateResponseFunction != null)
                    {
                        _systemupdatestatusdelegate = new systemUpdateStatusDelegate(intermediateResponseFunction);
                    }
                    else
                    {
                        logger.Info("GetStatus intermediateResponseFunction is null!");
                    }

                    if (_IsReportProgress)
                    {
                        // If another run owns the engine, this call polls every second.
                        // Get_IsInstancesRunning claims the flag as soon as it is free, so this
                        // call then owns it and releases it below. Otherwise the first call has
                        // already claimed it for CheckUpdateTasklist.
                        if (Get_IsInstancesRunning())
                        {
                            logger.Info("GetStatus instances is running!");
                            while (Get_IsInstancesRunning())
                            {
                                await Task.Delay(1000);
                            }

                            logger.Info("GetStatus get instances!");
                        }
                        else
                        {
                            MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.Manual.ToString();
                            await CheckUpdateTasklist();
                        }

                        Set_IsInstancesRunning(false);
                    }

                    // The final reply uses PROGRESS_TYPE.None, so it carries no progress block and
                    // no package item list.
                    systemupdatestatusResponse = ConstructSystemUpdateStatusResponse(PROGRESS_TYPE.None, string.Empty, null, null, null);

                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling GetStatus contract request.\r\n{0}" +
                      "\r\n exception info:{1}", string.Empty, ex.ToString()));
            }
            finally
            {
                // Only the last GetStatus call to finish turns reporting off and drops the
                // callback; the counter is clamped to 0.
                if (System.Threading.Interlocked.Decrement(ref _callGetStatusCount) <= 0)
                {
                    _callGetStatusCount = 0;
                    _IsReportProgress = false;
                    _systemupdatestatusdelegate = null;
                }
            }

            return systemupdatestatusResponse;
        }

        /// <summary>
        /// Uses WinINet's connected-state check; the connection-type flags it returns are
        /// discarded.
        /// </summary>
        public bool IsInternetConnected()
        {
            int Desc = 0;
            return InternetGetConnectedState(out Desc, 0);

        }

        /// <summary>
        /// WinINet function that returns whether the machine reports an internet connection and
        /// writes flags describing its type.
        /// </summary>
        [DllImport("wininet.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);
        #endregion
    }
}
