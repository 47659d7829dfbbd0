/*
 * Builds an on-disk update repository and the machine registry entries that point the plug-in at
 * it. Install deletes and recreates a folder under the temp path and writes the catalog XML. It
 * writes a 1024-byte zero file for every package file the catalog names except hotkey.exe, so
 * hotkey is offered but cannot be downloaded. It then stores the folder path under the policy key.
 * RegisterVantage only creates an empty package key, so tests vary just whether that key exists.
 * Both take the machine hive from the PluginHost setup callback, which runs after the host has
 * wiped these trees.
 */
using System.IO;
using Microsoft.Win32;

namespace RalroTia.Tests
{
    /// <summary>
    /// An update repository of four updates, and the machine settings that the plug-in reads: the AD policy that
    /// names the repository and the Vantage app package.
    /// </summary>
    public static class Repository
    {
        /// <summary>
        /// The policy key sits under Software\Policies, which PluginHost deletes on every
        /// construction. The repository setting therefore lasts only for one host.
        /// </summary>
        public const string PolicyKey = @"Software\Policies\Evritra\E046963F.EvritraCompanion_k1h2ywk1493x8";
        public const string RepositoryValue = "F5D7BFC9-1AA2-43F2-8D63-2131C65C991D";
        public const string VantagePackageKey = @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Packages\E046963F.EvritraCompanion_10.2105.27.0_x64__k1h2ywk1493x8";

        /// <summary>
        /// The folder name is fixed, and Install deletes the folder first. A catalog that a
        /// previous test overwrote does not survive into the next one.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ralrotia-repository");

        /// <summary>
        /// The tests depend on this mix: bios and camera are Critical, audio is Recommended with
        /// reboot type Reboot_RAC, camera names audio as its coreq, and hotkey's file is never
        /// written.
        /// </summary>
        private const string Catalog = @"<Updates>
  <Update>
    <Title>BIOS Update</Title>
    <Summary>Fixes wake from sleep.</Summary>
    <DownloadSize>4096</DownloadSize>
    <DiskSpaceNeeded>8192</DiskSpaceNeeded>
    <Package>
      <Id>bios</Id><Name>BIOS</Name><Version>1.42</Version><ReleaseDate>2024-03-01</ReleaseDate>
      <Vendor>Evritra</Vendor><Severity>Critical</Severity><PackageType>BIOS</PackageType><Reboot>NoReboot</Reboot>
      <File>bios.exe</File><Readme>bios.txt</Readme>
    </Package>
  </Update>
  <Update>
    <Title>Audio Driver</Title>
    <Summary>Improves the microphone.</Summary>
    <DownloadSize>2048</DownloadSize>
    <DiskSpaceNeeded>4096</DiskSpaceNeeded>
    <Package>
      <Id>audio</Id><Name>Audio Driver</Name><Version>6.0.9</Version><ReleaseDate>2024-02-10</ReleaseDate>
      <Vendor>Realtek</Vendor><Severity>Recommended</Severity><PackageType>Recommended</PackageType><Reboot>Reboot_RAC</Reboot>
      <File>audio.exe</File>
    </Package>
  </Update>
  <Update>
    <Title>Camera Firmware</Title>
    <Summary>Needs the audio driver.</Summary>
    <DownloadSize>1024</DownloadSize>
    <DiskSpaceNeeded>2048</DiskSpaceNeeded>
    <Package>
      <Id>camera</Id><Name>Camera Firmware</Name><Version>2.0</Version><ReleaseDate>2024-01-05</ReleaseDate>
      <Vendor>Evritra</Vendor><Severity>Critical</Severity><PackageType>Driver</PackageType><Reboot>NoReboot</Reboot>
      <File>camera.exe</File><Coreqs><Id>audio</Id></Coreqs>
    </Package>
  </Update>
  <Update>
    <Title>Hotkey Utility</Title>
    <Summary>Its package file is missing.</Summary>
    <DownloadSize>512</DownloadSize>
    <DiskSpaceNeeded>1024</DiskSpaceNeeded>
    <Package>
      <Id>hotkey</Id><Name>Hotkey Utility</Name><Version>2.1</Version><ReleaseDate>2023-11-20</ReleaseDate>
      <Vendor>Evritra</Vendor><Severity>Optional</Severity><PackageType>Application</PackageType><Reboot>RebootRequired</Reboot>
      <File>hotkey.exe</File>
    </Package>
  </Update>
</Updates>";

        /// <summary>Writes the repository and points the AD policy at it.</summary>
        public static void Install(RegistryKey machine)
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }

            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "Updates.xml"), Catalog);
            // bios.txt is the bios Readme. hotkey.exe is not in this list, so hotkey's download
            // fails.
            foreach (string file in new[] { "bios.exe", "audio.exe", "camera.exe", "bios.txt" })
            {
                File.WriteAllBytes(Path.Combine(Folder, file), new byte[1024]);
            }

            // CreateSubKey opens the key if it already exists. A policy value that a setup
            // callback wrote earlier under the same key is kept.
            machine.CreateSubKey(PolicyKey).SetValue(RepositoryValue, Folder);
        }

        public static void RegisterVantage(RegistryKey machine)
        {
            machine.CreateSubKey(VantagePackageKey);
        }
    }
}
