/*
 * Checks the plug-in's system-level commands: restarting or shutting down Windows, asking the host
 * to unload, proxy and UNC credential settings, and ignored updates kept across loads. Captured
 * swaps Console.Error for a synchronized StringWriter while an action runs and restores it
 * afterwards, so tests can read what the exit path logs. Each test starts from a fresh PluginHost.
 * The host's registry wipe also removes the Installing value that the unload test writes.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Xunit;

namespace RalroTia.Tests
{
    public class SystemTests
    {
        private static string Captured(Action action)
        {
            var original = Console.Error;
            var captured = new StringWriter();
            // The synchronized wrapper makes writes from any thread safe to collect. Restoring in
            // finally keeps a throwing action from leaving Console.Error redirected for later
            // tests.
            Console.SetError(TextWriter.Synchronized(captured));
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }

            return captured.ToString();
        }

        [Theory]
        [InlineData("restart")]
        [InlineData("Shutdown")]
        public void ExitWindowsAnswersSuccessAndReachesTheStandIn(string method)
        {
            var host = new PluginHost();
            ExitWindowsResponse response = null;

            string log = Captured(() => response = host.Request<ExitWindowsResponse>("Do-ExitWindows",
                Serializer.Serialize(new ExitWindowsRequest { Method = method })));

            Assert.Equal("Success", response.Status);
            // Both sides are lower-cased, so "Shutdown" matches a log that writes it in any case.
            Assert.Contains(method.ToLowerInvariant(), log.ToLowerInvariant());
            Assert.Contains("ExitWindows", log);
        }

        [Fact]
        public void ExitWindowsWithAnotherMethodAnswersNoStatus()
        {
            var host = new PluginHost();

            var response = host.Request<ExitWindowsResponse>("Do-ExitWindows", Serializer.Serialize(new ExitWindowsRequest { Method = "hibernate" }));

            // A method other than restart or shutdown gets a response with no Status at all.
            Assert.Null(response.Status);
        }

        [Fact]
        public void UnloadPluginAsksTheHostUnlessAnAppInstallIsRunning()
        {
            var host = new PluginHost();
            host.Request("Do-UnloadPlugin");
            // Waits up to 5 seconds for the first unload request.
            Assert.True(PluginHost.WaitForUnload(5));

            // Writing an "Installing" value under the plug-in's data key should block the next
            // unload. A one-second wait that returns false shows the request was not passed on.
            // Registry paths are case-insensitive, so PluginHost's Wow6432Node wipe removes this
            // key too.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia")
                .SetValue("SomeApp", "Installing");
            host.Request("Do-UnloadPlugin");
            Assert.False(PluginHost.WaitForUnload(1));
        }

        [Fact]
        public void ProxyAndCredentialAreAcceptedAndNotRequired()
        {
            var host = new PluginHost();

            // Empty request elements are enough for Success, and both Required parameters stay
            // false afterwards.
            Assert.Equal("Success", host.Request<SetProxyResponse>("Set-Proxy", "<SetProxyRequest />").Status);
            Assert.Equal("Success", host.Request<SetUNCCredentialResponse>("Set-UNCCredential", "<SetUNCCredentialRequest />").Status);
            var parameters = host.Request<UpdateParameters>("Get-UpdateParameters").ParameterList;
            Assert.Equal(new[] { "ProxyRequired=false", "UNCCredentialRequired=false" }, parameters.Select(p => p.name + "=" + p.value));
        }

        [Fact]
        public void IgnoredUpdatesAreKeptAcrossLoads()
        {
            var host = new PluginHost();
            host.Request("Set-IgnoredUpdates", Serializer.Serialize(new SetIgnoredUpdateRequest
            {
                IgnoredUpdates = { new IgnoredUpdate { PackageName = "Audio driver", IsIgnored = "true" }, new IgnoredUpdate { PackageName = "BIOS", IsIgnored = "true" } }
            }));
            // A second request with IsIgnored "false" for BIOS removes only that entry and leaves
            // the audio entry alone.
            host.Request("Set-IgnoredUpdates", Serializer.Serialize(new SetIgnoredUpdateRequest
            {
                IgnoredUpdates = { new IgnoredUpdate { PackageName = "BIOS", IsIgnored = "false" } }
            }));

            // Reloading proves the list is read back from IgnoredUpdates.xml rather than kept in
            // memory.
            host.Reload();
            var ignored = host.Request<IgnoredUpdateResponse>("Get-IgnoredUpdates");

            Assert.Equal(new[] { "Audio driver" }, ignored.IgnoredUpdates.Select(u => u.PackageName));
            Assert.True(File.Exists(Path.Combine(PluginHost.DataFolder, "ImController", "SystemPluginData", "RalroTia", "session", "IgnoredUpdates.xml")));
        }
    }
}
