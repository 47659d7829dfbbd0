/*
 * Tests Do-CommonDownloadAndInstall against AppServer, a local HTTP server with a signed catalog,
 * signed app descriptions and a signed test installer, and tests ReadAsyncWithTimeout,
 * TimeoutHandler and DownloadManager against raw TCP listeners that script each reply. One
 * AppServer is shared by all tests in GeneralServiceTests; each test builds a fresh PluginHost
 * whose LSUServer value points at it, or at its unsigned/ copy. Tests set server.Down so every
 * request gets 404, then check what the plug-in does from the files it keeps under
 * GeneralDownload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Evritra.Modern.Plugins.SystemUpdatePlugin.DataTypes;
using Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService;
using Evritra.Modern.Utilities.Services;
using Xunit;

namespace RalroTia.Tests
{
    /// <summary>
    /// The app server of the common download and install: an HTTP server on 127.0.0.1 serving a signed catalog
    /// (apps/ApplicationList.xml, and the same unsigned under unsigned/), a signed description per app
    /// (apps/{ID}/{ID}.xml) and its installer (apps/{ID}/setup.exe; AlteredApp's has one byte changed).
    /// Each test uses its own app, since the plug-in keeps each app's last status for the whole process.
    /// Fixtures in GeneralService/, made once with Mono's tools:
    ///   evritra.pfx (password "test"), the test signer "CN=Evritra Test Signer, O=Evritra":
    ///     makecert -r -n "CN=Evritra Test Signer, O=Evritra" -sv evritra.pvk evritra.cer
    ///     makecert -r -n "CN=Evritra Test Signer, O=Evritra" -sv evritra.pvk -p12 evritra.pfx test evritra-p12.cer
    ///     cert2spc evritra.cer evritra.spc
    ///   setup.exe, the test installer: creates the file named by its first argument and exits 0, from Installer.cs:
    ///     public static class Installer { public static int Main(string[] args) {
    ///         Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));
    ///         File.WriteAllText(args[0], "installed\n"); return 0; } }    (with using System.IO;)
    ///     mcs -out:setup.exe Installer.cs
    ///     signcode -spc evritra.spc -v evritra.pvk -a sha256 -$ commercial setup.exe
    /// The catalog and descriptions name the server's port and the test's folder, so they are written and signed
    /// here (enveloped XML-DSig over the whole document, certificate in KeyInfo).
    /// </summary>
    public sealed class AppServer : IDisposable
    {
        /// <summary>
        /// Every id here gets a description and an installer; an id not listed, such as NoSuchApp,
        /// is missing from the catalog.
        /// </summary>
        private static readonly string[] Apps = { "InstallApp", "StatusApp", "LaunchApp", "MoveApp", "CachedApp", "AlteredApp", "FailApp" };
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Response bodies keyed by URL path, such as "/apps/InstallApp/setup.exe"; all are added
        /// in the constructor before Serve starts, and Serve only reads them.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public string Url { get; }

        /// <summary>
        /// A fresh folder per fixture under the temp path; the installers write their marker files
        /// here, and Dispose deletes it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "RalroTia-gs-" + Guid.NewGuid().ToString("N"));

        /// <summary>When set, every request is answered 404.</summary>
        public bool Down { get; set; }

        public AppServer()
        {
            // Port 0 makes the system pick a free loopback port, which is read and released so
            // HttpListener can take it; the URL ends in "/" because HttpListener prefixes must.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();

            var signer = new X509Certificate2(Fixture("evritra.pfx"), "test");
            byte[] installer = File.ReadAllBytes(Fixture("setup.exe"));
            var catalog = new XElement("ApplicationList", new XElement("Applications", Apps.Select(id => new XElement("Application",
                new XElement("ID", id), new XElement("DescriptionFileLocation", $"{Url}apps/{id}/{id}.xml")))));
            // The unsigned copy has the same content without a Signature element, for the
            // CatalogNotSigned case.
            files["/unsigned/apps/ApplicationList.xml"] = Encoding.UTF8.GetBytes(catalog.ToString());
            files["/apps/ApplicationList.xml"] = Signed(catalog, signer);
            foreach (string id in Apps)
            {
                // CmdParameter's Content and DetectInstall both name the marker file
                // Installed(id), so the installer run creates exactly the file detection checks,
                // and exit code 0 maps to Success; LaunchPath "{id}:launch" is what the launch and
                // tamper tests look for.
                var description = new XElement("AppInformation",
                    new XElement("AppID", id), new XElement("Name", id), new XElement("InstallerName", "setup.exe"),
                    new XElement("Location", new XElement("UrlType", "Fixed"), new XElement("Url", $"{Url}apps/{id}/setup.exe")),
                    new XElement("Install",
                        new XElement("CmdParameter", new XElement("Context", "User"), new XElement("Content", Installed(id))),
                        new XElement("Visible", "false"),
                        new XElement("Result", new XElement("ReturnCode", new XElement("Value", 0), new XElement("Type", "Success")))),
                    new XElement("DetectInstall", new XElement("File", Installed(id))),
                    new XElement("LaunchPath", id + ":launch"));
                if (id == "FailApp")
                {
                    // Nothing tells how to run its installer or how to see it installed.
                    description.Element("Install").Remove();
                    description.Element("DetectInstall").Remove();
                }

                // Signing comes after the FailApp trimming, so its signature covers the trimmed
                // description.
                files[$"/apps/{id}/{id}.xml"] = Signed(description, signer);
                // Only AlteredApp gets the changed installer while its description is signed like
                // the others, so what fails for it is the file check, ErrorFileValidation.
                files[$"/apps/{id}/setup.exe"] = id == "AlteredApp" ? Altered(installer) : installer;
            }

            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The file the app's installer creates, which its description's DetectInstall names.</summary>
        public string Installed(string appId) => Path.Combine(Folder, appId + ".installed");

        /// <summary>
        /// Clone leaves the given bytes untouched; XOR with 0xFF flips every bit of the byte at
        /// offset 0x300 (768), so applying Altered twice gives the original back. The installer
        /// must be longer than 768 bytes or the index throws.
        /// </summary>
        public static byte[] Altered(byte[] installer)
        {
            byte[] altered = (byte[])installer.Clone();
            altered[0x300] ^= 0xFF;
            return altered;
        }

        /// <summary>
        /// CallerFilePath fills source with this .cs file's path at compile time, so fixtures are
        /// read from the GeneralService folder beside the source, not beside the built assembly.
        /// </summary>
        private static string Fixture(string name, [CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(source), "GeneralService", name);
        }

        private static byte[] Signed(XElement element, X509Certificate2 signer)
        {
            // PreserveWhitespace keeps the loaded text as it is, so the bytes served match what
            // the digest was computed over.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(element.ToString());
            var signedXml = new SignedXml(document) { SigningKey = signer.PrivateKey };
            // An empty URI references the whole document; the enveloped transform leaves the
            // Signature element out of the digest, which is why it can be appended inside the
            // signed root afterwards.
            var reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signer));
            signedXml.ComputeSignature();
            // GetXml builds the Signature element in a document of its own, so it is imported
            // before being added as the root's last child.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return Encoding.UTF8.GetBytes(document.OuterXml);
        }

        private async Task Serve()
        {
            // Requests are handled one at a time; once Dispose closes the listener,
            // GetContextAsync throws and the loop returns.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Down is read on each request, so a test can switch it between calls; unknown
                // paths, and every path while Down, get a 404 with no body.
                if (!Down && files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener ends Serve; the folder is deleted with everything the
            // installers wrote into it.
            listener.Close();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>
    /// xUnit builds one AppServer for all tests in this class and disposes it after the last one.
    /// </summary>
    public class GeneralServiceTests : IClassFixture<AppServer>
    {
        private const string Command = "Do-CommonDownloadAndInstall";
        private const string LsuKey = @"SOFTWARE\Evritra\ImController\PluginData\RalroTia";

        /// <summary>
        /// Where the plug-in keeps each app's installer and description and the launch path file,
        /// as the tests below read them.
        /// </summary>
        private static readonly string GeneralDownload = Path.Combine(PluginHost.DataFolder, "ImController", "SystemPluginData", "RalroTia", "GeneralDownload");

        private readonly AppServer server;

        public GeneralServiceTests(AppServer server)
        {
            this.server = server;
            // The fixture is shared and a test may leave it down, so each test starts with the
            // server up.
            server.Down = false;
        }

        /// <summary>A clean plug-in whose catalog server is ours (LSUServer = its URL + folder).</summary>
        private PluginHost NewHost(string folder = "")
        {
            // With folder "unsigned/" the plug-in reads the unsigned catalog; the default reads
            // the signed one.
            return new PluginHost(machine => machine.CreateSubKey(LsuKey).SetValue("LSUServer", server.Url + folder));
        }

        /// <summary>
        /// Serializes the request, leaving MoveTo null unless given, and returns the response data
        /// deserialized.
        /// </summary>
        private static DownloadAndInstallAppComponentResponse Do(PluginHost host, string appId, ActionType action, string moveTo = null)
        {
            return host.Request<DownloadAndInstallAppComponentResponse>(Command, Serializer.Serialize(
                new DownloadAndInstallAppComponentRequest { AppID = appId, Action = action, MoveTo = moveTo }));
        }

        private static string Installer(string appId) => Path.Combine(GeneralDownload, appId, "setup.exe");

        [Fact]
        public void DownloadAndInstallRunsTheInstallerAndDeletesIt()
        {
            var host = NewHost();

            var response = Do(host, "InstallApp", ActionType.DownloadAndInstallApplication);

            Assert.Equal(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, response.ResultStatus);
            Assert.Equal(0, response.ExitCode);
            // Intermediate holds the progress responses in order of arrival; Distinct keeps each
            // stage's first occurrence, so the four stages other than Downloading must come in
            // exactly this order.
            var stages = host.Intermediate.ToArray().Select(task => Serializer.Deserialize<DownloadAndInstallAppComponentResponse>(
                task.ContractResponse.Response.Data).CurrentStatus).Distinct().ToArray();
            // Downloading comes through a Progress<double>, which reports on the thread pool: it may follow a later stage.
            Assert.Contains(ProgressStatus.Downloading, stages);
            Assert.Equal(new[] { ProgressStatus.GETTING_APP, ProgressStatus.Downloaded, ProgressStatus.Installing, ProgressStatus.Installed },
                stages.Where(stage => stage != ProgressStatus.Downloading).ToArray());
            Assert.True(File.Exists(server.Installed("InstallApp")));
            Assert.False(File.Exists(Installer("InstallApp")));
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void InstallThatCannotRunIsAnsweredAsAFailure()
        {
            var host = NewHost();

            // FailApp's description has no Install or DetectInstall part, so the combined run and
            // the install-only run after a separate download both fail with a nonzero exit code.
            var both = Do(host, "FailApp", ActionType.DownloadAndInstallApplication);
            Do(host, "FailApp", ActionType.DownloadApplication);
            var only = Do(host, "FailApp", ActionType.InstallApplicationOnly);

            Assert.Equal(DoDownloadAndInstallResultStatus.InstallFailedExitCodeNotSuccess, both.ResultStatus);
            Assert.NotEqual(0, both.ExitCode);
            Assert.Equal(DoDownloadAndInstallResultStatus.InstallFailedExitCodeNotSuccess, only.ResultStatus);
            Assert.NotEqual(0, only.ExitCode);
        }

        [Fact]
        public void CurrentStatusTellsWhetherTheAppIsInstalled()
        {
            var host = NewHost();

            // Before any install the status is Success with exit code -1; after it,
            // InstallVerifiedSuccess with 0.
            var before = Do(host, "StatusApp", ActionType.GetCurrentStatus);
            Do(host, "StatusApp", ActionType.DownloadAndInstallApplication);
            var after = Do(host, "StatusApp", ActionType.GetCurrentStatus);
            string cached = Path.Combine(GeneralDownload, "StatusApp", "StatusApp.xml");
            // The cached description is edited so it no longer matches its signature, and the
            // server is taken down so no fresh copy can replace it; the status then fails on the
            // description and gives no launch path.
            File.WriteAllText(cached, File.ReadAllText(cached).Replace("StatusApp:launch", "Tampered:launch"));
            server.Down = true;
            var tampered = Do(host, "StatusApp", ActionType.GetCurrentStatus);

            Assert.Equal(DoDownloadAndInstallResultStatus.Success, before.ResultStatus);
            Assert.Equal(-1, before.ExitCode);
            Assert.Equal(DoDownloadAndInstallResultStatus.InstallVerifiedSuccess, after.ResultStatus);
            Assert.Equal(0, after.ExitCode);
            Assert.Equal(DoDownloadAndInstallResultStatus.AppDescDownloadFailed, tampered.ResultStatus);
            Assert.Null(tampered.LaunchPath);
        }

        [Fact]
        public void LaunchUrlIsTheDescriptionsAndIsKeptForWhenTheServerIsDown()
        {
            var host = NewHost();

            // The first call reads the launch path from the description and records it in
            // ApplicationLaunchPaths.xml; with the server down, the second is answered from that
            // file.
            var online = Do(host, "LaunchApp", ActionType.GetLaunchUrl);
            server.Down = true;
            var offline = Do(host, "LaunchApp", ActionType.GetLaunchUrl);

            Assert.Equal(DoDownloadAndInstallResultStatus.Success, online.ResultStatus);
            Assert.Equal("LaunchApp:launch", online.LaunchPath);
            Assert.Contains("LaunchApp:launch", File.ReadAllText(Path.Combine(GeneralDownload, "ApplicationLaunchPaths.xml")));
            Assert.Equal("LaunchApp:launch", offline.LaunchPath);
        }

        [Fact]
        public void DownloadWithMoveToMovesTheInstallerThere()
        {
            var host = NewHost();
            string outside = Path.Combine(server.Folder, "moved", "setup.exe");
            string moveTo = Path.Combine(GeneralDownload, "moved", "setup.exe");

            // A MoveTo outside GeneralDownload is refused and nothing is written there; the path
            // inside GeneralDownload is accepted below.
            var refused = Do(host, "MoveApp", ActionType.DownloadApplication, outside);
            Assert.Equal(DoDownloadAndInstallResultStatus.BadUserRequest, refused.ResultStatus);
            Assert.False(File.Exists(outside));
            // A partial download left behind, which the server (ignoring its range) sends again whole.
            File.WriteAllBytes(Path.ChangeExtension(Installer("MoveApp"), ".tempdownload"), new byte[100]);
            // The leftover file is GeneralDownload/MoveApp/setup.tempdownload, 100 zero bytes; the
            // download must still end with the whole installer, and downloading alone runs
            // nothing.
            var response = Do(host, "MoveApp", ActionType.DownloadApplication, moveTo);

            Assert.Equal(DoDownloadAndInstallResultStatus.DownloadSucceeded, response.ResultStatus);
            Assert.Equal($"File {Installer("MoveApp")} moved to {moveTo}", response.Comment);
            Assert.True(File.Exists(moveTo));
            Assert.False(File.Exists(Installer("MoveApp")));
            Assert.False(File.Exists(server.Installed("MoveApp")));
        }

        [Fact]
        public void InstallOnlyChecksAndRunsTheCachedInstallerWithoutTheServer()
        {
            var host = NewHost();
            Do(host, "CachedApp", ActionType.DownloadApplication);
            // The cached installer is swapped for its altered copy while the server is down, so
            // install-only has only that file; it fails the file check, deletes the file and
            // installs nothing.
            File.WriteAllBytes(Installer("CachedApp"), AppServer.Altered(File.ReadAllBytes(Installer("CachedApp"))));
            server.Down = true;

            var altered = Do(host, "CachedApp", ActionType.InstallApplicationOnly);
            Assert.Equal(DoDownloadAndInstallResultStatus.ErrorFileValidation, altered.ResultStatus);
            Assert.False(File.Exists(Installer("CachedApp")));
            Assert.False(File.Exists(server.Installed("CachedApp")));

            // A fresh download restores a good installer, which install-only then runs with the
            // server down again.
            server.Down = false;
            Do(host, "CachedApp", ActionType.DownloadApplication);
            server.Down = true;
            var installed = Do(host, "CachedApp", ActionType.InstallApplicationOnly);
            Assert.Equal(DoDownloadAndInstallResultStatus.InstallToolCallSucceeded, installed.ResultStatus);
            Assert.Equal(0, installed.ExitCode);
            Assert.True(File.Exists(server.Installed("CachedApp")));
        }

        [Fact]
        public async Task ReadOfANetworkStreamWaitsForItsData()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient peer = await listener.AcceptTcpClientAsync())
                {
                    // The three bytes are written before the read, which must return 3 from its
                    // 8-byte buffer rather than treat the infinite ReadTimeout as already passed.
                    peer.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);

                    // A NetworkStream's ReadTimeout is infinite (-1).
                    Assert.Equal(3, await client.GetStream().ReadAsyncWithTimeout(new byte[8], 0, 8, CancellationToken.None));
                }
            }

            listener.Stop();
        }

        [Fact]
        public async Task RequestThatTimesOutIsSentAgainWithItsOwnTimeout()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task serve = Task.Run(async () =>
            {
                // The first connection is held open unanswered until the second has been answered,
                // so the first attempt can only end by its timeout.
                using (TcpClient unanswered = await listener.AcceptTcpClientAsync())
                using (TcpClient answered = await listener.AcceptTcpClientAsync())
                {
                    NetworkStream stream = answered.GetStream();
                    // The request is read once before replying; Content-Length 0 with Connection:
                    // close makes the reply complete.
                    await stream.ReadAsync(new byte[4096], 0, 4096);
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(reply, 0, reply.Length);
                }
            });

            // With DefaultTimeout at 1 s, the first attempt times out and the handler sends the
            // request again, which the server answers on its second connection.
            var handler = new TimeoutHandler(new HttpClientHandler(), 3, 0) { DefaultTimeout = TimeSpan.FromSeconds(1) };
            using (var client = new HttpClient(handler))
            {
                var response = await client.GetAsync($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }

            await serve;
            listener.Stop();
        }

        [Fact]
        public void CallerThatCancelsLeavesTheSharedDownloadToTheOthers()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // 20000 bytes where byte i is i mod 256, since the cast keeps the low 8 bits; 10000
            // are sent first.
            byte[] body = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            var rest = new ManualResetEventSlim();
            Task serve = Task.Run(async () =>
            {
                // One connection: the first half of the body, the rest once released.
                using (TcpClient peer = await listener.AcceptTcpClientAsync())
                {
                    NetworkStream stream = peer.GetStream();
                    await stream.ReadAsync(new byte[4096], 0, 4096);
                    byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length / 2);
                    // Bounded at 10 s so the server task ends even if the test never releases it.
                    rest.Wait(10000);
                    await stream.WriteAsync(body, body.Length / 2, body.Length - body.Length / 2);
                }
            });
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/shared.bin";
            string file = Path.Combine(Path.GetTempPath(), "RalroTia-shared-" + Guid.NewGuid().ToString("N") + ".bin");
            var cancel = new CancellationTokenSource();

            // Both calls share the URL and target file; the 500 ms sleeps let the first start and
            // the second join before the first is cancelled while the body is stalled halfway.
            Task<bool> first = Task.Run(() => new DownloadManager().DownloadFileParallel(url, file, null, cancel.Token));
            Thread.Sleep(500);
            Task<bool> second = Task.Run(() => new DownloadManager().DownloadFileParallel(url, file, null, CancellationToken.None));
            Thread.Sleep(500);
            cancel.Cancel();
            // Read before rest.Set, so the first caller must finish its cancellation while no more
            // data is coming.
            bool firstResult = first.Result;
            rest.Set();

            Assert.False(firstResult);
            Assert.True(second.Result);
            // The second caller's file must hold the whole body in order despite the first
            // caller's cancellation.
            Assert.Equal(body, File.ReadAllBytes(file));
            File.Delete(file);
            serve.Wait(10000);
            listener.Stop();
        }

        /// <summary>Each error is answered by its status; none leaves an installer or installs anything.</summary>
        [Theory]
        [InlineData("unsigned/", "AlteredApp", DoDownloadAndInstallResultStatus.CatalogNotSigned)]
        [InlineData("", "NoSuchApp", DoDownloadAndInstallResultStatus.CatalogAppNotFound)]
        [InlineData("", "AlteredApp", DoDownloadAndInstallResultStatus.ErrorFileValidation)]
        [InlineData("", null, DoDownloadAndInstallResultStatus.BadUserRequest)]
        public void ErrorsAreAnsweredAndInstallNothing(string folder, string appId, DoDownloadAndInstallResultStatus expected)
        {
            // In the unsigned row AlteredApp is rejected as CatalogNotSigned, not for its altered
            // installer, so the catalog is checked first; the null row sends a body that is not a
            // serialized request.
            var host = NewHost(folder);

            var response = appId == null
                ? host.Request<DownloadAndInstallAppComponentResponse>(Command, "not a request")
                : Do(host, appId, ActionType.DownloadAndInstallApplication);

            Assert.Equal(expected, response.ResultStatus);
            // Any setup.exe in any subfolder of GeneralDownload counts; a missing folder counts as
            // none.
            Assert.Empty(Directory.Exists(GeneralDownload) ? Directory.GetFiles(GeneralDownload, "setup.exe", SearchOption.AllDirectories) : new string[0]);
            // Only AlteredApp's marker is checked, since NoSuchApp has no installer and the bad
            // request names no app.
            Assert.False(File.Exists(server.Installed("AlteredApp")));
        }
    }
}
