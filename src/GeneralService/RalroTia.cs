/*
 * Serves contract requests that look up, download, verify and install applications listed in a
 * signed catalog, and that report their status and launch paths. DoDownloadCommonApplication
 * deserializes the request and dispatches on its action. A download goes from the catalog to a
 * per-app description XML, then to an installer URL (fixed, or produced by a downloaded DLL), then
 * to a parallel download whose signature and checksum are checked before an installer process
 * starts in user, admin or system context. Three kinds of state are shared: a static in-process
 * dictionary of the last result per AppID, registry values that mark an AppID as Downloading or
 * Installing, and a static event that lets one install run at a time. Progress goes out through
 * the caller's intermediate response callback as serialized broker responses, and launch paths are
 * cached in an XML file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.SystemUpdatePlugin.DataTypes;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    /// <summary>
    /// Instance methods keep per-request data in the response passed by ref. Everything shared
    /// between requests lives in the static fields, the registry and files under the
    /// GeneralDownload folder in CommonApplicationData.
    /// </summary>
    public class ContractAgent
    {
        #region Constants

        /// <summary>
        /// XML file holding a List&lt;AppInformation&gt;, written by
        /// SaveLocalApplicationLaunchPaths and read back by GetLocalApplicationLaunchPaths. The
        /// name is appended straight to the folder string from GetAppDataFolder, with no
        /// Path.Combine, so that string has to end with a separator.
        /// </summary>
        private string applicationLaunchPathXml = Tvsu.Environment.EnvironmentManager.GetAppDataFolder() + @"GeneralDownload\ApplicationLaunchPaths.xml";
        #endregion

        /// <summary>
        /// Starts signaled, so the first WaitOne in InstallApplication passes at once.
        /// InstallApplication sets it again in its finally block, so installers from all instances
        /// in this process run one after another, and each later caller blocks until the running
        /// one ends.
        /// </summary>
        private static AutoResetEvent InstallResetEvent = new AutoResetEvent(true);

        #region Published Methods
        /// <summary>
        /// Last known result per AppID, shared by every instance and kept only in memory.
        /// SetApplicationStatus writes it and GetCurrentApplicationStatus reads it. Keys use the
        /// default ordinal comparison, so "App" and "app" are separate entries.
        /// </summary>
        private static ConcurrentDictionary<string, ContractAgent.ApplicationStatus> appStatusDict = new ConcurrentDictionary<string, ContractAgent.ApplicationStatus>();

        /// <summary>
        /// Mutable pair of a result status and an installer exit code. Instances in appStatusDict
        /// are handed out by reference, so changing one read from the dictionary also changes the
        /// stored entry.
        /// </summary>
        internal class ApplicationStatus
        {
            private DoDownloadAndInstallResultStatus _status;

            /// <summary>
            /// Int32.MinValue marks that no exit code has been recorded;
            /// GetCurrentApplicationStatus sets 0 or -1 instead when it decides the result from
            /// detection.
            /// </summary>
            private int _rc = Int32.MinValue;

            public ApplicationStatus(DoDownloadAndInstallResultStatus status, int rc = Int32.MinValue)
            {
                this._status = status;
                this._rc = rc;
            }

            public int RC
            {
                get { return _rc; }
                set { _rc = value; }
            }

            public DoDownloadAndInstallResultStatus ResultStatus
            {
                get { return _status; }
                set { _status = value; }
            }
        }

        /// <summary>
        /// Returns true if any AppID value in the RalroTia key is marked Downloading or Installing,
        /// so the check covers every process that writes the same key. Each value name is an AppID
        /// written by MarkState, and its state is read again through
        /// GetApplicationDownloadOrInstallState. Any exception is logged and the method reports
        /// false.
        /// </summary>
        public static bool CheckThirdRequestRunning()
        {
            bool isWorking = false;
            try
            {
                RegistryKey rk = null;
                // On a 64-bit OS the WOW6432Node path is named explicitly; otherwise the plain
                // SOFTWARE path is used. Either way the key is opened writable and created if
                // missing, so later code only has to guard against null.
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (rk != null)
                {
                    // GetValueNames returns an array of the value names. An empty key gives an
                    // empty array, and the result stays false.
                    var keyNames = rk.GetValueNames();
                    foreach (var applicationId in keyNames)
                    {
                        // A value that does not parse as a GenericDownloadAndInstallStatus name
                        // counts as Idle, so it never makes this return true.
                        GenericDownloadAndInstallStatus state = ContractAgent.GetApplicationDownloadOrInstallState(applicationId);
                        if (state == GenericDownloadAndInstallStatus.Downloading || state == GenericDownloadAndInstallStatus.Installing)
                        {
                            isWorking = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "Error checking the running status.");
            }
            return isWorking;
        }

        /// <summary>
        /// Removes every value marked Downloading or Installing from the RalroTia key. After it
        /// runs, CheckThirdRequestRunning sees no work until MarkState writes such a value again.
        /// Values in any other state are kept. Failures are logged and not rethrown.
        /// </summary>
        public static void InitialRegistry()
        {
            Logger.Log(Logger.LogSeverity.Debug, "Initial the registry for third party request.");
            try
            {
                RegistryKey rk = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (rk != null)
                {
                    var keyNames = rk.GetValueNames();
                    foreach (var applicationId in keyNames)
                    {
                        GenericDownloadAndInstallStatus state = GetApplicationDownloadOrInstallState(applicationId);
                        if (state == GenericDownloadAndInstallStatus.Downloading || state == GenericDownloadAndInstallStatus.Installing)
                        {
                            // Deleting inside the loop is allowed because keyNames is an array
                            // taken before the loop, not a live view of the key.
                            rk.DeleteValue(applicationId);                           
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "Failed initalize the registry recording downloading or installing states.");
            }
        }
        
        /// <summary>
        /// Each new agent makes sure Constants.GeneralDownloadFolder exists. An exception from
        /// CreateDirectory is not caught and leaves the constructor.
        /// </summary>
        public ContractAgent()
        {
            InitialFolder();
        }

        private Dictionary<string, CancellationTokenSource> CancellationTokenSourceMap { get; set; } = new Dictionary<string, CancellationTokenSource>();//avoid null

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private void InitialFolder()
        {
            if (!Directory.Exists(Constants.GeneralDownloadFolder))
            {
                Directory.CreateDirectory(Constants.GeneralDownloadFolder);
            }
        }


        /// <summary>
        /// Alert/Action handler
        /// </summary>
        public async Task<ContractResponse> DoDownloadCommonApplication(ContractCommandRequest commandRequest,Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // One response object serves the whole request. Handlers receive it by ref and fill it
            // in, and the cancellation callbacks below capture the same object, so fields they set
            // appear in what is serialized at the end. Success is only the starting value; the
            // failure paths overwrite it.
            DownloadAndInstallAppComponentResponse response = new DownloadAndInstallAppComponentResponse
            {
                ResultStatus = DoDownloadAndInstallResultStatus.Success
            };

            DownloadAndInstallAppComponentRequest request = null;
            // A null request, a null Parameter, or a Parameter that does not deserialize all leave
            // request null. They end in the BadUserRequest branch below, which also sets the
            // "Request is null." comment.
            if(commandRequest?.Parameter != null)
            {
                try
                {
                    request = Serializer.Deserialize<DownloadAndInstallAppComponentRequest>(commandRequest.Parameter);
                }
                catch
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.BadUserRequest;
                }
            }

            try
            {
                if(request != null)
                {
                    // The AppID becomes a folder name under the download root before any handler
                    // runs. Handlers then write the description, DLL and installer there.
                    CreateAppFolder(request.AppID);//根据AppID创建文件夹                    
                    // An action not listed here falls to default and leaves the response as
                    // initialized: Success with no AppID or status details.
                    switch (request.Action)
                    {
                        case ActionType.GetCurrentStatus:
                            GetCurrentStatus(request, intermediateResponseFunction, cancellationToken, ref response);
                            break;
                        case ActionType.GetLaunchUrl:
                            GetLaunchUrl(request, intermediateResponseFunction, cancellationToken, ref response);
                            break;
                        case ActionType.DownloadApplication:
                            // The callback sets CancelState on the shared response when the token
                            // is cancelled. DownloadApplication registers its own callback as
                            // well, so cancellation both marks the response and sends a Cancelled
                            // progress message.
                            cancellationToken.Register(() =>
                            {
                                response.CancelState = CancelStates.CancelableMainPhase;
                            });
                            DownloadApplication(request, intermediateResponseFunction, cancellationToken, ref response);
                            break;
                        case ActionType.InstallApplicationOnly:
                            // Install-only requests mark CannotCancel on cancellation. The token
                            // still reaches InstallApplicationOnly and its progress callback.
                            cancellationToken.Register(() =>
                            {
                                response.CancelState = CancelStates.CannotCancel; //Cannot cancel installation phase
                            });
                            InstallApplicationOnly(request, intermediateResponseFunction, cancellationToken, ref response);
                            break;
                        case ActionType.DownloadAndInstallApplication:
                            // Same marking as the download-only case.
                            // DownloadAndInstallApplication adds a callback that also resets the
                            // status dictionary entry.
                            cancellationToken.Register(() =>
                            {
                                response.CancelState = CancelStates.CancelableMainPhase;
                            });

                            DownloadAndInstallApplication(request, intermediateResponseFunction, cancellationToken, ref response);
                            break;
                        default:
                            break;
                    }                    
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.BadUserRequest;
                    response.Comment = $"Request is null.";
                }
            }
            catch (Exception)
            {
                // Only reached with request set, since the null branch cannot throw. The action
                // name goes into both the log and the response comment.
                Logger.Log(Logger.LogSeverity.Error, $"Error handling the {request.Action}");
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnexpectedFailure;
                response.Comment = $"Error handling the {request.Action}";
            }

            //Serialize response
            string responseString = Serializer.Serialize<DownloadAndInstallAppComponentResponse>(response);
            // The serialized response string is wrapped in a ContractResponse tagged with the
            // response type name and the contract version.
            return new ContractResponse
            {
                ContractVersion = ContractConstants.Get.ContractVersion,
                Response = new ResponseData { Data = responseString, DataType = nameof(DownloadAndInstallAppComponentResponse) }
            };
        }



        /// <summary>
        /// Action handler
        /// </summary>
        private void GetCurrentStatus(DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            // Uses the lookup variant that caps the description download at 15 seconds when a
            // trusted cached copy exists and falls back to that copy. A status query therefore
            // does not wait on the server beyond that limit when a cache is available.
            var info = GetAppInformationWithTimeOut(request, cancellationToken, ref response);
            // With no description, the response keeps whatever status the lookup set, and AppID
            // and LaunchPath stay unset.
            if (info != null)
            {
                ApplicationStatus appStatus = GetCurrentApplicationStatus(info);
                response.AppID = request.AppID;
                response.LaunchPath = info?.LaunchPath;
                response.ResultStatus = appStatus.ResultStatus;
                response.ExitCode = appStatus.RC;
            }
        }

        /// <summary>
        /// Decides the reported status from install detection first and the in-memory dictionary
        /// second. DetectInstall present and satisfied gives InstallVerifiedSuccess with RC 0.
        /// Present but not satisfied, with no dictionary entry, gives Success with RC -1. Present
        /// but not satisfied, with a stored InstallToolCallSucceeded, gives Success with the stored
        /// RC. Without DetectInstall, the stored entry is returned as is, or Success with RC
        /// Int32.MinValue if there is none.
        /// </summary>
        private ApplicationStatus GetCurrentApplicationStatus(AppInformation info)
        {
            var appStatus = new ApplicationStatus(DoDownloadAndInstallResultStatus.Success, Int32.MinValue);
            if (info.DetectInstall != null)
            {
                if (ValidationTool.DetectInstall(info.DetectInstall))
                {
                    appStatus.ResultStatus = DoDownloadAndInstallResultStatus.InstallVerifiedSuccess;
                    appStatus.RC = 0;
                }
                else
                {
                    if (appStatusDict.ContainsKey(info.AppID))
                    {
                        // The stored instance itself is returned, so the downgrade below also
                        // rewrites the dictionary entry. An installer call that detection cannot
                        // confirm is reported, and kept, as plain Success.
                        appStatus = appStatusDict[info.AppID];
                        if (appStatus.ResultStatus == DoDownloadAndInstallResultStatus.InstallToolCallSucceeded)
                        {
                            appStatus.ResultStatus = DoDownloadAndInstallResultStatus.Success;
                        }
                    }
                    else
                    {
                        appStatus.ResultStatus = DoDownloadAndInstallResultStatus.Success;
                        appStatus.RC = -1;
                    }
                }
            }
            else
            {
                if (appStatusDict.ContainsKey(info.AppID))
                {
                    appStatus = appStatusDict[info.AppID];
                }
            }

            return appStatus;
        }

        /// <summary>
        /// Passing false for useCachedFile means the catalog and description are downloaded fresh
        /// each time. When that fails, the launch path comes from the locally cached list instead.
        /// The result is written back to the cache, and the response ends as Success, with
        /// LaunchPath null when neither source had the app.
        /// </summary>
        private void GetLaunchUrl(DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            AppInformation info = GetAppInformation(request, intermediateResponseFunction, false, cancellationToken, ref response);

            AppInformation info_local = null;

            List<AppInformation> list_app_local = null;

            // Reads the whole cached list as well as this app's entry, so the save step can
            // rewrite the file with every other app's entry kept.
            GetLocalApplicationLaunchPaths(request.AppID, ref info_local, ref list_app_local);//get local launch paths

            if( info == null && info_local != null)
            {
                info = info_local;
            }

            SaveLocalApplicationLaunchPaths(info, list_app_local);//save to local file

            response.AppID = request.AppID;
            response.LaunchPath = info?.LaunchPath;
            response.ResultStatus = DoDownloadAndInstallResultStatus.Success;
        }

        /// <summary>
        /// Updates the cached launch-path list and rewrites the file only on change. Entries match
        /// by AppID ignoring case, and an existing entry is replaced only when its LaunchPath
        /// differs ignoring case. For example, a stored C:\Apps\tool.exe and a new c:\apps\TOOL.EXE
        /// leave the file untouched, while a new AppID is appended and saved. Failures are logged
        /// at Debug level and otherwise ignored.
        /// </summary>
        private void SaveLocalApplicationLaunchPaths(AppInformation info,List<AppInformation> list)
        {
            try
            {
                if(list == null)
                {
                    list = new List<AppInformation>();
                }
                bool bNeedSave = false;

                AppInformation info_old = list.Find(x => string.Compare(x.AppID, info.AppID, true) == 0);
                if (info_old == null)
                {
                    list.Add(info);
                    bNeedSave = true;
                }
                else
                {
                    if (string.Compare(info_old.LaunchPath, info.LaunchPath, true) != 0)
                    {
                        list.Remove(info_old);
                        list.Add(info);
                        bNeedSave = true;
                    }
                }

                if (bNeedSave)
                {
                    // The file is rebuilt from the whole list rather than patched, so it holds
                    // exactly the entries currently in memory.
                    XmlSerializer serializer = new XmlSerializer(typeof(List<AppInformation>));

                    if (File.Exists(applicationLaunchPathXml))
                    {
                        File.Delete(applicationLaunchPathXml);
                    }

                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(applicationLaunchPathXml, Encoding.UTF8))
                    {
                        serializer.Serialize(xmlTextWriter, list);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, string.Format("Save {0} launch path to local failed. {1}", info?.AppID, ex.Message));
            }
        }

        /// <summary>
        /// Loads the cached launch-path list and picks the entry whose AppID matches ignoring case.
        /// If the file is missing or cannot be parsed, both ref arguments keep their incoming
        /// values (null from GetLaunchUrl). A following save then starts a new list holding only
        /// the current app.
        /// </summary>
        private void GetLocalApplicationLaunchPaths(string appID,ref AppInformation info, ref List<AppInformation> list)
        {
            try
            {
                string xmlDescription = string.Empty;

                if (File.Exists(applicationLaunchPathXml))
                {
                    xmlDescription = File.ReadAllText(applicationLaunchPathXml, Encoding.UTF8);
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<AppInformation>));
                    //For security reason, disable DTD completely
                    using (var sreader = new StringReader(xmlDescription))
                    {
                        // Only character entities are expanded and no resolver is set, so nothing
                        // outside the string is fetched while parsing. Whitespace-only nodes are
                        // dropped before XmlSerializer sees them.
                        using (var reader = new System.Xml.XmlTextReader(sreader)
                        {
                            Namespaces = false,
                            DtdProcessing = DtdProcessing.Ignore,
                            WhitespaceHandling = WhitespaceHandling.None,
                            Normalization = true,
                            XmlResolver = null,
                            EntityHandling = EntityHandling.ExpandCharEntities
                        })
                        {
                            list = (List<AppInformation>)deserializer.Deserialize(reader);
                            // A file that deserializes to null leaves info null through the
                            // null-conditional call.
                            info = list?.Find(x => string.Compare(x.AppID, appID,true) == 0);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, string.Format("failed to get launch path. {0}", ex.Message));
            }
        }

        /// <summary>
        /// 根据传入字符串创建文件夹
        /// </summary>
        private void CreateAppFolder(string name)
        {
            var ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var downloadPath = Path.Combine(ProgramDataPath, "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload");
            string fullPath = Path.Combine(downloadPath, name);

            try
            {
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                    Logger.Log(Logger.LogSeverity.Debug, $"{fullPath} is created.");
                }
            }
            catch
            {
                Logger.Log(Logger.LogSeverity.Error, $"{fullPath} is created.");
            }
        }

        /// <summary>
        /// Runs description lookup, download and install in one request, recording progress in
        /// appStatusDict. The entry is Success at the start, WinrtBeginInstallSucceeded once the
        /// description is parsed, then a final status from the install or detection result. A
        /// failed download, an exception or a cancellation puts the entry back to Success, so
        /// GetCurrentApplicationStatus then reports plain Success for this run.
        /// </summary>
        private void DownloadAndInstallApplication(DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            // On cancellation the entry is reset and a Cancelled progress message goes out at 100
            // percent with completion set, because ReportProgress keeps the given percentage for
            // Cancelled.
            token.Register(() =>
            {
                SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success));
                Logger.Log(Logger.LogSeverity.Debug, $"DownloadAndInstallApplication {request.AppID} is cancelled.");
                ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
            });

            try
            {
                SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success));
                AppInformation info = GetAppInformation(request, intermediateResponseFunction, false, token, ref response);

                if (info == null)
                {
                    return;
                }

                // Set only after a description exists, so a lookup failure leaves the entry at
                // Success.
                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.WinrtBeginInstallSucceeded));
                bool downloadSucceeded = DownloadApplication(info, request, intermediateResponseFunction, token, ref response);
                if (downloadSucceeded)
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.DownloadSucceeded;
                    // Detection runs before installing: an app that is already present skips the
                    // installer and is reported as InstallVerifiedSuccess.
                    if (!ValidationTool.DetectInstall(info.DetectInstall))
                    {
                       
                        // The 0 is ignored; ReportProgress maps Installing to 85 percent.
                        ReportProgress(request, ProgressStatus.Installing, 0, intermediateResponseFunction);

                        int rc = InstallApplication(info, token, ref response);

                        // With a DetectInstall rule, detection after the installer decides the
                        // stored status. If the app is found, the exit code becomes 0 and the
                        // status InstallToolCallSucceeded. If it is not found, the installer's raw
                        // exit code is kept with Success.
                        if (info.DetectInstall != null)
                        {
                            if (ValidationTool.DetectInstall(info.DetectInstall))
                            {
                                rc = 0;

                                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, rc));
                            }
                            else
                            {
                                SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success, rc));
                            }
                        }
                        else
                        {
                            // Without a rule, the exit code is trusted, and a nonzero code listed
                            // in Install.Result with Success type becomes 0. For example, an
                            // installer returning 7 with 7 listed as Success is stored as
                            // InstallToolCallSucceeded with RC 0.
                            if(rc != 0)
                            {
                                if (info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true)
                                {
                                    rc = 0;
                                }
                            }

                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, rc));                            
                        }

                        // The exit code sent to the caller is the value after the adjustments
                        // above, for example 0 when detection confirmed the install.
                        response.ExitCode = rc;

                        // Sent whether the installer succeeded or not; Installed always maps to
                        // 100 percent and completion.
                        ReportProgress(request, ProgressStatus.Installed, 0, intermediateResponseFunction);

                        //Set installation success or failed
                        response.ResultStatus = rc == 0 || info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true
                            ? DoDownloadAndInstallResultStatus.InstallToolCallSucceeded : DoDownloadAndInstallResultStatus.InstallFailedExitCodeNotSuccess;
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.InstallVerifiedSuccess;
                        SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallVerifiedSuccess));
                    }
                }
                else
                {
                    // A download that failed or was rejected clears the in-progress marker.
                    // response.ResultStatus keeps the specific failure set by the download step.
                    SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success));
                }
            }
            catch (Exception)
            {
                // Unexpected errors are reported as UnexpectedFailure and the dictionary entry is
                // reset, so a status query does not keep seeing WinrtBeginInstallSucceeded.
                Logger.Log(Logger.LogSeverity.Error, $"Error downloading or installing the {request.AppID}");
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnexpectedFailure;
                response.Comment = $"Error downloading or installing the {request.AppID}";
                SetApplicationStatus(request.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success));
            }
        }

        /// <summary>
        /// Installs an installer already in the app folder, using the cached description when one
        /// exists. A cached description that fails its signature check yields no description, and
        /// the call returns early; with no cached file, a fresh one is downloaded. The installer
        /// must resolve inside the download root and pass trust and checksum checks before it runs.
        /// </summary>
        public void InstallApplicationOnly(DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            cancellationToken.Register(() =>
            {
                Logger.Log(Logger.LogSeverity.Debug, $"InstallApplication {request.AppID} is cancelled.");
                ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
            });
            // true selects the cached description; GetAppInformation downloads instead only when
            // no cached file exists.
            AppInformation info = GetAppInformation(request, intermediateResponseFunction, true, cancellationToken, ref response);

            if (info == null)
            {
                return;
            }

            try
            {
                bool isTrusted = false;

                bool isUnderLSUFolder = false;
                string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload");
                string installerPath = Path.Combine(downloadPath, info.AppID, info.InstallerName);

                // Rejects an AppID or InstallerName that resolves outside the download root,
                // comparing lowercased full paths. For example, AppID A with InstallerName
                // ..\..\x.exe resolves to the RalroTia folder. That path does not start with the
                // GeneralDownload path, so the request fails with ErrorFileValidation.
                isUnderLSUFolder = Path.GetFullPath(installerPath).ToLower().StartsWith(downloadPath.ToLower());

                if (!isUnderLSUFolder)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"The AppID or InstallerName not correct. {info.AppID}, {info.InstallerName}");
                    response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorFileValidation;
                    return;
                }

                // If Evritra trusted, Verify the checksum, otherwise, verify checksum only when Evritra allows the file.
                isUnderLSUFolder = false;
                // The variable now holds whether the checks passed. A true return from
                // GetTrustStatus leads to a checksum check with true. A false return leads to one
                // with false only when isTrusted came back set; otherwise the result stays false.
                if (ValidationTool.GetTrustStatus(installerPath, ref isTrusted))
                {
                    isUnderLSUFolder = ValidationTool.VerifyCheckSum(info, installerPath, true);
                }
                else
                {
                    if (isTrusted)
                    {
                        isUnderLSUFolder = ValidationTool.VerifyCheckSum(info, installerPath, false);
                    }
                }

                //file does not exist or file is not trusted
                if (!isUnderLSUFolder)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"The {installerPath} is not trusted.");
                    // The rejected file is deleted so it is not picked up again; File.Delete does
                    // nothing when the file is already gone.
                    File.Delete(installerPath);
                    response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorFileValidation;
                    return;
                }

                // Install only when detection does not already find the app. Otherwise
                // InstallVerifiedSuccess is returned without running anything, and the status
                // dictionary is left unchanged.
                if (!ValidationTool.DetectInstall(info.DetectInstall))
                {
                    int rc = InstallApplication(info, cancellationToken, ref response);
                    // Here the exit code is normalized before detection, and detection then
                    // overrides it: found gives 0, not found gives -1. For example, an installer
                    // returns 7, 7 is not listed and detection fails, so RC becomes -1 and, with
                    // -1 not listed either, the result is InstallFailedExitCodeNotSuccess.
                    if (rc != 0)
                    {
                        if (info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true)
                        {
                            rc = 0;
                        }
                    }

                    if (info.DetectInstall != null)
                    {
                        if (ValidationTool.DetectInstall(info.DetectInstall))
                        {
                            rc = 0;

                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, rc));
                        }
                        else
                        {
                            rc = -1;

                            SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.Success, rc));
                        }
                    }
                    else
                    {
                        // Without a detection rule, the normalized exit code is stored as given,
                        // including a nonzero failure code.
                        SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, rc));
                    }

                    response.ExitCode = rc;

                    //Set installation success or failed
                    response.ResultStatus = rc == 0 || info.Install?.Result?.Exists(x => x.Value == rc && x.Type == ReturnCodeType.Success) == true
                        ? DoDownloadAndInstallResultStatus.InstallToolCallSucceeded : DoDownloadAndInstallResultStatus.InstallFailedExitCodeNotSuccess;
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallVerifiedSuccess;
                }
            }
            catch (Exception)
            {
                // Any exception during validation or install becomes UnexpectedFailure; the status
                // dictionary keeps whatever was last set.
                Logger.Log(Logger.LogSeverity.Error, $"Error installing the {info.Name}");
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnexpectedFailure;
            }
        }

        /// <summary>
        /// Invoke msiexec or execute exe
        /// </summary>
        private int InstallApplication(AppInformation info, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            // Waits for the shared install event before doing anything, so this call blocks while
            // another install in the process runs; the event is released in the finally block
            // below. The installer path is AppID\InstallerName under the download root. Returns
            // the launcher's exit code, or Int32.MinValue when nothing was launched.
            InstallResetEvent.WaitOne();
            string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload");
            string appName = Path.Combine(downloadPath, info.AppID, info.InstallerName);
            int returnCode = Int32.MinValue;
            try
            {
                if (File.Exists(appName))
                {
                    // While the installer runs, the dictionary shows
                    // InstallReqReceivedButAnotherInstallAppInProgress and the registry shows
                    // Installing. Both callers replace the dictionary entry after this returns,
                    // and the finally block clears the registry marker.
                    SetApplicationStatus(info.AppID, new ApplicationStatus(DoDownloadAndInstallResultStatus.InstallReqReceivedButAnotherInstallAppInProgress));
                    MarkState(info.AppID, GenericDownloadAndInstallStatus.Installing);
                    if (info.Install?.CmdParameter?.Context != null)
                    {
                        // InstallContext picks the launcher among System, User and Admin; any
                        // other value falls back to the user launcher.
                        switch (info.Install.CmdParameter.Context)
                        {
                            case InstallContext.System:
                                returnCode = LaunchProcessAsSystem(info, info.Install.Visible);
                                break;
                            case InstallContext.User:
                                returnCode = LaunchProcessAsUser(info, info.Install.Visible);
                                break;
                            case InstallContext.Admin:
                                returnCode = LaunchProcessAsAdmin(info, info.Install.Visible);
                                break;
                            default:
                                returnCode = LaunchProcessAsUser(info, info.Install.Visible);
                                break;
                        }
                    }
                    else
                    {
                        // A missing Install node or context leaves returnCode at Int32.MinValue.
                        // Both callers then overwrite this status with their own exit-code result.
                        response.ResultStatus = DoDownloadAndInstallResultStatus.InstallMethodInvokeBadParam;
                        Logger.Log(Logger.LogSeverity.Warning, "Install node not valid.");
                    }
                }
                else
                {
                    // With no installer file, nothing runs and returnCode stays Int32.MinValue.
                    response.ResultStatus = DoDownloadAndInstallResultStatus.InstallMethodInvokeSucceededWithCorruptDownload;
                }
            }
            catch (Exception)
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorInvokingInstallMethod;
                Logger.Log(Logger.LogSeverity.Error, string.Format("Error occured while installing {0}", Path.GetFileName(appName)));
            }
            finally
            {
                // Runs on every path out of the try, so the registry marker is cleared and the
                // next waiting install can start even when launching throws.
                MarkState(info.AppID, GenericDownloadAndInstallStatus.Idle);
                InstallResetEvent.Set();               
            }

            //Delete
            string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.InstallerName);
            // After the attempt, whatever its result, the installer and the dynamic URL DLL are
            // deleted. Removing the DLL makes GetDynamicUrl download it again next time, since it
            // only downloads when the file is missing.
            string pathDLL = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.AppID + ".dll");

            try
            {
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }

                if (File.Exists(pathDLL))
                {
                    File.Delete(pathDLL);
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"{filepath} can not be deleted.");
            }

            return returnCode;
        }

        /// <summary>
        /// Ignores an empty AppID or a null status. Otherwise the indexer adds or replaces the
        /// entry, so the last write for an AppID wins.
        /// </summary>
        private void SetApplicationStatus(string appID, ApplicationStatus status)
        {
            if (!string.IsNullOrEmpty(appID) && status != null)
            {
                appStatusDict[appID] = status;
            }
        }


        /// <summary>
        /// Download-only handler: fetches the description, downloads and verifies the installer,
        /// and on success reports Downloaded at 100 percent. When MoveTo is set, the downloaded
        /// file is then moved there. The move is attempted even if the download failed, in which
        /// case only a comment records the missing file.
        /// </summary>
        public void DownloadApplication(DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            cancellationToken.Register(() =>
            {
                Logger.Log(Logger.LogSeverity.Debug, $"DownloadApplication {request.AppID} is cancelled.");
                ReportProgress(request, ProgressStatus.Cancelled, 100, intermediateResponseFunction);
            });
            AppInformation info = GetAppInformation(request, intermediateResponseFunction, false, cancellationToken, ref response);
            if (info == null)
            {
                return;
            }

            // The private overload does URL resolution, download and verification; a false return
            // leaves the failure status it set.
            if (DownloadApplication(info, request, intermediateResponseFunction, cancellationToken, ref response))
            {
                response.Progress = 100;
                response.CurrentStatus = ProgressStatus.Downloaded;
                response.ResultStatus = DoDownloadAndInstallResultStatus.DownloadSucceeded;
            }

            if (!string.IsNullOrEmpty(request.MoveTo))
            {
                string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload");
                // MoveTo must lie strictly inside the download root, and both sides are lowercased
                // first. The separator appended to the root stops a sibling such as
                // GeneralDownloadX\f from passing the prefix test.
                if (!Path.GetFullPath(request.MoveTo).ToLower().StartsWith(downloadPath.ToLower() + Path.DirectorySeparatorChar))
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.BadUserRequest;
                    response.Comment = $"{request.MoveTo} is not under {downloadPath}.";
                    Logger.Log(Logger.LogSeverity.Warning, $"{request.MoveTo} is not under {downloadPath}.");
                    return;
                }

                string moveToFilePath = Path.GetDirectoryName(request.MoveTo);
                if (!Directory.Exists(moveToFilePath))
                {
                    Directory.CreateDirectory(moveToFilePath);
                }

                // Uses the same name fallback as the download step, Name plus .exe when
                // InstallerName is null, so both refer to the same file.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID,
                    info.InstallerName ?? $"{info.Name}.exe");
                string movedFile = request.MoveTo;
               
                if (File.Exists(filePath))
                {
                    // An existing target is not overwritten: the downloaded copy is deleted
                    // instead, and the result status stays as set by the download.
                    if (File.Exists(movedFile))
                    {
                        File.Delete(filePath);
                        response.Comment=  $"File {filePath} exists.";
                        Logger.Log(Logger.LogSeverity.Warning, $"File {filePath} exists.");
                        return;
                    }
                    else
                    {
                        // File.Move takes the file out of the app folder, so a later install-only
                        // request for this AppID will not find it there.
                        File.Move(filePath, movedFile);
                        response.Comment = $"File {filePath} moved to {movedFile}";
                        Logger.Log(Logger.LogSeverity.Debug, $"File {filePath} moved to {movedFile}");
                        return;
                    }
                }
                else
                {
                    response.Comment = $"{filePath} did not exist.";
                    Logger.Log(Logger.LogSeverity.Debug, $"{filePath} did not exist.");
                }

            }

        }

        #endregion

        #region Unpublished Methods
        /// <summary>
        /// Builds one progress message from two nested serializations: an inner
        /// DownloadAndInstallAppComponentResponse with the percentage capped at 100, wrapped in a
        /// BrokerResponseTask. PercentageComplete is 100 when isComplete is set, otherwise
        /// Convert.ToInt32 of the percentage. That conversion rounds half to even, so 44.5 becomes
        /// 44 and 45.5 becomes 46. The wrapper's IsComplete is false here whatever isComplete is.
        /// </summary>
        private string GetProgressInformation(string appID,
            ProgressStatus status,
            double percentage, bool isComplete)
        {
            var responseData = new DownloadAndInstallAppComponentResponse
            {
                Progress = percentage > 100 ? 100 : percentage,
                AppID = appID,
                CurrentStatus = status
            };
            var progress = Serializer.Serialize(responseData);
            return Serializer.Serialize(new BrokerResponseTask
            {
                KeepAliveMinutes = 30,
                IsComplete = false,
                PercentageComplete = isComplete ? 100 : Convert.ToInt32(percentage),
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData { Data = progress, DataType = nameof(DownloadAndInstallAppComponentResponse) }
                }
            });
        }

        /// <summary>
        /// Gets and parses an app description. With useCachedFile and an existing cached file, only
        /// that file is used, and only if XMLFileValidator trusts it; otherwise the catalog and
        /// description are downloaded fresh. An empty description returns null with the status set
        /// by the download step. A parse error returns null with InstallMethodInvokeBadParam.
        /// </summary>
        private AppInformation GetAppInformation(DownloadAndInstallAppComponentRequest request,
            Func<string, bool> intermediateResponseFunction, bool useCachedFile, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            AppInformation info = null;
            try
            {
                string xmlDescription = String.Empty;
                string xmlFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", request.AppID, $"{request.AppID}.xml");
                if (useCachedFile && File.Exists(xmlFilePath))
                {
                    if (new XMLFileValidator().GetTrustStatus(xmlFilePath) == TrustStatus.Success)
                    {
                        xmlDescription = File.ReadAllText(xmlFilePath, Encoding.UTF8);
                    }
                }
                else
                {
                    xmlDescription = DownloadApplicationDescription(request.AppID,intermediateResponseFunction, token, ref response);
                }

                if (string.IsNullOrEmpty(xmlDescription))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Error getting {request.AppID}.xml");
                    return null;
                }

                // Same reader settings as the launch-path cache, so a description parses the same
                // way whether it came from the cache or a download.
                XmlSerializer deserializer = new XmlSerializer(typeof(AppInformation));
                //For security reason, disable DTD completely
                using (var sreader = new StringReader(xmlDescription))
                {
                    using (var reader = new System.Xml.XmlTextReader(sreader)
                    {
                        Namespaces = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        WhitespaceHandling = WhitespaceHandling.None,
                        Normalization = true,
                        XmlResolver = null,
                        EntityHandling = EntityHandling.ExpandCharEntities
                    })
                    {
                        info = (AppInformation)deserializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Can not serialize the {request.AppID}.xml");
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallMethodInvokeBadParam;
            }

            return info;
        }

        /// <summary>
        /// Lookup used for status queries: it always tries a fresh download. When a trusted cached
        /// description exists, a linked token adds a 15000 ms limit on top of the caller's token.
        /// If the download yields nothing, a trusted cached copy is read instead. No progress
        /// callback is passed, so status queries send no progress messages.
        /// </summary>
        private AppInformation GetAppInformationWithTimeOut(DownloadAndInstallAppComponentRequest request, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            AppInformation info = null;
            try
            {
                string xmlDescription = String.Empty;
                string xmlFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", request.AppID, $"{request.AppID}.xml");
                CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                if (File.Exists(xmlFilePath))
                {
                    if (new XMLFileValidator().GetTrustStatus(xmlFilePath) == TrustStatus.Success)
                    {
                        linkedCts.CancelAfter(15000);
                    }
                }
                // The description download targets the same AppID.xml path that serves as the
                // cache, and deletes that file if the new copy is not trusted.
                xmlDescription = DownloadApplicationDescription(request.AppID, null, linkedCts.Token, ref response);
                linkedCts.Dispose();


                if (string.IsNullOrEmpty(xmlDescription))
                {
                    if (linkedCts.IsCancellationRequested)
                    {
                        Logger.Log(Logger.LogSeverity.Warning, $"Downloading {request.AppID}.xml time out. Try using local cache.");
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Warning, $"Downloading {request.AppID}.xml failed. Try using local cache.");
                    }

                    // The cache is read only when its signature still checks out.
                    if (File.Exists(xmlFilePath) && new XMLFileValidator().GetTrustStatus(xmlFilePath) == TrustStatus.Success)
                    {
                        xmlDescription = File.ReadAllText(xmlFilePath, Encoding.UTF8);
                    }
                }

                if (string.IsNullOrEmpty(xmlDescription))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Error getting {request.AppID}.xml");
                    return null;
                }

                XmlSerializer deserializer = new XmlSerializer(typeof(AppInformation));
                //For security reason, disable DTD completely
                using (var sreader = new StringReader(xmlDescription))
                {
                    using (var reader = new System.Xml.XmlTextReader(sreader)
                    {
                        Namespaces = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        WhitespaceHandling = WhitespaceHandling.None,
                        Normalization = true,
                        XmlResolver = null,
                        EntityHandling = EntityHandling.ExpandCharEntities
                    })
                    {
                        info = (AppInformation)deserializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Can not serialize the {request.AppID}.xml");
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallMethodInvokeBadParam;
            }

            return info;
        }

        /// <summary>
        /// Maps a stage to a fixed percentage and sends it through the callback: GETTING_APP_DESC
        /// 2, VALIDATING_APP_DESC 4, APP_DESC_VALIDATED 6, GETTING_APP 8, Downloaded 100 for
        /// download-only requests and 80 otherwise, Installing 85, Installed 100. Downloading and
        /// Cancelled keep the given value, and other stages send 0. Returns the callback's result,
        /// or false with no callback; every call in this class discards it.
        /// </summary>
        private bool ReportProgress(DownloadAndInstallAppComponentRequest request, ProgressStatus status, double percentage, Func<string, bool> intermediateResponseFunction)
        {
            bool stop = false;
            double val = percentage;
            bool isComplete = false;

            switch (status)
            {
                case ProgressStatus.GETTING_APP_DESC:
                    val = 2;
                    break;
                case ProgressStatus.VALIDATING_APP_DESC:
                    val = 4;
                    break;
                case ProgressStatus.APP_DESC_VALIDATED:
                    val = 6;
                    break;
                case ProgressStatus.GETTING_APP:
                    val = 8;
                    break;
                // Downloaded marks completion only for download-only requests, because in a
                // combined request installing still follows.
                case ProgressStatus.Downloaded:
                    val = request.Action == ActionType.DownloadApplication ? 100 : 80;
                    isComplete = request.Action == ActionType.DownloadApplication;
                    break;
                case ProgressStatus.Installing:
                    val = 85;
                    break;
                case ProgressStatus.Installed:
                    isComplete = true;
                    val = 100;
                    break;
                case ProgressStatus.Cancelled:
                    isComplete = true;
                    break;
                case ProgressStatus.Downloading:
                    break;
                default:
                    val = 0;
                    break;
            }

            Logger.Log(Logger.LogSeverity.Debug, $"{request?.AppID}:{status},{val},{isComplete}");

            string progressInfo = GetProgressInformation(request?.AppID, status, val, isComplete);
            if (intermediateResponseFunction != null)
            {
                stop = intermediateResponseFunction.Invoke(progressInfo);
            }

            return stop;
        }

        /// <summary>
        /// Resolves the installer URL, downloads the installer to AppID\InstallerName (or
        /// Name.exe), and keeps it only if trust and checksum checks pass. Only an Installing mark
        /// in the registry blocks the download. The registry marks Downloading for the duration,
        /// and the finally block sets it back to Idle. Returns true only for a downloaded, verified
        /// file.
        /// </summary>
        private bool DownloadApplication(AppInformation info, DownloadAndInstallAppComponentRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, ref DownloadAndInstallAppComponentResponse response)
        {
            bool isFileDownloaded = false;
            GenericDownloadAndInstallStatus appState = GetApplicationDownloadOrInstallState(info.AppID);
            // URL resolution happens before the state check, so a dynamic URL DLL may be
            // downloaded and run even when the download is then refused.
            string url = GetApplicationDownloadUrl(info, request, cancellationToken, ref response);
     
            ReportProgress(request, ProgressStatus.GETTING_APP, 0, intermediateResponseFunction);

            //Check url status
            if (string.IsNullOrEmpty(url))
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.AppUrlNotFound;
                Logger.Log(Logger.LogSeverity.Warning, "Can not get the download url.");
                return false;
            }
            Logger.Log(Logger.LogSeverity.Debug, $"Installer's url: {url}");

            //Download the application
            DownloadManager dMgr = new DownloadManager();

            //Check state
            if (appState == GenericDownloadAndInstallStatus.Installing)
            {
                Logger.Log(Logger.LogSeverity.Warning, $"The {info.InstallerName} is installing.");
                response.ResultStatus = DoDownloadAndInstallResultStatus.InstallReqReceivedButAnotherInstallAppInProgress;
                return false;
            }

            Logger.Log(Logger.LogSeverity.Debug, $"Downloading: {url}");
            try
            {
                // Constructing the Uri throws UriFormatException for a malformed URL, and the
                // catch below turns that into UnexpectedFailure before anything is downloaded.
                Uri dlUri = new Uri(url);
                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.InstallerName ?? $"{info.Name}.exe");

                MarkState(info.AppID, GenericDownloadAndInstallStatus.Downloading);

                Progress<double> progress = new Progress<double>();

                // Scales raw download progress into the band after the description stages: value
                // times 0.9 plus 10 for download-only requests, times 0.7 plus 10 otherwise. For
                // example, 50 becomes 55 or 45, and 100 becomes 100 or 80, matching what
                // Downloaded reports next. Progress<double> raises this through the context
                // captured at creation, or the thread pool if there is none.
                progress.ProgressChanged += (object sender, double value) =>
                {
                    double count = request.Action == ActionType.DownloadApplication ? 0.9 : 0.7;
                    value = value * count + 10;
                    ReportProgress(request, ProgressStatus.Downloading, value, intermediateResponseFunction);
                };

                isFileDownloaded = dMgr.DownloadFileParallel(url, fileName, progress, cancellationToken);
                if (isFileDownloaded && File.Exists(fileName))
                {
                    Logger.Log(Logger.LogSeverity.Debug, $"Downloaded: {Path.GetFileName(fileName)}");

                    bool isEvritraTrustedFile = false;
                    bool verifyCheckSum = false;
                    // Same two-step acceptance as in InstallApplicationOnly. A positive trust
                    // result leads to a checksum check with true. A false trust result leads to a
                    // checksum check with false only when the trusted flag came back set. Anything
                    // else is rejected.
                    if (ValidationTool.GetTrustStatus(fileName, ref isEvritraTrustedFile))
                    {
                        verifyCheckSum = ValidationTool.VerifyCheckSum(info, fileName, true);
                    }
                    else
                    {
                        if(isEvritraTrustedFile)
                        {
                            verifyCheckSum = ValidationTool.VerifyCheckSum(info, fileName, false);
                        }
                    }

                    if (!verifyCheckSum)
                    {
                        Logger.Log(Logger.LogSeverity.Warning, $"The {fileName} is not trusted.");
                        // A rejected download is deleted at once, so no unverified installer stays
                        // in the app folder for a later install-only request.
                        File.Delete(fileName);
                        isFileDownloaded = false;
                        response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorFileValidation;
                        return isFileDownloaded;
                    }

                    Logger.Log(Logger.LogSeverity.Debug, $"Installer downloaded: {fileName}");

                    ReportProgress(request, ProgressStatus.Downloaded, 0, intermediateResponseFunction);
                    response.CurrentStatus = ProgressStatus.Downloaded;
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Failed downloading: {url}.");
                    response.ResultStatus = DoDownloadAndInstallResultStatus.DownloadFailed;
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Error downloading the {info.InstallerName}");
                response.ResultStatus = DoDownloadAndInstallResultStatus.UnexpectedFailure;
                isFileDownloaded = false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the Downloading marker exists
                // only while this method runs.
                MarkState(info.AppID, GenericDownloadAndInstallStatus.Idle);
            }

            return isFileDownloaded;
        }

        /// <summary>
        /// Reads the AppID's value from the RalroTia key and parses it as a
        /// GenericDownloadAndInstallStatus name. A missing key, a missing value, unparsable text or
        /// an exception all yield Idle. Unlike the other registry helpers, this one never creates
        /// the key.
        /// </summary>
        private static GenericDownloadAndInstallStatus GetApplicationDownloadOrInstallState(string appID)
        {
            GenericDownloadAndInstallStatus state = GenericDownloadAndInstallStatus.Idle;
            try
            {
                RegistryKey rk = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", true);
                    if (rk == null)
                    {
                        rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (rk != null)
                {
                    var stateStr = rk.GetValue(appID)?.ToString();
                    rk.Close();
                    // GetValue returns null for a missing value, and TryParse of null fails, so
                    // the state falls back to Idle.
                    if (!Enum.TryParse(stateStr, out state))
                    {
                        state = GenericDownloadAndInstallStatus.Idle;
                    }
                }
                else
                {
                    state = GenericDownloadAndInstallStatus.Idle;
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Cannot read state of {appID}");
            }

            return state;
        }

        /// <summary>
        /// Stores one AppID's state as a string value named after the AppID; Idle removes the value
        /// instead, so an idle app leaves no entry in the key. Deleting a value that does not exist
        /// throws ArgumentException, which the catch reduces to an error log.
        /// </summary>
        private void MarkState(string appID, GenericDownloadAndInstallStatus state)
        {
            Logger.Log(Logger.LogSeverity.Debug, $"Mark state: {appID}:{state}");
            try
            {
                RegistryKey appKey = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", true);
                    if (appKey == null)
                    {
                        appKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }
                else
                {
                    appKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", true);
                    if (appKey == null)
                    {
                        appKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\ImController\PluginData\RalroTia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    }
                }

                if (appKey != null)
                {
                    if (state != GenericDownloadAndInstallStatus.Idle)
                    {
                        appKey.SetValue(appID, state.ToString(), RegistryValueKind.String);
                    }
                    else
                    {
                        appKey.DeleteValue(appID);
                    }
                    appKey.Close();
                }
                else
                {
                    throw new Exception($"Cannot get or create the RegistryKey: {@"SOFTWARE\Evritra\ImController\PluginData\RalroTia"}+'\\'+{appID}");
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Cannot write state of {appID}");
            }
        }

        /// <summary>
        /// Looks the AppID up in the catalog, downloads its description to AppID.xml, and returns
        /// the text only if XMLFileValidator trusts it. An untrusted file is deleted and
        /// AppDescNotSigned set; a failed download sets AppDescDownloadFailed. Every failure
        /// returns an empty string, which callers treat as no description. A trusted file stays on
        /// disk as the cache that both GetAppInformation variants read.
        /// </summary>
        private string DownloadApplicationDescription(string appID,
            Func<string, bool> intermediateResponseFunction, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string description = string.Empty;
            string descriptionFileUrl = GetDescriptionFileUrl(appID, token, ref response);

            if (string.IsNullOrEmpty(descriptionFileUrl))
            {
                return string.Empty;
            }

            try
            {
                // Constructing the Uri throws for a malformed URL, which the catch logs and turns
                // into an empty result.
                Uri dlUri = new Uri(descriptionFileUrl);

                DownloadManager dMgr = new DownloadManager();
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", appID);
                if (!Directory.Exists(path))
                {
                    if (Directory.CreateDirectory(path) == null)
                    {
                        throw new Exception($"Cannot create the {path}");
                    }
                }

                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", appID, $"{appID}.xml");
                // No progress reporter is passed, so the description download sends no progress
                // messages.
                if (dMgr.DownloadFileParallel(descriptionFileUrl, fileName, null, token))
                {
                    Logger.Log(Logger.LogSeverity.Debug, $"Downloaded: The {Path.GetFileName(fileName)}.");

                    TrustStatus trust = new XMLFileValidator().GetTrustStatus(fileName);
                    if (trust == TrustStatus.Success)
                    {
                        description = File.ReadAllText(fileName, Encoding.UTF8);
                        Logger.Log(Logger.LogSeverity.Debug, $"Trusted: {Path.GetFileName(fileName)}.");
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.AppDescNotSigned;
                        Logger.Log(Logger.LogSeverity.Warning, $"File not trusted:{trust} - {Path.GetFileName(fileName)}.");
                        File.Delete(fileName);
                    }
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.AppDescDownloadFailed;
                    Logger.Log(Logger.LogSeverity.Warning, $"Can not download {Path.GetFileName(fileName)}.");
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "Error getting the description of application.");
            }

            return description;
        }

        /// <summary>
        /// Refreshes the catalog, then reads whatever ApplicationList.xml is on disk: the new copy,
        /// or an earlier one when the refresh was skipped or failed without removing it. The file
        /// must pass XMLFileValidator again before it is parsed. The entry is found by exact,
        /// case-sensitive AppID match. Returns null or empty when the catalog or the entry is
        /// missing.
        /// </summary>
        private string GetDescriptionFileUrl(string appID, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string descriptionFileLocation = string.Empty;
            string appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", "ApplicationList.xml");

            DownloadApplicationCatalogFile(token, ref response);
            if (!File.Exists(appPath))
            {
                Logger.Log(Logger.LogSeverity.Information, "Catalog file does not exists.");
                return string.Empty;
            }

            TrustStatus trust = new XMLFileValidator().GetTrustStatus(appPath);
            if (trust == TrustStatus.Success)
            {
                Logger.Log(Logger.LogSeverity.Debug, $"File trusted: {appPath} - {trust}");
            }
            else
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogNotSigned;
                Logger.Log(Logger.LogSeverity.Warning, $"File not trusted: {appPath} - {trust}");
                return string.Empty;
            }

            ApplicationList appList = null;
            XmlSerializer deserializer = new XmlSerializer(typeof(ApplicationList));

            try
            {
                // Opened with FileShare.Read, so other readers can open it at the same time. A
                // concurrent refresh calling IsFileLocked then sees the file as in use and skips
                // its download.
                using (System.IO.Stream stream = new FileStream(appPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var reader = new System.Xml.XmlTextReader(stream)
                    {
                        Namespaces = false,
                        DtdProcessing = DtdProcessing.Ignore,
                        WhitespaceHandling = WhitespaceHandling.None,
                        Normalization = true,
                        XmlResolver = null,
                        EntityHandling = EntityHandling.ExpandCharEntities
                    })
                    {
                        appList = (ApplicationList)deserializer.Deserialize(reader);
                    }
                }
            }
            catch
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorDeserializingCatalog;
                return string.Empty;
            }

            // A missing entry sets CatalogAppNotFound; a null appList or Applications list ends up
            // there too through the null-conditional chain.
            string xmlDescriptionFileLocation = appList?.Applications?.Find(x => x.ID == appID)?.DescriptionFileLocation;
            if (string.IsNullOrEmpty(xmlDescriptionFileLocation))
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogAppNotFound;
            }

            return xmlDescriptionFileLocation;
        }

        /// <summary>
        /// Downloads ApplicationList.xml from the server named by the LSUServer value under
        /// HKLM\Constants.RegistryPath, or from Constants.LSUServer when that key or value is
        /// absent. The repository folder and catalog file name are appended to the server. An
        /// untrusted download is deleted and CatalogNotSigned set; a failed download sets
        /// CatalogDownloadFailed. Nothing is returned; the caller checks the file on disk.
        /// </summary>
        private void DownloadApplicationCatalogFile(CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string appListXML = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", "ApplicationList.xml");
            string url = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Constants.RegistryPath, "LSUServer", null) as string ?? Constants.LSUServer) + Constants.ApplicationRepositoryFolder + Constants.CatalogFileOnServer;

            // A malformed URL throws here, and this method has no catch, so the exception goes to
            // the caller.
            Uri dlUri = new Uri(url);
            DownloadManager dMgr = new DownloadManager();
            // When another handle holds the existing catalog, the download is skipped and the copy
            // already on disk is used.
            if (File.Exists(appListXML) && IsFileLocked(new FileInfo(appListXML)))
            {
                Logger.Log(Logger.LogSeverity.Warning, $"{appListXML} is processed by other thread, will use the local catalog file.");
            }
            else
            {
                bool isFileDownloaded = dMgr.DownloadFileParallel(url, appListXML, null, token);
                if (isFileDownloaded)
                {
                    Logger.Log(Logger.LogSeverity.Debug, $"Downloaded: {url}");
                    //Verify the signature
                    TrustStatus trust = new XMLFileValidator().GetTrustStatus(appListXML);
                    if (trust == TrustStatus.Success)
                    {
                        Logger.Log(Logger.LogSeverity.Debug, $"File trusted: {appListXML} - {trust}");
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogNotSigned;
                        Logger.Log(Logger.LogSeverity.Warning, $"File not trusted: {appListXML} - {trust}");
                        File.Delete(appListXML);
                    }
                }
                else
                {
                    response.ResultStatus = DoDownloadAndInstallResultStatus.CatalogDownloadFailed;
                    Logger.Log(Logger.LogSeverity.Error, $"{url} can not be downloaded.");
                }
            }
        }

        /// <summary>
        /// Opens the file with FileShare.None and returns true if that raises IOException, false if
        /// it opens; the stream is closed at once. Exceptions other than IOException, such as
        /// UnauthorizedAccessException, are not caught and reach the caller.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// A Dynamic URL comes from code in a downloaded DLL, a Fixed one straight from the
        /// description after trimming. Any other UrlType gives an empty string, which the caller
        /// reports as AppUrlNotFound.
        /// </summary>
        private string GetApplicationDownloadUrl(AppInformation info, DownloadAndInstallAppComponentRequest request, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string urlString = string.Empty;

            //If URL is dynamic, resolve the URL
            if (info.Location.UrlType == UrlType.Dynamic)
            {
                urlString = GetDynamicUrl(info, request.PrerequisiteText, token, ref response);
            }
            else if (info.Location.UrlType == UrlType.Fixed)
            {
                urlString = info.Location.Url.Trim();
            }

            return urlString;
        }

        /// <summary>
        /// Resolves an installer URL by running code from a DLL whose URL is in the description.
        /// The DLL is stored as AppID.dll and downloaded only when that file is absent, so an
        /// existing copy is reused. It must pass FileValidator before being loaded. Then the first
        /// class with a public method named GetDownloadUrl is instantiated through its
        /// parameterless constructor and called with the prerequisite text. Any failure leaves the
        /// result empty with a specific status.
        /// </summary>
        private string GetDynamicUrl(AppInformation info, string prerequisite, CancellationToken token, ref DownloadAndInstallAppComponentResponse response)
        {
            string urlString = string.Empty;
            string dllUrl = info.Location.Url.Trim();

            Logger.Log(Logger.LogSeverity.Debug, $"Using dynamic url: {dllUrl}");

            //Download the DLL
            DownloadManager dMgr = new DownloadManager();

            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, $"{info.AppID}.dll");

            bool isFileDownloaded = false;
            try
            {
                Uri dlUri = new Uri(dllUrl);
                // An existing DLL is used without downloading; InstallApplication deletes it after
                // each install attempt.
                if (!File.Exists(fileName))
                {
                    isFileDownloaded = dMgr.DownloadFileParallel(dllUrl, fileName, null, token);
                    if (!isFileDownloaded)
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorDownloadingDynamicDLL;
                    }
                }
            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Error downloading the file {Path.GetFileName(fileName)}.");
                response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorDownloadingDynamicDLL;
            }

            try
            {
                if (isFileDownloaded || File.Exists(fileName))
                {
                    Logger.Log(Logger.LogSeverity.Debug, $"Downloaded: {Path.GetFileName(fileName)}");
                    TrustStatus trust = FileValidator.GetTrustStatus(fileName);
                    // Only after this trust check does Assembly.LoadFile load the DLL by path into
                    // the current process.
                    if (trust == TrustStatus.Success)
                    {
                        Logger.Log(Logger.LogSeverity.Debug, $"File trusted: {Path.GetFileName(fileName)}");
                        //Load the file
                        Assembly assembly = Assembly.LoadFile(fileName);
                        Logger.Log(Logger.LogSeverity.Debug, $"{Path.GetFileName(fileName)} loaded.");
                        Type[] assemblyTypes = assembly.GetTypes();
                        foreach (Type type in assemblyTypes)
                        {
                            MethodInfo[] methodInfos = type.GetMethods();
                            foreach (MethodInfo methodInfo in methodInfos)
                            {
                                // GetMethods lists only public methods, instance and static. The
                                // first match by name across all types wins, and
                                // Activator.CreateInstance needs a public parameterless
                                // constructor.
                                if (methodInfo.Name == "GetDownloadUrl" && type.IsClass)
                                {
                                    Logger.Log(Logger.LogSeverity.Debug, $"Method GetDownloadUrl found.");
                                    object objectClass = Activator.CreateInstance(type);
                                    // The return value is converted with ToString; a null return
                                    // throws, and the catch reports
                                    // ErrorInvokingDynamicRelatedMethods.
                                    urlString = methodInfo.Invoke(objectClass, new object[] { prerequisite }).ToString();//pass the prerequisite text to dynamic url generator

                                    Logger.Log(Logger.LogSeverity.Debug, $"The installer's url is {urlString}");
                                    return urlString;
                                }
                            }
                        }
                    }
                    else
                    {
                        response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorValidatingDynamicDLL;
                        Logger.Log(Logger.LogSeverity.Warning, $"File not trusted: {trust} - {Path.GetFileName(fileName)}.");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"{Path.GetFileName(fileName)} can not be downloaded or does not exist.");
                }
            }
            catch (Exception)
            {
                response.ResultStatus = DoDownloadAndInstallResultStatus.ErrorInvokingDynamicRelatedMethods;
                Logger.Log(Logger.LogSeverity.Error, $"Error downloading or loading the file {Path.GetFileName(fileName)}.");
            }

            return urlString;
        }

        /// <summary>
        /// For .msi files, runs msiexec from the system directory with /i and the quoted installer
        /// path, followed by the configured parameters. Other files run directly with those
        /// parameters. Both go through LaunchUserProcess, whose return value is used as the
        /// installer's exit code.
        /// </summary>
        private int LaunchProcessAsUser(AppInformation info, bool visible)
        {
            string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.InstallerName);
            Logger.Log(Logger.LogSeverity.Debug, $"appname: {filepath} {info.Install.CmdParameter.Content}");

            string fileName = string.Empty;
            string arguments = string.Empty;

            if (IsMSIInstaller(filepath))
            {
                fileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                string temp = $"/i \"{filepath}\"";
                arguments = $"{temp} {info.Install.CmdParameter.Content}";
                Logger.Log(Logger.LogSeverity.Debug, $"Command: {fileName} {arguments}");
                return Tvsu.Util.ProcessLauncher.LaunchUserProcess(fileName, arguments, null, visible, false);
            }
            else
            {
                fileName = filepath;
                arguments = info.Install.CmdParameter.Content;
                Logger.Log(Logger.LogSeverity.Debug, $"Command: {fileName} {arguments}");
                return Tvsu.Util.ProcessLauncher.LaunchUserProcess(fileName, arguments, null, visible, false);
            }
        }

        /// <summary>
        /// Runs the installer elevated through PowerShell. A one-line script starts the target with
        /// Start-Process -Verb runas, waits for it and exits with its ExitCode, so PowerShell's own
        /// exit code carries the installer's. The script is passed with -EncodedCommand, which
        /// takes Base64 of UTF-16LE text, hence Encoding.Unicode. -ExecutionPolicy Bypass is
        /// appended after it.
        /// </summary>
        private int LaunchProcessAsAdmin(AppInformation info, bool visible)
        {
            string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.InstallerName);

            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32", @"WindowsPowerShell\v1.0\powershell.exe");
            string encodedString = "-EncodedCommand";

            //Set -ExecutionPolicy Bypass to make sure msiexec.exe or exe can be launched by powershell.
            string ExecutionPolicy = "-ExecutionPolicy Bypass";

            //放到一个powershell里执行, 支持所有可能的参数可能性
            string arguments = string.Empty;          

            //Encode
            string base64 = string.Empty;
                    string encodedArgs = string.Empty;

            int nReturn = 0;

            if (IsMSIInstaller(filepath))
            {               
                    string msiexec = Path.Combine(Environment.SystemDirectory, @"msiexec.exe");
                    // For .msi files the script starts msiexec, passing /i, the installer path and
                    // the configured parameters as one argument string.
                    string fileDetail = $"/i {filepath} {info.Install.CmdParameter.Content}";
                    arguments = $"exit (Start-Process -PassThru -Wait -FilePath \"{msiexec}\" -ArgumentList \"{fileDetail}\" -Verb runas).ExitCode";

                    base64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(arguments));

                    encodedArgs = $"{encodedString} {base64} {ExecutionPolicy}";
                    Logger.Log(Logger.LogSeverity.Debug, $"Command: {fileName} {encodedString} {arguments} {ExecutionPolicy}");
                    Logger.Log(Logger.LogSeverity.Debug, $"Encoded command: {fileName} {encodedArgs}");
                    nReturn = Tvsu.Util.ProcessLauncher.LaunchUserProcess(fileName, encodedArgs, null, visible, true);
                }
                else
                {
                    // For other files the parameters go through -ArgumentList only when present;
                    // an empty Content leaves the option out.
                    string temp = !string.IsNullOrEmpty(info.Install.CmdParameter?.Content) ? $"-ArgumentList \"{info.Install.CmdParameter.Content}\"" : string.Empty;
                    arguments = $"exit (Start-Process -PassThru -Wait -FilePath \"{filepath}\" {temp} -Verb runas).ExitCode";
                    base64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(arguments));

                    encodedArgs = $"{encodedString} {base64} {ExecutionPolicy}";
                    Logger.Log(Logger.LogSeverity.Debug, $"Command: {fileName} {encodedString} {arguments} {ExecutionPolicy}");
                    Logger.Log(Logger.LogSeverity.Debug, $"Encoded command: {fileName} {encodedArgs}");
                    nReturn = Tvsu.Util.ProcessLauncher.LaunchUserProcess(fileName, encodedArgs, null, visible, true);
                }
                return nReturn;
        }

        /// <summary>
        /// Starts the installer path directly with the configured parameters through
        /// LaunchSystemProcessInUserSession. There is no msiexec wrapping here, so an .msi path is
        /// passed as is. The two ref results are not used; only the exit code is returned.
        /// </summary>
        private int LaunchProcessAsSystem(AppInformation info, bool visible)
        {
            string filepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "SystemPluginData", "RalroTia", "GeneralDownload", info.AppID, info.InstallerName);
            Logger.Log(Logger.LogSeverity.Debug, $"appname: {filepath} {info.Install.CmdParameter.Content}");

            bool bAlreadyRun = false;
            string strAppPath = string.Empty;

            int nExitCode = Tvsu.Util.ProcessLauncher.LaunchSystemProcessInUserSession(filepath, info.Install.CmdParameter.Content, null, visible,
                                                                          ref bAlreadyRun, ref strAppPath);

            return nExitCode;
        }

        /// <summary>
        /// Compares the extension ignoring case: setup.MSI counts as MSI, while setup.exe and a
        /// name without an extension do not.
        /// </summary>
        private bool IsMSIInstaller(string filename)
        {
            string extension = Path.GetExtension(filename);
            return extension.ToLower() == ".msi";
        }

        #endregion
    }
}
