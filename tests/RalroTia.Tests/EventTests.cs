/*
 * Drives the plug-in's reactions to power and session events during an update run.
 * DownloadAndInstall runs a search and then Do-DownloadAndInstallUpdates on a pool task, and at
 * the first progress response of a chosen type runs a callback that posts power broadcasts to the
 * message pump's window by reflection into Mono's Windows Forms. Outcomes are read from
 * EnvironmentManager.Instance flags, the final response and ScheduleTests.Installed; the theory
 * instead sends a monitor event to a host left with pending updates and waits for the plug-in to
 * unload.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.SystemUpdatePlugin;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Tvsu.Environment;
using Xunit;

namespace RalroTia.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Win32 power broadcast message and its wParam codes for suspend and for resume from
        /// suspend.
        /// </summary>
        private const int WM_POWERBROADCAST = 0x218;
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_APMRESUMESUSPEND = 7;

        /// <summary>Posts WM_POWERBROADCAST to the message pump's window through Mono's window system driver.</summary>
        private static void PowerBroadcast(int kind)
        {
            // The field is private, so it is read by reflection and polled for up to 10 s until it
            // holds a window; the assertion fails the test if it stays null.
            FieldInfo field = typeof(MessagePumpManager).GetField("_messageHandlerWindow", BindingFlags.NonPublic | BindingFlags.Instance);
            object window = null;
            Assert.True(SpinWait.SpinUntil(() => (window = field.GetValue(MessagePumpManager.Instance)) != null, 10000));
            // Msg and XplatUI.PostMessage are found by name in the assembly of the window's base
            // type, with NonPublic in the binding flags so a non-public method is found too.
            Assembly forms = window.GetType().BaseType.Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            // The broadcast is posted, not sent, so the pump handles it after this call returns;
            // wParam carries the event kind and lParam is zero.
            forms.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new[] { window.GetType().GetProperty("Handle").GetValue(window), Enum.ToObject(msg, WM_POWERBROADCAST), (IntPtr)kind, IntPtr.Zero });
        }

        /// <summary>Searches, then downloads and installs the updates; at the first progress response of that type, runs atProgress.</summary>
        private static DownloadAndInstallResponse DownloadAndInstall(PluginHost host, string progressType, Action atProgress, params string[] ids)
        {
            host.Request("Get-AvailableUpdates", Serializer.Serialize(new UpdateInformationRequest { Language = "en" }));
            string parameter = Serializer.Serialize(new DownloadAndInstallRequest { UpdateItem = ids.Select(id => new Item { PackageID = id, action = "DownloadAndInstall" }).ToArray() });
            // Set inside the progress callback so atProgress runs once, on the first matching
            // response, however many of that type follow.
            bool reached = false;
            // Running the request on a pool task lets this thread bound it, and atProgress runs
            // while the request is still in flight.
            Task<BrokerResponseTask> run = Task.Run(() => host.Request("Do-DownloadAndInstallUpdates", parameter, progress =>
            {
                if (!reached && progress.ContractResponse.Response.DataType == progressType)
                {
                    reached = true;
                    atProgress();
                }
            }));

            // The run must end within 30 s and a progress response of the chosen type must have
            // come, else atProgress never ran.
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the download and install did not end");
            Assert.True(reached);
            return Serializer.Deserialize<DownloadAndInstallResponse>(run.Result.ContractResponse.Response.Data);
        }

        /// <summary>The machine suspends during the download (held by a pause), as a task list left pending.</summary>
        private static DownloadAndInstallResponse InterruptDownload(PluginHost host)
        {
            return DownloadAndInstall(host, "DownloadProgressResponse", () =>
            {
                // The pause request returns before the broadcast is queued, so the suspend reaches
                // a download already held.
                host.Request("Do-ControlUpdateProgress", Serializer.Serialize(new ControlUpdateRequest { control = new ControlItem { type = "PauseDownload" } }));
                PowerBroadcast(PBT_APMSUSPEND);
            }, "bios", "audio");
        }

        [Fact]
        public void SuspendDuringDownloadCancelsIt()
        {
            var host = new PluginHost(Repository.Install);

            var response = InterruptDownload(host);

            // No resume is posted here, so the suspend flag is still set when the request returns.
            Assert.True(EnvironmentManager.Instance.IsSystemSuspend);
            Assert.DoesNotContain(response.UpdateResultItem, i => i.actionResult == "Success");
            Assert.Empty(ScheduleTests.Installed(host));
        }

        [Fact]
        public void SuspendDuringInstallLetsItFinishAndResumeGoesNoFurther()
        {
            var host = new PluginHost(Repository.Install);
            bool suspended = false, resumed = false;

            DownloadAndInstall(host, "InstallProgressResponse", () =>
            {
                // The install is under way here: the suspend is posted and must be marked as a
                // suspend during install, then resume is posted and awaited, each wait bounded at
                // 10 s.
                PowerBroadcast(PBT_APMSUSPEND);
                suspended = SpinWait.SpinUntil(() => EnvironmentManager.Instance.IsSuspendWhenInstall, 10000);
                PowerBroadcast(PBT_APMRESUMESUSPEND);
                resumed = SpinWait.SpinUntil(() => EnvironmentManager.Instance.IsSystemResume, 10000);
            }, "bios");

            Assert.True(suspended && resumed);
            // After the resume the suspend flag is cleared and bios, the only id asked for, is
            // installed.
            Assert.False(EnvironmentManager.Instance.IsSystemSuspend);
            Assert.Equal(new[] { "bios" }, ScheduleTests.Installed(host));
        }

        [Theory]
        [InlineData("SystemEventMonitor", "UserLogin", true)]
        [InlineData("NetworkEventMonitor", "NetworkStatusChanged", true)]
        [InlineData("NetworkEventMonitor", "NetworkAddressChanged", true)]
        [InlineData("SystemEventMonitor", "UserLogin", false)]
        [InlineData("NetworkEventMonitor", "NetworkStatusChanged", false)]
        public void EventInstallsThePendingUpdatesWhenVantageIsThereThenUnloads(string monitor, string trigger, bool vantage)
        {
            var host = new PluginHost(m =>
            {
                Repository.Install(m);
                if (vantage)
                {
                    Repository.RegisterVantage(m);
                }
            });
            // Leaves bios and audio pending, as in SuspendDuringDownloadCancelsIt.
            InterruptDownload(host);

            // The plug-in unloads in both cases; only with Vantage registered does the event also
            // install the two pending ids.
            host.Event(monitor, trigger);

            Assert.True(PluginHost.WaitForUnload());
            Assert.Equal(vantage ? new[] { "audio", "bios" } : new string[0], ScheduleTests.Installed(host));
        }
    }
}
