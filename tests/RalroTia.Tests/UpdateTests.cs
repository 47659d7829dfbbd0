/*
 * Runs the update jobs against the catalog that Repository writes: search, download and install,
 * history, critical counts, most-recent info, progress control and status resume. Start builds a
 * host with that repository. The helpers serialize each request type and unwrap the Data payload
 * of final or intermediate responses. host.Intermediate gathers progress across every request on a
 * host, so tests clear it before the request whose progress they check. Timestamps are compared in
 * whole UTC seconds because they are parsed with the sortable "s" pattern, which has no fractions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Xunit;

namespace RalroTia.Tests
{
    /// <summary>The update jobs against the four-update repository (bios, audio Reboot_RAC, camera needing audio, hotkey without its file).</summary>
    public class UpdateTests
    {
        /// <summary>
        /// Listed in catalog order, which result and status lists are compared against.
        /// </summary>
        private static readonly string[] All = { "bios", "audio", "camera", "hotkey" };

        private static PluginHost Start()
        {
            return new PluginHost(Repository.Install);
        }

        private static T Data<T>(BrokerResponseTask task)
        {
            return Serializer.Deserialize<T>(task.ContractResponse.Response.Data);
        }

        private static string SearchRequest()
        {
            return Serializer.Serialize(new UpdateInformationRequest { Language = "en" });
        }

        private static UpdateInformationResponse Search(PluginHost host)
        {
            return host.Request<UpdateInformationResponse>("Get-AvailableUpdates", SearchRequest());
        }

        private static string InstallRequest(params string[] ids)
        {
            // Each id becomes one item with action DownloadAndInstall, in the order given.
            return Serializer.Serialize(new DownloadAndInstallRequest { UpdateItem = ids.Select(id => new Item { PackageID = id, action = "DownloadAndInstall" }).ToArray() });
        }

        private static string Control(PluginHost host, string type)
        {
            // Returns only controlreturn's Status, so a response without controlreturn throws
            // here.
            return host.Request<ControlUpdateResponse>("Do-ControlUpdateProgress",
                Serializer.Serialize(new ControlUpdateRequest { control = new ControlItem { type = type } })).controlreturn.Status;
        }

        private static CriticalUpdateNumberResponse Critical(PluginHost host, string method)
        {
            return host.Request<CriticalUpdateNumberResponse>("Get-CriticalUpdateNumber",
                Serializer.Serialize(new CriticalUpdateRequest { Language = "en", RetrievalMethod = method }));
        }

        private static Dictionary<string, string>[] History(PluginHost host)
        {
            return host.Request<UpdateHistory>("Get-UpdateHistory").UpdateHistoryList
                .Select(h => h.UpdateAttributeItemList.ToDictionary(a => a.name, a => a.value)).ToArray();
        }

        private static DateTime Time(string value)
        {
            return DateTime.ParseExact(value, "s", CultureInfo.InvariantCulture);
        }

        private static DateTime UtcSecond()
        {
            DateTime now = DateTime.UtcNow;
            // Truncates to the whole second, so 12:00:05.730 becomes 12:00:05. A timestamp written
            // without fractions later in the same second is then not earlier than this value.
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        }

        [Fact]
        public void GetAvailableUpdatesReportsSearchProgressAndOffersEachCatalogUpdate()
        {
            var host = Start();

            var response = Search(host);

            // The search reports steps 1 to 4 as intermediates, none marked complete; the result
            // arrives in the final response.
            Assert.Equal(new[] { "1", "2", "3", "4" }, host.Intermediate.Select(i => Data<SearchProgressResponse>(i).CurrentStep));
            Assert.All(host.Intermediate, i => Assert.False(i.IsComplete));
            Assert.Equal("0", response.Status);
            // Each row joins id, name, version, severity, reboot type and coreq. Rows without a
            // coreq end in a space because string.Join keeps the empty field.
            Assert.Equal(new[]
            {
                "bios BIOS 1.42 Critical NoReboot ",
                "audio Audio Driver 6.0.9 Recommended Reboot_RAC ",
                "camera Camera Firmware 2.0 Critical NoReboot audio",
                "hotkey Hotkey Utility 2.1 Optional RebootRequired "
            }, response.UpdateInfo.Select(u => string.Join(" ", u.PackageID, u.PackageName, u.PackageVersion, u.PackageSeverity, u.PackageRebootType, u.CoreqPackageID)));

            // A search that finds nothing succeeds too, with no update.
            File.WriteAllText(Path.Combine(Repository.Folder, "Updates.xml"), "<Updates />");
            var none = Search(host);
            Assert.Equal("0", none.Status);
            Assert.Empty(none.UpdateInfo);
        }

        [Fact]
        public void SearchWithoutTheRepositorySettingAnswersNetworkIssues()
        {
            // The engine ends DownloadCabError with "Unable to connect to the remote server"; the plug-in reads that as NetworkIssues (3).
            var host = new PluginHost();

            var response = Search(host);

            // The answer is status "3" with UpdateInfo null, unlike the empty list returned by a
            // successful empty search.
            Assert.Equal("3", response.Status);
            Assert.Null(response.UpdateInfo);
        }

        [Fact]
        public void DownloadAndInstallReportsProgressResultsAndAsksToRestartForRebootRac()
        {
            var host = Start();
            Search(host);
            // Drops the search's progress so that only download and install progress is inspected.
            host.Intermediate.Clear();
            var original = Console.Error;
            var log = new StringWriter();
            Console.SetError(TextWriter.Synchronized(log));
            DownloadAndInstallResponse response;
            bool restarted;
            try
            {
                response = host.Request<DownloadAndInstallResponse>("Do-DownloadAndInstallUpdates", InstallRequest(All));
                var wait = Stopwatch.StartNew();
                // Polls the captured error stream every 100 ms for up to 10 seconds, because the
                // restart line can appear after the final response returns.
                while (!(restarted = log.ToString().Contains("ExitWindows stand-in: restart requested")) && wait.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                Console.SetError(original);
            }

            var types = host.Intermediate.Select(i => i.ContractResponse.Response.DataType).Distinct();
            // Distinct keeps first-seen order, so this also asserts that download progress begins
            // before install progress.
            Assert.Equal(new[] { "DownloadProgressResponse", "InstallProgressResponse" }, types);
            Assert.Equal("3072", Data<DownloadProgressResponse>(host.Intermediate.Last(i => i.ContractResponse.Response.DataType == "DownloadProgressResponse")).DownloadSize);
            Assert.Equal("0", response.Status);
            // hotkey fails at download because Repository writes no hotkey.exe. camera succeeds
            // because its coreq audio is in the same run.
            Assert.Equal(new[] { "bios=Success", "audio=Success", "camera=Success", "hotkey=DownloadFailed" },
                response.UpdateResultItem.Select(r => r.PackageID + "=" + r.actionResult));
            Assert.True(restarted, "the answered restart prompt did not reach the restart stand-in within 10 s");
            // A fresh search offers only hotkey, so installed updates are no longer offered.
            Assert.Equal(new[] { "hotkey" }, Search(host).UpdateInfo.Select(u => u.PackageID));
        }

        [Fact]
        public void UpdateHistoryListsInstalledAndFailedOldestFirstAcrossLoads()
        {
            var host = Start();
            // before is truncated to the second so that a history time written without fractions
            // cannot fall below it.
            DateTime before = UtcSecond();
            Search(host);
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest("bios"));
            Search(host);
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest("camera", "hotkey"));
            DateTime after = DateTime.UtcNow;

            host.Reload();
            var history = History(host);

            // camera fails: its coreq audio is not installed; hotkey fails at download, before camera's install.
            Assert.Equal(new[] { "bios=Installed", "hotkey=Failed", "camera=Failed" }, history.Select(h => h["PackageID"] + "=" + h["Status"]));
            // after is not truncated, so it is at or past any whole-second time written before it.
            Assert.All(history, h => Assert.InRange(Time(h["UTCInstallDate"]), before, after));
        }

        [Fact]
        public void CriticalUpdateNumberCountsCriticalUpdatesWhoseCoreqsAreCriticalOrInstalled()
        {
            var host = Start();
            // Before any forced refresh, the plug-in answers NeverChecked with a count of 0. It is
            // called twice, once for each field joined.
            Assert.Equal("NeverChecked 0", string.Join(" ", Critical(host, null).Status, Critical(host, null).CriticalUpdateNumber));

            // ForceRefresh runs a search, and the following call with no method reads the cached
            // result.
            var refreshed = Critical(host, "ForceRefresh");
            var cached = Critical(host, null);
            // Installing audio satisfies camera's coreq, so the next cached answer counts camera
            // without another refresh.
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest("audio"));
            var afterCoreq = Critical(host, null);

            // camera is critical but needs the recommended audio driver: counted only once audio is installed.
            Assert.Equal("Success 1 bios", string.Join(" ", refreshed.Status, refreshed.CriticalUpdateNumber, string.Join(",", refreshed.UpdateInfo.Select(u => u.PackageID))));
            Assert.Equal("Success 1 bios", string.Join(" ", cached.Status, cached.CriticalUpdateNumber, string.Join(",", cached.UpdateInfo.Select(u => u.PackageID))));
            Assert.Equal("2 bios,camera", afterCoreq.CriticalUpdateNumber + " " + string.Join(",", afterCoreq.UpdateInfo.Select(u => u.PackageID)));
        }

        [Fact]
        public void MostRecentUpdateInfoGivesTheLastSearchAndTheLatestInstall()
        {
            var host = Start();
            Search(host);
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest("bios"));
            // Sleeping over a second puts the second search in a later whole second than the first
            // install. MostRecentScan then cannot pass while still holding the first search time.
            Thread.Sleep(1100);
            DateTime before = UtcSecond();
            Search(host);
            DateTime searched = DateTime.UtcNow;
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest("audio"));

            var info = host.Request<MostRecentUpdateInfo>("Get-MostRecentUpdateInfo").MostRecentUpdateList.ToDictionary(i => i.name, i => i.value);

            Assert.InRange(Time(info["MostRecentScan"]), before, searched);
            // UpdatesLastInstalled must equal the audio entry's history time string exactly, and
            // so refer to the latest install.
            Assert.Equal(History(host).Single(h => h["PackageID"] == "audio")["UTCInstallDate"], info["UpdatesLastInstalled"]);
            Assert.True(Time(info["UpdatesLastInstalled"]) >= before);
        }

        [Fact]
        public void ControlUpdateProgressAnswersWhatTheEngineDid()
        {
            var host = Start();
            // With no job running, only CancelSearch answers Success and every other control
            // answers Failure.
            var idle = new[] { "CancelSearch", "PauseDownload", "ResumeDownload", "CancelDownload", "InstallCancel", "CloseUI" }.Select(t => Control(host, t)).ToArray();

            var duringSearch = new List<string>();
            // CloseUI is sent once, on the first search progress. It answers Success, and the
            // search then ends with status "1".
            var search = Data<UpdateInformationResponse>(host.Request("Get-AvailableUpdates", SearchRequest(), p =>
            {
                if (duringSearch.Count == 0)
                {
                    duringSearch.Add(Control(host, "CloseUI"));
                }
            }));
            Search(host);
            var duringDownload = new List<string>();
            var run = Data<DownloadAndInstallResponse>(host.Request("Do-DownloadAndInstallUpdates", InstallRequest(All), p =>
            {
                if (duringDownload.Count == 0 && p.ContractResponse.Response.DataType == "DownloadProgressResponse")
                {
                    // Sent on the first download progress. The first pause and the first resume
                    // succeed and their repeats fail. The cancel succeeds, after which no item
                    // reports Success.
                    duringDownload.AddRange(new[] { "PauseDownload", "PauseDownload", "ResumeDownload", "ResumeDownload", "CancelDownload" }.Select(t => Control(host, t)));
                }
            }));

            Assert.Equal(new[] { "Success", "Failure", "Failure", "Failure", "Failure", "Failure" }, idle);
            Assert.Equal(new[] { "Success" }, duringSearch);
            Assert.Equal("1", search.Status);
            Assert.Equal(new[] { "Success", "Failure", "Success", "Failure", "Success" }, duringDownload);
            Assert.DoesNotContain(run.UpdateResultItem, r => r.actionResult == "Success");
        }

        [Fact]
        public void GetStatusResumesTheRunLeftPendingInAnEarlierLoad()
        {
            var host = Start();
            Search(host);
            string cancel = null;
            // InstallCancel is sent on the first progress callback only; ?? keeps later callbacks
            // from sending it again.
            host.Request("Do-DownloadAndInstallUpdates", InstallRequest(All), p => cancel = cancel ?? Control(host, "InstallCancel"));

            // After the reload, the run left pending by the earlier load is resumed by Get-Status
            // with reportProgress "true". The resumed run reports SystemUpdateStatusResponse
            // intermediates.
            host.Reload();
            host.Intermediate.Clear();
            var status = host.Request<SystemUpdateStatusResponse>("Get-Status", Serializer.Serialize(new SystemUpdateStatusRequest { reportProgress = "true" }));

            Assert.Equal("Success", cancel);
            var progress = host.Intermediate.Where(i => i.ContractResponse.Response.DataType == "SystemUpdateStatusResponse")
                .Select(Data<SystemUpdateStatusResponse>).ToList();
            Assert.NotEmpty(progress);
            Assert.Equal(new[] { "DownLoadingPluginDataBase", "Installing" }, progress.Select(p => p.status).Distinct());
            // The first progress shows the first item downloading and the rest queued. The last
            // progress shows three installed and hotkey failed, in catalog order.
            Assert.Equal(new[] { "Downloading", "Queued", "Queued", "Queued" }, progress.First().itemlist.Select(i => i.PackageState));
            Assert.Equal(new[] { "Installed", "Installed", "Installed", "Failed" }, progress.Last().itemlist.Select(i => i.PackageState));
            Assert.Equal(All, progress.Last().itemlist.Select(i => i.PackageID));
            Assert.Equal("0", status.StatusCode);
            Assert.Equal("Idle", status.status);
            // pluginVersion must be four dot-separated numbers.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", status.pluginVersion);
            Assert.Equal("0", status.checkforupdatesresult.Status);
            // The final status also carries a check-for-updates result that lists all four ids in
            // catalog order.
            Assert.Equal(All, status.checkforupdatesresult.UpdateInfo.Select(u => u.PackageID));
        }
    }
}
