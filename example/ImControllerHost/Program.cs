// The host's part of ImController and no more: loads the plug-in, hands it request and event files
// and prints every answer.
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Plugins.SystemUpdatePlugin;
using Evritra.Modern.Utilities.Services;

namespace ImControllerHost
{
    /// <summary>
    /// Console host that pushes each file named on the command line through a single plug-in
    /// instance, one file at a time and in the order given.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 2 when there are no arguments, or at the first file whose root element is
        /// neither request nor event; files before that one have already been processed. Returns 0
        /// once every file is handled.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ImControllerHost.exe FILE...  (each a ContractRequest or an EventReaction)");
                return 2;
            }

            // One PluginEntry serves every file, so any state the plug-in keeps carries over from
            // one file to the next.
            var plugin = new PluginEntry();
            foreach (string file in args)
            {
                string xml = File.ReadAllText(file);
                // Only the root's local name picks the route, so a namespace on the root makes no
                // difference; a file that is not well-formed XML throws here.
                string root = XDocument.Parse(xml).Root.Name.LocalName;
                if (root == nameof(ContractRequest))
                {
                    // The callback prints each intermediate answer and returns true. The
                    // ManualResetEvent starts unset and the host never sets it.
                    string response = plugin.HandleAppRequest(xml, intermediate =>
                    {
                        Console.WriteLine("--- intermediate response ---");
                        Console.WriteLine(intermediate);
                        return true;
                    }, new ManualResetEvent(false));
                    Console.WriteLine("--- response ---");
                    Console.WriteLine(response);
                }
                else if (root == nameof(EventReaction))
                {
                    string response = plugin.HandleEvent(xml);
                    Console.WriteLine("--- event response ---");
                    Console.WriteLine(response);
                    // The plug-in's own EventResponse sets how long the host waits; for example,
                    // 180 minutes means a three-hour wait.
                    var keepAlive = TimeSpan.FromMinutes(Serializer.Deserialize<EventResponse>(response).KeepAliveMinutes);
                    // Blocks until UnloadRequested is signalled or the keep-alive runs out,
                    // whichever comes first; the next file is not read until then.
                    bool unloaded = PluginManager.GetInstance().UnloadRequested.WaitOne(keepAlive);
                    Console.WriteLine(unloaded ? "--- the plug-in asked to be unloaded ---" : "--- keep-alive time passed ---");
                }
                else
                {
                    Console.Error.WriteLine($"{file}: root {root} is neither ContractRequest nor EventReaction");
                    return 2;
                }
            }

            return 0;
        }
    }
}
