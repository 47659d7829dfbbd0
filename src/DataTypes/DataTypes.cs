/*
 * Plain data types for the common download-and-install command and for the app catalog and app
 * descriptions it works from. Enums name the requested action, the progress phase, the cancel
 * state and the result, and classes carry the request, the response, catalog entries and each
 * app's installer, install command, success codes and install detection. The types hold no logic
 * of their own. ValidationTool reads AppInformation.CheckSum and DetectInstall to check an
 * installer and see whether an app is installed.
 */
using System.Collections.Generic;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.DataTypes
{
    // The common download and install command: request, response and their enums.
    public enum ActionType
    {
        /// <summary>
        /// As the first member, this is 0 and therefore the Action of any request whose action was
        /// never set.
        /// </summary>
        GetCurrentStatus,
        GetLaunchUrl,
        DownloadApplication,
        InstallApplicationOnly,
        DownloadAndInstallApplication
    }

    public enum CancelStates
    {
        /// <summary>
        /// Being 0, this is a fresh response's CancelState until code sets another.
        /// </summary>
        CancelableMainPhase,
        CannotCancel
    }

    public enum ProgressStatus
    {
        /// <summary>
        /// Being 0, this is the CurrentStatus of a response nobody has updated.
        /// </summary>
        GETTING_APP_DESC,
        VALIDATING_APP_DESC,
        APP_DESC_VALIDATED,
        GETTING_APP,
        Downloading,
        Downloaded,
        Installing,
        Installed,
        Cancelled
    }

    public enum DoDownloadAndInstallResultStatus
    {
        /// <summary>
        /// Success is 0, so a newly created response reports Success until its ResultStatus is set.
        /// </summary>
        Success,
        BadUserRequest,
        InstallVerifiedSuccess,
        InstallToolCallSucceeded,
        WinrtBeginInstallSucceeded,
        DownloadSucceeded,
        InstallFailedExitCodeNotSuccess,
        UnexpectedFailure,
        ErrorFileValidation,
        InstallReqReceivedButAnotherInstallAppInProgress,
        InstallMethodInvokeBadParam,
        InstallMethodInvokeSucceededWithCorruptDownload,
        ErrorInvokingInstallMethod,
        AppUrlNotFound,
        DownloadFailed,
        AppDescNotSigned,
        AppDescDownloadFailed,
        CatalogNotSigned,
        ErrorDeserializingCatalog,
        CatalogAppNotFound,
        CatalogDownloadFailed,
        ErrorDownloadingDynamicDLL,
        ErrorValidatingDynamicDLL,
        ErrorInvokingDynamicRelatedMethods
    }

    public class DownloadAndInstallAppComponentRequest
    {
        public string AppID { get; set; }
        public ActionType Action { get; set; }
        public string MoveTo { get; set; }
        public string PrerequisiteText { get; set; }
    }

    public class DownloadAndInstallAppComponentResponse
    {
        public string AppID { get; set; }
        public DoDownloadAndInstallResultStatus ResultStatus { get; set; }
        public ProgressStatus CurrentStatus { get; set; }
        public double Progress { get; set; }
        public int ExitCode { get; set; }
        public string LaunchPath { get; set; }
        public CancelStates CancelState { get; set; }
        public string Comment { get; set; }
    }

    // The state of an app's download or install, kept in the registry by its name.
    public enum GenericDownloadAndInstallStatus
    {
        /// <summary>
        /// Idle is 0, the default value for this state.
        /// </summary>
        Idle,
        Downloading,
        Installing
    }

    // The app catalog (ApplicationList.xml): where each app's description is.
    public class ApplicationList
    {
        public List<Application> Applications { get; set; }
    }

    public class Application
    {
        public string ID { get; set; }
        public string DescriptionFileLocation { get; set; }
    }

    // An app's description ({AppID}.xml): its installer, how to install it and how to see it is installed.
    public class AppInformation
    {
        public string AppID { get; set; }
        public string Name { get; set; }
        public string InstallerName { get; set; }
        /// <summary>
        /// ValidationTool hashes the installer with SHA-256 and compares the hex string to this
        /// value after trimming it, ignoring case; when it is null or empty, the check answers with
        /// the signature result instead.
        /// </summary>
        public string CheckSum { get; set; }
        public Location Location { get; set; }
        public Install Install { get; set; }
        public DetectInstall DetectInstall { get; set; }
        public string LaunchPath { get; set; }
    }

    public enum UrlType
    {
        /// <summary>
        /// Fixed is 0, so a Location whose UrlType was not given is Fixed.
        /// </summary>
        Fixed,
        Dynamic
    }

    public class Location
    {
        public UrlType UrlType { get; set; }
        public string Url { get; set; }
    }

    public enum InstallContext
    {
        User,
        System,
        Admin
    }

    public enum ReturnCodeType
    {
        /// <summary>
        /// This is the only member, so every ReturnCode has Type Success (0) and only its Value
        /// tells one code from another.
        /// </summary>
        Success
    }

    public class Install
    {
        public CmdParameter CmdParameter { get; set; }
        public bool Visible { get; set; }
        public List<ReturnCode> Result { get; set; }
    }

    public class CmdParameter
    {
        /// <summary>
        /// Nullable, so a missing context is null and not User, which would be 0.
        /// </summary>
        public InstallContext? Context { get; set; }
        public string Content { get; set; }
    }

    public class ReturnCode
    {
        public int Value { get; set; }
        public ReturnCodeType Type { get; set; }
    }

    // The app is installed when this file or this registry key (HKEY_LOCAL_MACHINE\..., HKEY_CURRENT_USER\...) exists.
    public class DetectInstall
    {
        /// <summary>
        /// ValidationTool checks this path first and the registry key only if the file is missing
        /// or empty; either one being found counts as installed.
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// The text before the first backslash picks the hive: exactly HKEY_CURRENT_USER opens the
        /// rest under the current user, and any other prefix, such as HKLM, opens the rest under
        /// the local machine.
        /// </summary>
        public string RegistryKey { get; set; }
    }
}
