/*
 * Handles the system-update plug-in's contract requests and events by passing each one to a single
 * SystemUpdateAgent owned by the instance. Each public handler fits the broker's common signature.
 * Most first refresh the metrics preference, and those that search, install or report status also
 * call UpdateRepositoryLocationPolicy; they then call a private method that deserializes the
 * command parameter, calls the agent, serializes the reply and tags it with the matching data type
 * in a complete BrokerResponseTask. Check-for-updates and download-and-install consult the agent's
 * running-instance flag: a request arriving while another run is active gets a
 * same-instances-running status, and a run that ends or fails clears the flag. The event handlers
 * mostly start agent work on the thread pool without waiting for it and ask to stay loaded for 180
 * minutes.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Tvsu.Engine;
using Tvsu.Util;
using Tvsu.Util.Log;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
    using CoreTypesEvents = Evritra.Modern.CoreTypes.Events;
    using Logic = Tvsu.Logic;
    using Util = Tvsu.Util;
    using Beans = Tvsu.Beans;

    /// <summary>
    /// One agent lives as long as this instance, so whatever agent state one call leaves behind is
    /// seen by the next request or event.
    /// </summary>
    internal class RequestResponder
    {       
        private readonly SystemUpdateAgent _systemUpdateAgent;
        /// <summary>
        /// Shared by all instances; some methods log through the static Logger instead, so this
        /// class writes through two logging APIs.
        /// </summary>
        private static TvsuLogger logger = TvsuLogger.Instance;
       
        /// <summary>
        /// The agent must exist before the two setup calls because both use it. AD policy and the
        /// schedule are applied before the folder permission check, and an exception in either call
        /// fails construction.
        /// </summary>
        public RequestResponder()
        {
            _systemUpdateAgent = new SystemUpdateAgent();

            //bug 271931: Update AD policy setting in the Provider class
            UpdateADPolicySettings();

            //Bug 371175 - SU Team Team CTQ can't be closed
            CheckDataFolderPermission();
        }

        /// <summary>
        /// None of the public handlers passes the cancellation token on, and only those that
        /// search, install or report status forward the intermediate callback.
        /// </summary>
        public async Task<BrokerResponseTask> GetCapabilityAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            // Most handlers call this first so that the agent work they trigger runs under the
            // current metrics preference.
            _systemUpdateAgent.SetMetricsPreference();
            return await Get_Capabilities();            
        }

        public async Task<BrokerResponseTask> SetUNCCredentialAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Set_UNCCredential(request);
        }

        /// <summary>
        /// Order matters here: the metrics preference first, then the repository-location policy,
        /// then the query, so the count is taken after the policy has been reloaded.
        /// </summary>
        public async Task<BrokerResponseTask> GetCriticalUpdateNumberAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            return await Get_CriticalUpdateNumber(request);
        }

        /// <summary>
        /// This handler and the next two skip the metrics and policy calls and go straight to the
        /// agent.
        /// </summary>
        public async Task<BrokerResponseTask> GetUpdateParametersAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Get_UpdateParameters();
        }

        public async Task<BrokerResponseTask> GetUpdateHistoryAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Get_UpdateHistory();
        }

        public async Task<BrokerResponseTask> GetMostRecentUpdateInfoAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Get_MostRecentUpdateInfo();
        }

        public async Task<BrokerResponseTask> DoExitWindowsAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Do_ExitWindows(request);
        }

        /// <summary>
        /// The answer carries an Error object and no ContractResponse; see Do_UnloadPlugin.
        /// </summary>
        public async Task<BrokerResponseTask> DoUnloadPluginAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Do_UnloadPlugin(request);
        }

        public async Task<BrokerResponseTask> SetProxyAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Set_Proxy(request);
        }

        /// <summary>
        /// The callback is forwarded so the agent can send progress to the caller before the final
        /// answer.
        /// </summary>
        public async Task<BrokerResponseTask> GetAvailableUpdatesAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            return await Get_AvailableUpdates(request, intermediateResponseFunction);
        }

        public async Task<BrokerResponseTask> DownloadAndInstallUpdatesAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            return await Do_DownloadAndInstallUpdates(request, intermediateResponseFunction);
        }

        /// <summary>
        /// Only the metrics preference is refreshed; the repository-location policy is not reloaded
        /// for progress control.
        /// </summary>
        public async Task<BrokerResponseTask> ControlUpdateProgressAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            return await Do_ControlUpdateProgress(request);
        }

        public async Task<BrokerResponseTask> GetSchedulerAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await Get_Scheduler();
        }

        public async Task<BrokerResponseTask> SetSchedulerAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            return await Set_Scheduler(request);
        }

        /// <summary>
        /// This answer asks for a 180-minute keep-alive instead of reporting a percentage; see
        /// Get_Status.
        /// </summary>
        public async Task<BrokerResponseTask> GetStatusAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            return await Get_Status(request, intermediateResponseFunction);
        }

        /// <summary>
        /// Follows the same pattern as the Async handlers despite its name.
        /// </summary>
        public async Task<BrokerResponseTask> GetIgnoredUpdates(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            return await Get_IgnoredUpdates(request);
        }

        public async Task<BrokerResponseTask> SetIgnoredUpdates(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            _systemUpdateAgent.SetMetricsPreference();
            return await Set_IgnoredUpdates(request);
        }

        /// <summary>
        /// The agent call is synchronous, so Task.FromResult returns an already finished task. A
        /// malformed parameter throws before any agent call and faults the task the public handler
        /// returns.
        /// </summary>
        private Task<BrokerResponseTask> Do_ControlUpdateProgress(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<ControlUpdateRequest>(request.Command.Parameter);

            var response = _systemUpdateAgent.SystemUpdate_ControlUpdateProgress(requestPayload);

            string responseSerialized = Serializer.Serialize<ControlUpdateResponse>(response);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeControlUpdateProgress,
                    }
                }
            };

            return Task.FromResult(result);
        }

        private Task<BrokerResponseTask> Get_Capabilities()
        {
            var capabilityResponse = _systemUpdateAgent.GetCapabilities();

            // The type is named in full at the call site.
            string responseSerialized = Serializer.Serialize<Evritra.Modern.CoreTypes.Contracts.Capabilities.CapabilityResponse.CapabilityResponse>(capabilityResponse);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetCapability,
                    }
                }
            };

            return Task.FromResult(result);
        }

        private Task<BrokerResponseTask> Set_UNCCredential(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SetUNCCredentialRequest>(request.Command.Parameter);

            var response = _systemUpdateAgent.SetUNCCredential(requestPayload);

            string responseSerialized = Serializer.Serialize<SetUNCCredentialResponse>(response);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeSetUNCCredential,
                    }
                }
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Unlike its neighbours, this method is async because the agent's count is awaited; the
        /// finished result is returned directly.
        /// </summary>
        private async Task<BrokerResponseTask> Get_CriticalUpdateNumber(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<CriticalUpdateRequest>(request.Command.Parameter);

            var response = await _systemUpdateAgent.GetCriticalUpdateNumber(requestPayload);

            string responseSerialized = Serializer.Serialize<CriticalUpdateNumberResponse>(response);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetCriticalUpdateNumber,
                    }
                }
            };

            return result;
        }

        private Task<BrokerResponseTask> Get_UpdateParameters()
        {
            var updateParameters = _systemUpdateAgent.GetUpdateParameters();

            string responseSerialized = Serializer.Serialize<UpdateParameters>(updateParameters);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetUpdateParameters,
                    }
                }
            };

            return Task.FromResult(result);
        }

        private Task<BrokerResponseTask> Get_UpdateHistory()
        {
            var updateHistory = _systemUpdateAgent.GetUpdateHistory();

            string responseSerialized = Serializer.Serialize<UpdateHistory>(updateHistory);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetUpdateHistory,
                    }
                }
            };

            return Task.FromResult(result);
        }

        private Task<BrokerResponseTask> Get_MostRecentUpdateInfo()
        {
            var updateHistory = _systemUpdateAgent.GetMostRecentUpdateInfo();

            string responseSerialized = Serializer.Serialize<MostRecentUpdateInfo>(updateHistory);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetMostRecentUpdateInfo,
                    }
                }
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Passes the deserialized request to the agent unchanged and wraps its answer.
        /// </summary>
        private Task<BrokerResponseTask> Do_ExitWindows(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<ExitWindowsRequest>(request.Command.Parameter);

            var response = _systemUpdateAgent.DoExitWindows(requestPayload);

            string responseSerialized = Serializer.Serialize<ExitWindowsResponse>(response);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeDoExitWindows,
                    }
                }
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Error is always a new FailureData, even on success; only a non-empty ResultDescription
        /// shows that the unload threw.
        /// </summary>
        private Task<BrokerResponseTask> Do_UnloadPlugin(ContractRequest request)
        {
            BrokerResponseTask result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                Error = new FailureData()
            };

            try
            {
                // No mitigation is required if an exception has been hit
                _systemUpdateAgent.UnloadPlugin(true);
            }
            catch (Exception ex)
            {
                // The exception message reaches the caller through ResultDescription; this log
                // line itself carries no details.
                Logger.Log(Logger.LogSeverity.Error, "Throws exception when handling the Do-UnloadPlugin Request");
                result.Error.ResultDescription = ex.Message;
            }

            return Task.FromResult(result);
        }        

        /// <summary>
        /// Same deserialize, call, serialize and wrap steps as the other setters, with
        /// DataTypeSetProxy.
        /// </summary>
        private Task<BrokerResponseTask> Set_Proxy(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SetProxyRequest>(request.Command.Parameter);
            var responsePayload = _systemUpdateAgent.SystemUpdate_SetProxy(requestPayload);
            string responseSerialized = Serializer.Serialize<SetProxyResponse>(responsePayload);
            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeSetProxy,
                    }
                }
            };
            return Task.FromResult(result);
        }

        private async Task<BrokerResponseTask> Get_AvailableUpdates(ContractRequest request, Func<string, bool> intermediateResponseFunction)
        {
            // Deserialization sits outside the try, so a malformed parameter faults the task
            // before the running flag or task list is touched.
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<UpdateInformationRequest>(request.Command.Parameter);

            // Status starts as null; the catch block tells a failure in this run apart from the
            // other-run case by that value.
            UpdateInformationResponse responsePayload = new UpdateInformationResponse();
            try
            {
                // If another check or install is already running, this request does not start a
                // second one.
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    logger.Info($"Get_AvailableUpdates instances is running!");
                    // The status is the enum member's numeric value as a decimal string, not its
                    // name.
                    responsePayload.Status = Convert.ToUInt32(Logic.ProgressThread.ResultStatus.ThereAreSameInstancesRunning).ToString();
                    // An empty array, not null, so the serialized answer holds an empty update
                    // list.
                    responsePayload.UpdateInfo = new UpdateInformation[0] { };
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(intermediateResponseFunction, SystemUpdateAgent.MSG_TYPE.GetAvailableUpdate);
                    // Builds text such as "Failure-rc=therearesameinstancesrunning": the Failure
                    // member's name, "-rc=" and the lower-cased result name.
                    string taskResult = Util.MetricEventFactory.Constants.TaskResult.Failure.ToString() + "-rc=" +
                      Logic.ProgressThread.ResultStatus.ThereAreSameInstancesRunning.ToString().ToLower();

                    // The refused request is recorded as an exception metric with the manual-check
                    // prefix.
                    NewMetricCollection.Exception(new Util.MetricEventFactory.ExceptionEventTaskParams
                    {
                        ExceptionInfo = "Manual check for updates exception:" + taskResult
                    });
                }
                else
                {
                    // LaunchMode is static, so ManualSearch stays set for every later metric event
                    // until something else changes it.
                    Util.MetricEventFactory.LaunchMode = Util.MetricEventFactory.Constants.Trigger.ManualSearch.ToString();
                    _systemUpdateAgent.IsStartScheduler(false);
                    // The task list is created before the search; afterwards the result is stored
                    // and the stage reset, so the list reflects the finished check.
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeManualSearch();
                    // Awaited; progress reaches the caller through the callback while the search
                    // runs.
                    responsePayload = await _systemUpdateAgent.SystemUpdate_GetAvailableUpdates(requestPayload, intermediateResponseFunction);
                    UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(TranslateToCheckForUpdatesResult(responsePayload));
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                    // Broadcasts a None status, and only then is the running flag cleared, so no
                    // new run can start before the final status goes out.
                    _systemUpdateAgent.SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.None, string.Empty);
                    _systemUpdateAgent.Set_IsInstancesRunning(false);
                }

            }
            catch (Exception ex)
            {
                logger.Info($"An unknown error occurred in Check for Update!{ex.ToString()}");
                // A request that found another run active does not own that run, so it must not
                // reset the stage or flag that belong to it.
                if (responsePayload.Status != Convert.ToUInt32(Logic.ProgressThread.ResultStatus.ThereAreSameInstancesRunning).ToString())
                {
                    // This check's own run failed: it answers the error and lets later checks start.
                    responsePayload.Status = responsePayload.Status ?? Convert.ToUInt32(Logic.ProgressThread.ResultStatus.UnknownError).ToString();
                    // Stage and flag are reset so that the next check-for-updates can start.
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.None);
                    _systemUpdateAgent.Set_IsInstancesRunning(false);
                }
            }

            // Every outcome is serialized the same way: a result, an error status or the other-run
            // status, in a broker task marked complete.
            string responseSerialized = Serializer.Serialize<UpdateInformationResponse>(responsePayload);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetAvailableUpdates,
                    }
                }
            };

            return result;
        }

        /// <summary>
        /// A null response gives an empty result with null fields; otherwise Status and UpdateInfo
        /// are copied by reference.
        /// </summary>
        private CheckForUpdatesResult TranslateToCheckForUpdatesResult(UpdateInformationResponse updateInformation)
        {
            CheckForUpdatesResult checkForUpdates = new CheckForUpdatesResult();
            try
            {
                if (updateInformation != null)
                {
                    checkForUpdates.Status = updateInformation.Status;
                    checkForUpdates.UpdateInfo = updateInformation.UpdateInfo;
                }
            }
            catch (Exception ex)
            {
                logger.Info($"Exception TranslateToUpdateResultList :{ex.ToString()}");
            }
            return checkForUpdates;
        }

        private async Task<BrokerResponseTask> Do_DownloadAndInstallUpdates(ContractRequest request, Func<string, bool> intermediateResponseFunction)
        {
            // As in the check path, a malformed parameter faults the task before the running flag
            // is consulted.
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<DownloadAndInstallRequest>(request.Command.Parameter);
            var responsePayload = new DownloadAndInstallResponse();
            // Becomes true only when an updated package of reboot type Reboot_RAC succeeded; it
            // triggers DelayedReboot.
            bool isContinueToReboot = false;
            try
            {
                if (_systemUpdateAgent.Get_IsInstancesRunning())
                {
                    logger.Info($"Do_DownloadAndInstallUpdates instances is running!");
                    // Unlike the check path, a refused install records no exception metric.
                    responsePayload.Status = Convert.ToUInt32(Logic.ProgressThread.ResultStatus.ThereAreSameInstancesRunning).ToString();
                    responsePayload.UpdateResultItem = new ResultItem[0] { };
                    _systemUpdateAgent.SendProgressMsgIfInstanceIsRunning(intermediateResponseFunction, SystemUpdateAgent.MSG_TYPE.DownloadAndInstall);
                }
                else
                {                    
                    Util.MetricEventFactory.LaunchMode = Util.MetricEventFactory.Constants.Trigger.ManualSearch.ToString();
                    _systemUpdateAgent.IsStartScheduler(false);
                    // Once the agent returns, the flag is cleared right away, before the reboot
                    // scan, so an exception during the scan leaves the flag already cleared.
                    responsePayload = await _systemUpdateAgent.SystemUpdate_DownloadAndInstallUpdates(requestPayload, intermediateResponseFunction);
                    _systemUpdateAgent.Set_IsInstancesRunning(false);

                    //Get the update item of which reboot type is reboot rac
                    if ((responsePayload.UpdateResultItem!=null)&&(responsePayload.UpdateResultItem.Length>0))
                    {
                        // Fills both maps by ref; PluginData maps a package ID to its Update, and
                        // the reverse map is not used here.
                        var PluginData = new System.Collections.Generic.Dictionary<string, Beans.Update>();
                        var rePluginData = new System.Collections.Generic.Dictionary<Beans.Update, string>();
                        PluginDataBase.Instance.GetPluginDataBase(ref PluginData, ref rePluginData);
                        foreach (var item in responsePayload.UpdateResultItem)
                        {
                            // The indexer throws KeyNotFoundException for a PackageID missing from
                            // PluginData; the catch then keeps the agent's Status, and no reboot
                            // is started because the flag stays false.
                            if (PluginData[item.PackageID].Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.Reboot_RAC)
                            {
                                // Compares the result text with the enum name, so only an
                                // actionResult of exactly "Success" counts.
                                if (item.actionResult == SystemUpdateAgent.DownloadInstallResult.Success.ToString())
                                {
                                    isContinueToReboot = true;
                                    // One successful Reboot_RAC package is enough to schedule the
                                    // reboot.
                                    break;
                                }
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                logger.Info($"An unknown error occurred in DownloadAndInstallUpdates Time!{ex.ToString()}");
                // A null Status means the agent call itself threw, so nothing else has cleared the
                // flag yet; an agent answer or the other-run status skips this block.
                if (responsePayload.Status == null)
                {
                    // This run failed before it ended: it answers the error and lets later runs start.
                    responsePayload.Status = Convert.ToUInt32(Logic.ProgressThread.ResultStatus.UnknownError).ToString();
                    _systemUpdateAgent.Set_IsInstancesRunning(false);
                }
            }
            string responseSerialized = Serializer.Serialize<DownloadAndInstallResponse>(responsePayload);

            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeDownloadAndInstallUpdates,
                    }
                }
            };

            //define a rule to reboot the PC.
            if (isContinueToReboot)
            {
                // Started after the answer is built and not awaited, so the answer returns while
                // DelayedReboot runs on the thread pool.
                Task.Factory.StartNew(DelayedReboot);
            }

            return result;
        }

        private Task<BrokerResponseTask> Get_Scheduler()
        {
            // The schedule is read straight from the agent without a metrics or policy call.
            var responsePayload = _systemUpdateAgent.SystemUpdate_GetUpdateSchedule();
            string responseSerialized = Serializer.Serialize<ScheduleResponse>(responsePayload);
            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeScheduleResponse,
                    }
                }
            };
            return Task.FromResult(result);
        }

        private Task<BrokerResponseTask> Set_Scheduler(ContractRequest request)
        {
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SetScheduleRequest>(request.Command.Parameter);
            // false marks a request from a caller; the constructor's policy refresh calls the same
            // method with true.
            var responsePayload = _systemUpdateAgent.SystemUpdate_SetUpdateSchedule(requestPayload, false);
            string responseSerialized = Serializer.Serialize<ScheduleResponse>(responsePayload);
            var result = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = responseSerialized,
                        DataType = ContractConstants.Get.DataTypeScheduleResponse,
                    }
                }
            };
            return Task.FromResult(result);
        }

        private async Task<BrokerResponseTask> Get_Status(ContractRequest request, Func<string, bool> intermediateResponseFunction)
        {
            var statusResponse = new SystemUpdateStatusResponse();
            try
            {
                // Deserialization is inside the try here, so a malformed parameter produces an
                // UnknownError status instead of a faulted task.
                var statusRequest = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SystemUpdateStatusRequest>(request.Command.Parameter);
                statusResponse = await _systemUpdateAgent.SystemUpdate_GetStatus(statusRequest, intermediateResponseFunction);
            }
            catch (Exception ex)
            {
                logger.Info($"An unknown error occurred in Get_Status!{ex.ToString()}");
                // Sets only StatusCode on whatever response exists at that point, the empty one or
                // the agent's.
                statusResponse.StatusCode = Convert.ToUInt32(Logic.ProgressThread.ResultStatus.UnknownError).ToString();
            }

            string statusResponseSerialized = Serializer.Serialize<SystemUpdateStatusResponse>(statusResponse);

            // PercentageComplete keeps its default; instead the answer asks the host to keep the
            // plug-in loaded for MAX_ALIVE_MINUTES.
            var result = new BrokerResponseTask
            {
                IsComplete = true,
                KeepAliveMinutes = MAX_ALIVE_MINUTES,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData
                    {
                        Data = statusResponseSerialized,
                        DataType = ContractConstants.Get.DataTypeGetStatus,
                    }
                }
            };

            return result;
        }

        private void CheckDataFolderPermission()
        {
            _systemUpdateAgent.CheckDirectoryPermission();
        }
        /// <summary>
        /// 180 minutes, three hours; used by Get_Status and by all three event answers.
        /// </summary>
        const int MAX_ALIVE_MINUTES = 180;
        /// <summary>
        /// bug 271931: Update AD policy setting when ctq react start
        /// </summary>
        private void UpdateADPolicySettings()
        {
            // Policy is read first, then the schedule is created, then an empty schedule list is
            // applied with true, so the schedule setter runs after both.
            ADPolicyAgent.UpdatePolicy();
            _systemUpdateAgent.CreateSchedule();
            // A fixed request whose ScheduleList is empty.
            var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SetScheduleRequest>("<?xml version=\"1.0\" encoding=\"utf-16\"?><SetScheduleRequest xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><ScheduleList></ScheduleList></SetScheduleRequest>");
            _systemUpdateAgent.SystemUpdate_SetUpdateSchedule(requestPayload, true);
        }

        /// <summary>
        /// Compared to the event's KeyPath with ==, which is exact and case-sensitive and has no
        /// hive prefix.
        /// </summary>
        private static readonly string strSchedulerRegistryKey = "SOFTWARE\\Evritra\\SystemUpdatePlugin\\Scheduler";
        public async Task<EventResponse> OnRegistryChangeEventAsync(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Information, "OnRegistryChangeEventAsync start!");
            // The registry event arrives serialized in the reaction's Parameter.
            var registryEvent = Evritra.Modern.Utilities.Services.Serializer.Deserialize<CoreTypesEvents.Registry.RegistryEventReaction>(reaction.Parameter);

            //Single out one key for scheduler
            if (registryEvent.KeyPath == strSchedulerRegistryKey)
            {
                _systemUpdateAgent.SetMetricsPreference();
                //FIX Bug 267 778 & Bug 264 423: Handle the pull request when the related registry key status changed. 
                ADPolicyAgent.UpdateRepositoryLocationPolicy();
                // Not awaited: the event answer returns at once, and an exception thrown by the
                // agent call is not observed here.
                Task.Run(() =>
                {
                    return _systemUpdateAgent.OnRegistryChangeEvent();
                });
            }
            else if (registryEvent.KeyPath == ADPolicyAgent.strADPolicyRegistryKey)
            {
                // Runs synchronously, so the event answer waits for the full AD policy refresh;
                // any other key path only logs and returns.
                UpdateADPolicySettings();
            }

            logger.Info($"OnRegistryChangeEventAsync end!");
            // Task.FromResult is already complete, so this await returns immediately.
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = MAX_ALIVE_MINUTES,
                Data = string.Empty,
            });
        }

        /// <summary>
        /// FIX Bug 267 778 & Bug 264 423: Copy update package locally when user login.
        /// </summary>
        public async Task<EventResponse> OnUserLoginEventAsync(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Information, "OnUserLoginEventAsync start!");
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            // The schedule is created synchronously before the login work is handed to the thread
            // pool.
            _systemUpdateAgent.CreateSchedule();
            Task.Run(() =>
            {
                // Like the registry case, this work is fire-and-forget, so the 180-minute
                // keep-alive answer does not wait for it.
                return _systemUpdateAgent.OnUserLoginEvent();
            });
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = MAX_ALIVE_MINUTES,
                Data = string.Empty,
            });
        }

        /// <summary>
        /// FIX Bug 264 423: Copy update package locally when network status changed.
        /// </summary>
        public async Task<EventResponse> OnNetworkStatusChangedEventAsync(EventReaction reaction)
      {
            Logger.Log(Logger.LogSeverity.Information, "OnNetworkStatusChangedEventAsync start!");
            _systemUpdateAgent.SetMetricsPreference();
            ADPolicyAgent.UpdateRepositoryLocationPolicy();
            // Network changes get the same fire-and-forget handling, without the schedule step.
            Task.Run(() =>
            {
                return _systemUpdateAgent.OnNetworkStatusChangedEvent();
            });
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = MAX_ALIVE_MINUTES,
                Data = string.Empty,
            });
      }

      /// <summary>
      /// Get the Ignored Updates from DB
      /// </summary>
      private Task<BrokerResponseTask> Get_IgnoredUpdates(ContractRequest request)
      {
         var IgnoredList = _systemUpdateAgent.GetIgnoredUpdates();

         // The serialized type is inferred from what the agent returns.
         string responseSerialized = Serializer.Serialize(IgnoredList);

         var result = new BrokerResponseTask
         {
            IsComplete = true,
            PercentageComplete = 100,
            ContractResponse = new ContractResponse
            {
               ContractVersion = ContractConstants.Get.ContractVersion,
               Response = new ResponseData
               {
                  Data = responseSerialized,
                  DataType = ContractConstants.Get.DataTypeGetIgnoredUpdates,
               }
            }
         };

         return Task.FromResult(result);
      }

      /// <summary>
      /// Set the Ignored Updates to DB
      /// </summary>
      private Task<BrokerResponseTask> Set_IgnoredUpdates(ContractRequest request)
      {
         var requestPayload = Evritra.Modern.Utilities.Services.Serializer.Deserialize<SetIgnoredUpdateRequest>(request.Command.Parameter);

         // The agent returns the list after applying the request, and that list is serialized as
         // the answer.
         var IgnoredList = _systemUpdateAgent.SetIgnoredUpdates(requestPayload);

         string responseSerialized = Serializer.Serialize(IgnoredList);

         var result = new BrokerResponseTask
         {
            IsComplete = true,
            PercentageComplete = 100,
            ContractResponse = new ContractResponse
            {
               ContractVersion = ContractConstants.Get.ContractVersion,
               Response = new ResponseData
               {
                  Data = responseSerialized,
                  DataType = ContractConstants.Get.DataTypeSetIgnoredUpdates,
               }
            }
         };

         return Task.FromResult(result);
      }
      /// <summary>
      /// When the pkg is reboot_rac,rebooting should be delayed within 5 minutes 
      /// after its installation has been completed.
      /// </summary>
      private void DelayedReboot()
      {
          // 1000 * 60 * 5 = 300000 ms, five minutes. Enabled = true starts the timer at once, and
          // because AutoReset defaults to true, Elapsed fires at every interval while the timer
          // lives.
          System.Timers.Timer rebootTimer = new System.Timers.Timer(1000 * 60 * 5)
          {
              Enabled = true
          };
          // Elapsed runs on a thread-pool thread and restarts the system when the interval ends.
          rebootTimer.Elapsed += (o, e) =>
          {
              ExitWindows.RestartSystem();
          };
          // If the agent approves within Constants.REBOOT_TIMEOUT, the restart happens now; the
          // timer is already counting during this check.
          if (_systemUpdateAgent.IsContinueToRebootSystem(Constants.REBOOT_TIMEOUT))
          {
              ExitWindows.RestartSystem();
          }
          else
          {
              // Blocks this pool thread for five minutes, by which time the timer's first tick has
              // called RestartSystem.
              Task.Delay(1000 * 60 * 5).Wait();
          }
      }
   }
}
