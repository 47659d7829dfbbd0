using System;
using System.IO;


namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
  public class Constants
  {
    public static string SystemPluginDataDir =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
              @"Evritra\ImController\SystemPluginData\RalroTia\");

    public static string GeneralDownloadFolder = System.IO.Path.Combine(SystemPluginDataDir, @"GeneralDownload");

    public static class Registry
    {
      public const string CurrentUserLanguageContainer = @"HKEY_CURRENT_USER\Control Panel\International";
      public const string CurrentUserLanguageKey = "sLanguage";
    }

    public const string RepeatOccurrence = "Repeat occurrence";
    public const string PluginLanguage = "en";

    //Catalog of Driver and Application
    public const string ApplicationListFileName = "ApplicationList.xml";

    //error messages
    public const string ErrorApplicationNotFound = "Cannot find the desired application in catalog file.";
    public const string ErrorFormattingUrl = "Invalid url.";

    //Server files path configuration.
    public const string CommonDownloadedFileLocation = @"Evritra\ImController\SystemPluginData\RalroTia\GeneralDownload";

    public const string LSUServer = @"https://filedownload.vendor.example/enm/lsu/";
    public const string CatalogFileOnServer = ApplicationListFileName;

    public const string ApplicationRepositoryFolder = "apps/";
    public const string ConfigurationFolder = "config/";

    //Registry Path for this Plugin
    public const string RegistryPath = @"SOFTWARE\Evritra\ImController\PluginData\RalroTia";
    public const string RegistryPath64 = @"SOFTWARE\WOW6432Node\Evritra\ImController\PluginData\RalroTia";

    //Remomved the cache files not used during the last {FileCacheTimeSpan} days.
    public const double FileCacheTimeSpan = 5.0;

    //The default threads number when downloading the packages.
    public const int MaxDownloadThread = 5;

    // Shell folder locations
    public const string RegKeyFolders = @"HKEY_USERS\<SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
    public const string RegValueAppData = "AppData";
    public const string RegValueLocalAppData = "Local AppData";

    ///
    /// To prevent the corrupt file being used when update system, rename it when the file have not been finished downloading from server.
    /// Delete the .tempdownload extension when the file have been downloaded successfully.
    /// 
    public const string TempFileExtension = ".tempdownload";

    ///
    /// PowerShell path
    ///
    public const string PowerShellPath = @"system32\WindowsPowerShell\v1.0\powershell.exe";

    ///
    /// Protocol to the get the status of Download Install
    /// 
    public const string ProtocolGetDownloadInstallStatus = @"evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus";

    ///
    /// Wait time for reboot in seconds
    /// 
    public const int REBOOT_TIMEOUT = 5;
  }
}
