/*
 * Drives the plug-in's update schedule through contract requests and registry-change events, and
 * checks what it persists and installs. The helpers build Set-UpdateSchedule requests holding one
 * name/value item, pick single items out of schedule responses, and send RegistryChanged events
 * that name a key path. The scheduled-run tests write a start value under the Wow6432Node
 * scheduler key and raise the event. They then wait for the plug-in to ask for unload and read the
 * installed ids from the update history. Each test builds its own PluginHost, so schedule files
 * and keys are wiped between tests.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Modern.CoreTypes.Events.Registry;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Xunit;

namespace RalroTia.Tests
{
    public class ScheduleTests
    {
        private const string SchedulerKey = @"SOFTWARE\Wow6432Node\Evritra\SystemUpdatePlugin\Scheduler";
        private const string CriticalPolicyValue = "70E80D9F_37C7_4C93_8C68_3EB61E57D2EE";

        /// <summary>The ids of the updates that the update history lists as installed, sorted.</summary>
        internal static string[] Installed(PluginHost host)
        {
            // Each history entry's attribute list becomes a name-to-value dictionary. ToDictionary
            // throws if an entry repeats a name, and the indexers throw if Status or PackageID is
            // missing. Sorting by id gives a stable order to compare against strings like
            // "audio,bios,camera".
            return host.Request<UpdateHistory>("Get-UpdateHistory").UpdateHistoryList
                .Select(h => h.UpdateAttributeItemList.ToDictionary(a => a.name, a => a.value))
                .Where(a => a["Status"] == "Installed").Select(a => a["PackageID"]).OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Sends only the one named setting. The response carries the whole resulting schedule, and
        /// that is what Value reads.
        /// </summary>
        private static ScheduleResponse Set(PluginHost host, string name, string value)
        {
            return host.Request<ScheduleResponse>("Set-UpdateSchedule", Serializer.Serialize(new SetScheduleRequest
            {
                ScheduleleItem = new[] { new ScheduleItem { name = name, value = value } }
            }));
        }

        private static string Value(ScheduleResponse schedule, string name)
        {
            // Single throws when the name is missing or repeated, so a malformed schedule fails
            // the test at this point.
            return schedule.ScheduleleItem.Single(i => i.name == name).value;
        }

        private static EventResponse RegistryEvent(PluginHost host, string keyPath)
        {
            // The event carries only a key path, and the plug-in has to read the registry at that
            // path itself.
            return host.Event("RegistryEventMonitor", "RegistryChanged", Serializer.Serialize(new RegistryEventReaction { KeyPath = keyPath }));
        }

        [Fact]
        public void FirstLoadCreatesTheWeeklySchedule()
        {
            var host = new PluginHost();

            var schedule = host.Request<ScheduleResponse>("Get-UpdateSchedule");

            Assert.Equal("Success", schedule.Status);
            // DayOfWeek and UTCTimeToCheck are left out of the exact comparison because their
            // values vary from run to run; they are checked for shape below. The order of the
            // remaining five items is part of the assertion.
            Assert.Equal(new[] { "Frequency=Weekly", "PackageType=Critical", "SchedulerAbility=ON", "RecommendedAutoUpdates=ON", "Notify=DownloadAndInstallIfNoReboot" },
                schedule.ScheduleleItem.Where(i => i.name != "DayOfWeek" && i.name != "UTCTimeToCheck").Select(i => i.name + "=" + i.value));
            // Enum.IsDefined with a string checks for a member name such as "Tuesday", not a
            // number.
            Assert.True(Enum.IsDefined(typeof(DayOfWeek), Value(schedule, "DayOfWeek")));
            Assert.Matches(@"^\d\d:\d\d:\d\d$", Value(schedule, "UTCTimeToCheck"));
            Assert.True(File.Exists(Path.Combine(PluginHost.DataFolder, "ImController", "SystemPluginData", "RalroTia", "session", "UpdateSchedule.xml")));
        }

        [Fact]
        public void NextScheduledScanIsTheWeeklyTaskNextRun()
        {
            var host = new PluginHost();
            var schedule = host.Request<ScheduleResponse>("Get-UpdateSchedule");

            var info = host.Request<MostRecentUpdateInfo>("Get-MostRecentUpdateInfo");

            // NextScheduledScan is parsed as given. Its weekday and HH:mm:ss must equal the
            // schedule's DayOfWeek and UTCTimeToCheck, and it must fall within the next seven
            // days.
            DateTime next = DateTime.Parse(info.MostRecentUpdateList.Single(i => i.name == "NextScheduledScan").value);
            Assert.Equal(Value(schedule, "DayOfWeek"), next.DayOfWeek.ToString());
            Assert.Equal(Value(schedule, "UTCTimeToCheck"), next.ToString("HH:mm:ss"));
            Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(7));
        }

        [Fact]
        public void SchedulerAbilityOffDisablesTheWeeklyTaskAndOnEnablesIt()
        {
            var host = new PluginHost();

            var off = Set(host, "SchedulerAbility", "OFF");
            // Reloading between the set and the read shows that OFF persists to a new plug-in load
            // rather than living only in memory.
            host.Reload();

            Assert.Equal("Success", off.Status);
            Assert.Equal("OFF", Value(off, "SchedulerAbility"));
            Assert.Equal("OFF", Value(host.Request<ScheduleResponse>("Get-UpdateSchedule"), "SchedulerAbility"));

            Set(host, "SchedulerAbility", "ON");
            host.Reload();

            Assert.Equal("ON", Value(host.Request<ScheduleResponse>("Get-UpdateSchedule"), "SchedulerAbility"));
        }

        [Fact]
        public void AdPolicyOffKeepsTheScheduleOffWhateverTheRequest()
        {
            // The policy value is written before the plug-in loads, so the first load already sees
            // "0" and the later ON request is overridden.
            var host = new PluginHost(m => m.CreateSubKey(Repository.PolicyKey).SetValue(CriticalPolicyValue, "0"));

            var response = Set(host, "SchedulerAbility", "ON");

            Assert.Equal("OFF", Value(response, "SchedulerAbility"));
            Assert.Equal("OFF", Value(host.Request<ScheduleResponse>("Get-UpdateSchedule"), "SchedulerAbility"));
        }

        [Fact]
        public void AdPolicyChangeEventRewritesTheSchedule()
        {
            var host = new PluginHost();
            // Here the policy is written after the load, so only the RegistryChanged event on the
            // policy key can make the plug-in notice it.
            Registry.LocalMachine.CreateSubKey(Repository.PolicyKey).SetValue(CriticalPolicyValue, "0");

            RegistryEvent(host, Repository.PolicyKey);

            Assert.Equal("OFF", Value(host.Request<ScheduleResponse>("Get-UpdateSchedule"), "SchedulerAbility"));
        }

        /// <summary>
        /// The scheduled run installs the critical updates and the recommended audio driver (PackageType Recommended),
        /// except on the first scheduled run, when it is ignored or when recommended auto updates are off; a Forced
        /// reboot update is installed after the prompt; nothing runs when the schedule is off. Camera needs audio.
        /// </summary>
        [Theory]
        [InlineData("", "audio,bios,camera")]
        [InlineData("first", "bios")]
        [InlineData("ignored", "bios")]
        [InlineData("recommendedOff", "bios")]
        [InlineData("forced", "audio,bios,camera")]
        [InlineData("off", "")]
        public void SchedulerEventInstallsWhatTheScheduleAllowsThenUnloads(string setup, string installed)
        {
            var host = new PluginHost(m => { Repository.Install(m); Repository.RegisterVantage(m); });
            string catalog = Path.Combine(Repository.Folder, "Updates.xml");
            // The setup cases work as follows. ignored marks BIOS and Audio Driver ignored by
            // package name, and recommendedOff turns off RecommendedAutoUpdates. forced rewrites
            // every NoReboot in the catalog (bios and camera) to Forced, and off disables the
            // scheduler. "" and first change nothing at this step.
            switch (setup)
            {
                case "ignored":
                    host.Request("Set-IgnoredUpdates", Serializer.Serialize(new SetIgnoredUpdateRequest
                    {
                        IgnoredUpdates = { new IgnoredUpdate { PackageName = "BIOS", IsIgnored = "true" }, new IgnoredUpdate { PackageName = "Audio Driver", IsIgnored = "true" } }
                    }));
                    break;
                case "recommendedOff":
                    Set(host, "RecommendedAutoUpdates", "OFF");
                    break;
                case "forced":
                    File.WriteAllText(catalog, File.ReadAllText(catalog).Replace("<Reboot>NoReboot</Reboot>", "<Reboot>Forced</Reboot>"));
                    break;
                case "off":
                    Set(host, "SchedulerAbility", "OFF");
                    break;
            }

            // start is 2 for the "first" case and 1 otherwise. After the unload the test expects
            // the plug-in to have reset it to 0.
            Registry.LocalMachine.CreateSubKey(SchedulerKey).SetValue("start", setup == "first" ? 2 : 1, RegistryValueKind.DWord);
            // The event names the path without Wow6432Node, while the value was written under the
            // Wow6432Node key.
            RegistryEvent(host, @"SOFTWARE\Evritra\SystemUpdatePlugin\Scheduler");

            Assert.True(PluginHost.WaitForUnload());
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(SchedulerKey).GetValue("start"));
            // The sorted ids are joined with commas, so "" means no history entry has Status
            // Installed.
            Assert.Equal(installed, string.Join(",", Installed(host)));
        }

        [Fact]
        public void WithoutVantageSchedulerEventOnlyAsksToUnload()
        {
            // Only the repository is installed and the package key is not created, so the
            // scheduler event yields an unload request but no installs.
            var host = new PluginHost(Repository.Install);
            Registry.LocalMachine.CreateSubKey(SchedulerKey).SetValue("start", 1, RegistryValueKind.DWord);

            RegistryEvent(host, @"SOFTWARE\Evritra\SystemUpdatePlugin\Scheduler");

            Assert.True(PluginHost.WaitForUnload());
            Assert.Empty(Installed(host));
        }
    }
}
