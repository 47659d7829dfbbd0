/*
 * Gives each test a fresh plug-in load. The constructor deletes the common application data folder
 * and the listed machine and user registry trees, polls the unload signal, lets the caller seed
 * the machine hive, and only then creates the plug-in entry. Request wraps a command in a contract
 * request and serializes it. It appends each intermediate response to a shared list under a lock
 * and returns the final response deserialized; the generic overload and Event deserialize payloads
 * on top of that. Test parallelization is turned off because every host touches the same folder,
 * registry keys and process-wide plug-in manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Plugins.SystemUpdatePlugin;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroTia.Tests
{
    /// <summary>
    /// Calls the plug-in as the host does, from a clean machine state: no plug-in data, no plug-in registry keys.
    /// </summary>
    public class PluginHost
    {
        public static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra");

        /// <summary>
        /// All four trees are deleted so that no earlier test's policy, scheduler state or package
        /// registration reaches this load. DeleteSubKeyTree with false does not throw when a key is
        /// absent.
        /// </summary>
        private static readonly string[] MachineKeys =
        {
            @"SOFTWARE\Evritra", @"SOFTWARE\Wow6432Node\Evritra", @"Software\Policies\Evritra",
            @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository"
        };

        public PluginEntry Plugin { get; private set; }

        public List<BrokerResponseTask> Intermediate { get; } = new List<BrokerResponseTask>();

        public PluginHost(Action<RegistryKey> machineSetup = null)
        {
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }

            foreach (string key in MachineKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }

            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra", false);
            // A zero-timeout wait returns at once and its result is discarded. For an auto-reset
            // event it consumes a signal left by an earlier test, so WaitForUnload later sees only
            // this test's request.
            PluginManager.GetInstance().UnloadRequested.WaitOne(0);
            // machineSetup runs after the wipe and before the plug-in is created, so the first
            // load already sees the seeded keys.
            machineSetup?.Invoke(Registry.LocalMachine);
            Plugin = new PluginEntry();
        }

        /// <summary>A new load of the plug-in on the same machine state.</summary>
        public void Reload()
        {
            Plugin = new PluginEntry();
        }

        /// <summary>Sends a request; each intermediate response is kept in Intermediate and handed to progress as it comes.</summary>
        public BrokerResponseTask Request(string command, string parameterXml = "", Action<BrokerResponseTask> progress = null)
        {
            var request = new ContractRequest
            {
                Contract = "SystemUpdate",
                Command = new ContractCommandRequest { Name = command, Parameter = parameterXml }
            };
            // Each intermediate response is deserialized and appended under a lock, because
            // progress can arrive while the test thread reads the list. Returning true lets the
            // plug-in carry on. The unsignalled event passed last is never set by this host.
            string response = Plugin.HandleAppRequest(Serializer.Serialize(request), intermediate =>
            {
                var task = Serializer.Deserialize<BrokerResponseTask>(intermediate);
                lock (Intermediate)
                {
                    Intermediate.Add(task);
                }

                progress?.Invoke(task);
                return true;
            }, new ManualResetEvent(false));
            return Serializer.Deserialize<BrokerResponseTask>(response);
        }

        public T Request<T>(string command, string parameterXml = "")
        {
            // The final response's Data string is deserialized a second time into T. A response
            // lacking ContractResponse or Response throws a NullReferenceException here.
            return Serializer.Deserialize<T>(Request(command, parameterXml).ContractResponse.Response.Data);
        }

        public EventResponse Event(string monitor, string trigger, string parameterXml = "")
        {
            var reaction = new EventReaction { Monitor = monitor, Trigger = trigger, Parameter = parameterXml };
            return Serializer.Deserialize<EventResponse>(Plugin.HandleEvent(Serializer.Serialize(reaction)));
        }

        public static bool WaitForUnload(int seconds = 30)
        {
            // Returns false when no unload request arrives within the timeout, so tests use it
            // both to confirm an unload and to rule one out.
            return PluginManager.GetInstance().UnloadRequested.WaitOne(TimeSpan.FromSeconds(seconds));
        }
    }
}
