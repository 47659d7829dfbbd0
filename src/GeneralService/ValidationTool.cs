using System;
using System.IO;
using System.Security.Cryptography;
using Evritra.CertificateValidation;
using Evritra.Modern.Plugins.SystemUpdatePlugin.DataTypes;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    // Checks of an app's description and installer: is it installed, is the installer signed, does its checksum match.
    public static class ValidationTool
    {
        // True when the description's file or registry key (HKEY_LOCAL_MACHINE\... or HKEY_CURRENT_USER\...) exists.
        public static bool DetectInstall(DetectInstall detectInstall)
        {
            if (detectInstall == null)
            {
                return false;
            }

            return (!string.IsNullOrEmpty(detectInstall.File) && File.Exists(detectInstall.File))
                || (!string.IsNullOrEmpty(detectInstall.RegistryKey) && RegistryKeyExists(detectInstall.RegistryKey));
        }

        private static bool RegistryKeyExists(string path)
        {
            string[] parts = path.Split(new[] { '\\' }, 2);
            RegistryKey root = parts[0] == "HKEY_CURRENT_USER" ? Registry.CurrentUser : Registry.LocalMachine;
            using (RegistryKey key = root.OpenSubKey(parts.Length > 1 ? parts[1] : string.Empty))
            {
                return key != null;
            }
        }

        // True when the file is signed by Evritra; isTrusted tells whether it carries a valid signature at all.
        public static bool GetTrustStatus(string file, ref bool isTrusted)
        {
            TrustStatus status = FileValidator.GetTrustStatus(file);
            Logger.Log(Logger.LogSeverity.Debug, $"Signature of {Path.GetFileName(file)}: {status}");
            isTrusted = status == TrustStatus.Success || status == TrustStatus.OtherPublisher;
            return status == TrustStatus.Success;
        }

        // Compares the file's SHA-256 with the description's checksum when it has one, else answers evritraSigned.
        public static bool VerifyCheckSum(AppInformation info, string file, bool evritraSigned)
        {
            if (string.IsNullOrEmpty(info?.CheckSum))
            {
                return evritraSigned;
            }

            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                string hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(hash, info.CheckSum.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
