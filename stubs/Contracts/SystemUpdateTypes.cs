// Stand-in for the System Update contract's request and response types
// (Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate), in their XmlSerializer form.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate
{
    public class SetProxyRequest
    {
    }

    public class SetProxyResponse
    {
        public string Status { get; set; }
    }

    public class SetUNCCredentialRequest
    {
    }

    public class SetUNCCredentialResponse
    {
        public string Status { get; set; }
    }

    public class CriticalUpdateRequest
    {
        public string Language { get; set; }
        public string RetrievalMethod { get; set; }
    }

    public class CriticalUpdateNumberResponse
    {
        public string Status { get; set; }
        public string CriticalUpdateNumber { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class UpdateInformationRequest
    {
        public string Language { get; set; }
    }

    public class UpdateInformationResponse
    {
        public string Status { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class UpdateInformation
    {
        public string PackageID { get; set; }
        public string PackageName { get; set; }
        public string PackageDesc { get; set; }
        public string PackageVersion { get; set; }
        public string CurrentInstalledVersion { get; set; }
        public string PackageReleaseDate { get; set; }
        public string PackageVendor { get; set; }
        public string PackageType { get; set; }
        public string PackageSeverity { get; set; }
        public string PackageRebootType { get; set; }
        public string PackageSize { get; set; }
        public string DiskSpaceRequired { get; set; }
        public string PackageTips { get; set; }
        public string ReadmeUrl { get; set; }
        public string LicenseUrl { get; set; }
        public string CoreqPackageID { get; set; }
    }

    public class CheckForUpdatesResult
    {
        public string Status { get; set; }
        public UpdateInformation[] UpdateInfo { get; set; }
    }

    public class UpdateParameterItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class UpdateParameters
    {
        public UpdateParameterItem[] ParameterList { get; set; }
    }

    public class UpdateAttributeItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class UpdateHistoryItem
    {
        public List<UpdateAttributeItem> UpdateAttributeItemList { get; set; }
    }

    public class UpdateHistory
    {
        public UpdateHistoryItem[] UpdateHistoryList { get; set; }
    }

    public class MostRecentUpdateItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class MostRecentUpdateInfo
    {
        public MostRecentUpdateItem[] MostRecentUpdateList { get; set; }
    }

    public class ExitWindowsRequest
    {
        public string Method { get; set; }
    }

    public class ExitWindowsResponse
    {
        public string Status { get; set; }
    }

    public class IgnoredUpdate
    {
        public string PackageName { get; set; }
        public string IsIgnored { get; set; }
    }

    public class IgnoredUpdateResponse
    {
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }

    public class SetIgnoredUpdateRequest
    {
        public List<IgnoredUpdate> IgnoredUpdates { get; set; } = new List<IgnoredUpdate>();
    }

    public class Item
    {
        public string PackageID { get; set; }
        public string action { get; set; }
    }

    public class DownloadAndInstallRequest
    {
        public Item[] UpdateItem { get; set; }
    }

    public class ResultItem
    {
        public string PackageID { get; set; }
        public string actionResult { get; set; }
    }

    public class DownloadAndInstallResponse
    {
        public string Status { get; set; }
        public ResultItem[] UpdateResultItem { get; set; }
    }

    public class ControlItem
    {
        public string type { get; set; }
    }

    public class ControlUpdateRequest
    {
        public ControlItem control { get; set; }
    }

    public class ControlReturn
    {
        public string type { get; set; }
        public string Status { get; set; }
    }

    public class ControlUpdateResponse
    {
        public ControlReturn controlreturn { get; set; }
    }

    public class ScheduleItem
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class SetScheduleRequest
    {
        [XmlArray("ScheduleList")]
        public ScheduleItem[] ScheduleleItem { get; set; }
    }

    public class ScheduleResponse
    {
        public string Status { get; set; }

        [XmlArray("ScheduleList")]
        public ScheduleItem[] ScheduleleItem { get; set; }
    }

    public class SearchProgressResponse
    {
        public string CurrentStep { get; set; }
    }

    public class DownloadProgressResponse
    {
        public string DownloadSize { get; set; }
        public string TotalSize { get; set; }
    }

    public class InstallProgressResponse
    {
        public string PackageID { get; set; }
        public string DownloadNumber { get; set; }
        public string TotalNumber { get; set; }
    }

    public class SearchProgress
    {
        public string CurrentStep { get; set; }
        public string ProgressinPercentage { get; set; }
    }

    public class DownloadProgress
    {
        public string DownloadedSize { get; set; }
        public string TotalSize { get; set; }
        public string ProgressinPercentage { get; set; }
    }

    public class InstallProgress
    {
        public string CurrentlyInstallPackageID { get; set; }
        public string InstalledpackagesNumber { get; set; }
        public string PendingInstallPackagesNumber { get; set; }
        public string ProgressinPercentage { get; set; }
    }

    public class PackageItem
    {
        public string PackageItemIndex { get; set; }
        public string PackageID { get; set; }
        public string PackageState { get; set; }
        public string PackageDisplayName { get; set; }
        public string PackageVersion { get; set; }
        public string PackageType { get; set; }
        public string PackageRebootType { get; set; }
    }

    public class SystemUpdateStatusRequest
    {
        public string reportProgress { get; set; }
    }

    public class SystemUpdateStatusResponse
    {
        public string StatusCode { get; set; }
        public string status { get; set; }
        public string pluginVersion { get; set; }
        public SearchProgress searchprogress { get; set; }
        public DownloadProgress downloadprogress { get; set; }
        public InstallProgress installprogress { get; set; }
        public PackageItem[] itemlist { get; set; }
        public CheckForUpdatesResult checkforupdatesresult { get; set; }
    }
}
