// Stand-in for the Windows helpers of the update engine (Common.tvt_util app packages and activation,
// Tvsu.Util.ExitWindows, Tvsu.Util.EvritraAccountAgent sign-in): packages come from the registry, the rest logs.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Tvsu.Util.Log;

namespace Common.tvt_util
{
    [Flags]
    public enum ActivateOptions
    {
        None = 0,
        NoErrorUI = 2,
        NoSplashScreen = 4
    }

    public static class ApplicationActivationHelper
    {
        public static int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, ref uint processId)
        {
            TvsuLogger.Instance.Info($"ApplicationActivation stand-in: activate {appUserModelId} with \"{arguments}\" ({options})");
            return 0;
        }
    }

    public static class DllImportWrapper
    {
        public static Func<bool> IsCurrentLoggedUserAdministratorFunc { get; }

        public static Func<bool> StartImpersonateLoggedOnUserFunc { get; }

        public static Func<bool> StopImpersonateLoggedOnUserFunc { get; }
    }

    public class AppPackage
    {
        public Version AppVersion { get; set; }
    }

    public class PackageLocator
    {
        private const string PackagesKey = @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Packages";

        // Subkeys are package full names, name_version_arch_resourceId_publisherId; the family name is name_publisherId.
        public AppPackage GetInstalledPackagesByFmailyName(string familyName)
        {
            using (RegistryKey packages = Registry.LocalMachine.OpenSubKey(PackagesKey))
            {
                if (packages == null)
                {
                    return null;
                }

                return packages.GetSubKeyNames()
                    .Select(fullName => fullName.Split('_'))
                    .Where(parts => parts.Length == 5 && string.Equals(parts[0] + "_" + parts[4], familyName, StringComparison.OrdinalIgnoreCase))
                    .Select(parts => new AppPackage { AppVersion = Version.Parse(parts[1]) })
                    .OrderBy(package => package.AppVersion)
                    .LastOrDefault();
            }
        }
    }
}

namespace Tvsu.Util
{
    public static class ExitWindows
    {
        public static void RestartSystem()
        {
            TvsuLogger.Instance.Info("ExitWindows stand-in: restart requested");
        }

        public static void ShutdownSystem()
        {
            TvsuLogger.Instance.Info("ExitWindows stand-in: shutdown requested");
        }
    }

    public static class EvritraAccountAgent
    {
        // No sign-in service here: nobody is logged on to an Evritra ID.
        public static Task<bool> CheckEvritraIdLoggedOn()
        {
            return Task.FromResult(false);
        }
    }
}
