// Stand-in for the update engine's beans (Tvsu.Beans, Tvt.XmlPackageProcessor, Tvt.FileDownloader): an update as the
// repository's catalog Updates.xml describes it (the XmlSerializer form of Update), and the repository that holds it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Tvsu.Environment;
using Tvsu.Sdk;
using Tvsu.Util.Log;
using Tvt.FileDownloader;
using Tvt.XmlPackageProcessor;

namespace Tvt.XmlPackageProcessor
{
    public enum SeverityType
    {
        Critical,
        Recommended,
        Optional
    }

    public enum PackageType
    {
        Application,
        Driver,
        BIOS,
        Recommended
    }

    public enum RebootType
    {
        NoReboot,
        RebootRequired,
        Forced,
        ForceShutdown,
        RebootDelayed,
        Reboot_RAC
    }
}

namespace Tvt.FileDownloader
{
    public class FileToDownloadBean
    {
        public FileToDownloadBean(string serverPath)
        {
            ServerPath = serverPath;
        }

        /// <summary>The file's path in the repository.</summary>
        public string ServerPath { get; }
    }
}

namespace Tvsu.Beans
{
    public enum UpdateStatus
    {
        None,
        ReadyForInstall,
        Installed,
        InstallFailed,
        DownloadFailed
    }

    /// <summary>One update of the catalog (element Update of Updates.xml).</summary>
    public class Update
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public long DownloadSize { get; set; }
        public long DiskSpaceNeeded { get; set; }
        public PackageBean Package { get; set; }

        public string Id
        {
            get { return Package.Id; }
        }

        public string Severity
        {
            get { return Package.Severity?.Type.ToString(); }
        }

        /// <summary>Filled by the engine from its records (not catalog data).</summary>
        [XmlIgnore]
        public UpdateStatus Status { get; set; }

        /// <summary>UTC ticks of the install (or of the failure), filled by the engine from its records.</summary>
        [XmlIgnore]
        public long InstallDate { get; set; }

        /// <summary>The catalog updates this one needs and the ones that need it; see LoadUpdateDetector.</summary>
        [XmlIgnore]
        public DetectorBean Detector { get; set; }

        public ArrayList GetReadmeFiles()
        {
            return new ArrayList(Package.ReadmeFiles.Select(f => new FileToDownloadBean(Repository.PathOf(f))).ToArray());
        }

        public ArrayList GetLicenseFiles()
        {
            return new ArrayList(Package.LicenseFiles.Select(f => new FileToDownloadBean(Repository.PathOf(f))).ToArray());
        }

        /// <summary>The version of this package that the engine last installed, or an empty string.</summary>
        public string GetDetectVersion()
        {
            return UpdateRecords.InstalledVersion(Package.Id);
        }

        /// <summary>Resolves the coreqs and the dependent updates against the repository's catalog.</summary>
        public void LoadUpdateDetector()
        {
            List<Update> catalog = Repository.ReadCatalog();
            if (catalog != null)
            {
                LoadUpdateDetector(catalog);
            }
        }

        internal void LoadUpdateDetector(List<Update> catalog)
        {
            Detector = new DetectorBean
            {
                CoreqUpdates = catalog.Where(u => Package.Coreqs.Contains(u.Id)).ToArray(),
                ChildUpdates = catalog.Where(u => u.Package.Coreqs.Contains(Id)).ToArray()
            };
        }
    }

    public class PackageBean
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }

        /// <summary>Filled by the engine's search (GetDetectVersion).</summary>
        public string InstalledVersion { get; set; }

        [XmlElement(DataType = "date")]
        public DateTime ReleaseDate { get; set; }

        public VendorBean Vendor { get; set; }
        public SeverityBean Severity { get; set; }
        public PackageTypeBean PackageType { get; set; }
        public RebootBean Reboot { get; set; }

        /// <summary>The package file, relative to the repository folder.</summary>
        [XmlElement("File")]
        public string FileName { get; set; }

        [XmlArray("Coreqs")]
        [XmlArrayItem("Id")]
        public List<string> Coreqs { get; set; } = new List<string>();

        [XmlElement("Readme")]
        public List<string> ReadmeFiles { get; set; } = new List<string>();

        [XmlElement("License")]
        public List<string> LicenseFiles { get; set; } = new List<string>();
    }

    public class VendorBean
    {
        [XmlText]
        public string VendorValue { get; set; }
    }

    public class SeverityBean
    {
        [XmlText]
        public SeverityType Type { get; set; }
    }

    public class PackageTypeBean
    {
        [XmlText]
        public PackageType Type { get; set; }
    }

    public class RebootBean
    {
        [XmlText]
        public RebootType Type { get; set; }
    }

    public class DetectorBean
    {
        public Update[] CoreqUpdates { get; set; }
        public Update[] ChildUpdates { get; set; }
    }

    /// <summary>The repository folder named by the AD policy and its catalog Updates.xml.</summary>
    internal static class Repository
    {
        private static readonly XmlSerializer CatalogSerializer = new XmlSerializer(typeof(List<Update>), new XmlRootAttribute("Updates"));

        internal static string PathOf(string file)
        {
            return Path.Combine(EnvironmentManager.Instance.PolicyRepositoryLocation ?? string.Empty, file);
        }

        /// <summary>The catalog, or null when there is no repository or its catalog cannot be read.</summary>
        internal static List<Update> ReadCatalog()
        {
            if (string.IsNullOrEmpty(EnvironmentManager.Instance.PolicyRepositoryLocation))
            {
                TvsuLogger.Instance.Info("No repository is set");
                return null;
            }

            try
            {
                using (FileStream stream = File.OpenRead(PathOf("Updates.xml")))
                {
                    return (List<Update>)CatalogSerializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                TvsuLogger.Instance.Info("Cannot read the catalog " + PathOf("Updates.xml") + ": " + ex.Message);
                return null;
            }
        }
    }
}
