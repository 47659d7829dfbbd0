// Stand-in for the System Update contract's constants (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate):
// the contract name and version, the command names and the data type of each response.
namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName { get; } = "SystemUpdate";
        public string ContractVersion { get; } = "1.0.0.0";

        public string CommandNameGetCapability { get; } = "Get-Capability";
        public string CommandNameSetProxy { get; } = "Set-Proxy";
        public string CommandNameSetUNCCredential { get; } = "Set-UNCCredential";
        public string CommandNameGetCriticalUpdateNumber { get; } = "Get-CriticalUpdateNumber";
        public string CommandNameGetUpdateParameters { get; } = "Get-UpdateParameters";
        public string CommandNameGetUpdateHistory { get; } = "Get-UpdateHistory";
        public string CommandNameGetMostRecentUpdateInfo { get; } = "Get-MostRecentUpdateInfo";
        public string CommandNameDoExitWindows { get; } = "Do-ExitWindows";
        public string CommandNameDoUnloadPlugin { get; } = "Do-UnloadPlugin";
        public string CommandNameGetAvailableUpdates { get; } = "Get-AvailableUpdates";
        public string CommandNameDownloadAndInstallUpdates { get; } = "Do-DownloadAndInstallUpdates";
        public string CommandControlUpdateProgress { get; } = "Do-ControlUpdateProgress";
        public string CommandNameGetUpdateSchedule { get; } = "Get-UpdateSchedule";
        public string CommandNameSetUpdateSchedule { get; } = "Set-UpdateSchedule";
        public string CommandNameGetStatus { get; } = "Get-Status";
        public string CommandNameGetIgnoredUpdates { get; } = "Get-IgnoredUpdates";
        public string CommandNameSetIgnoredUpdates { get; } = "Set-IgnoredUpdates";
        public string CommandNameCommonDownloadAndInstall { get; } = "Do-CommonDownloadAndInstall";

        public string DataTypeGetCapability { get; } = "CapabilityResponse";
        public string DataTypeSetProxy { get; } = "SetProxyResponse";
        public string DataTypeSetUNCCredential { get; } = "SetUNCCredentialResponse";
        public string DataTypeGetCriticalUpdateNumber { get; } = "CriticalUpdateNumberResponse";
        public string DataTypeGetUpdateParameters { get; } = "UpdateParameters";
        public string DataTypeGetUpdateHistory { get; } = "UpdateHistory";
        public string DataTypeGetMostRecentUpdateInfo { get; } = "MostRecentUpdateInfo";
        public string DataTypeDoExitWindows { get; } = "ExitWindowsResponse";
        public string DataTypeGetAvailableUpdates { get; } = "UpdateInformationResponse";
        public string DataTypeDownloadAndInstallUpdates { get; } = "DownloadAndInstallResponse";
        public string DataTypeControlUpdateProgress { get; } = "ControlUpdateResponse";
        public string DataTypeScheduleResponse { get; } = "ScheduleResponse";
        public string DataTypeGetStatus { get; } = "SystemUpdateStatusResponse";
        public string DataTypeGetIgnoredUpdates { get; } = "IgnoredUpdateResponse";
        public string DataTypeSetIgnoredUpdates { get; } = "IgnoredUpdateResponse";
        public string DataTypeSearchProgress { get; } = "SearchProgressResponse";
        public string DataTypeDownloadProgress { get; } = "DownloadProgressResponse";
        public string DataTypeInstallProgress { get; } = "InstallProgressResponse";
    }
}
