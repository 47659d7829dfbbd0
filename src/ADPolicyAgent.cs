/*
 * Reads machine-wide policy settings from the registry into static nullable properties.
 * UpdatePolicy fills the three update switches, and UpdateRepositoryLocationPolicy fills the
 * repository path and hands it on to the environment manager. Each method first clears its
 * properties, so a missing key or an exception never leaves an earlier result behind. The registry
 * is read only when these methods are called, never by the property getters.
 */
using System;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
  internal class ADPolicyAgent
  {
    /// <summary>
    /// Opened read-only under HKEY_LOCAL_MACHINE; if the key is missing, every property stays null.
    /// </summary>
    public static readonly string strADPolicyRegistryKey = @"Software\Policies\Evritra\E046963F.EvritraCompanion_k1h2ywk1493x8";
    private static readonly string strSystemUpdateRegistryValueName = "E40B12CE-C5DD-4571-BBC6-7EA5879A8472";
    private static readonly string strCriticalUpdateRegistryValueName = "70E80D9F_37C7_4C93_8C68_3EB61E57D2EE";
    private static readonly string strRecommendedUpdateRegistryValueName = "F939BA69-B60B-4095-8E8D-7A7D916E0B63";
    private static readonly string strRepositoryLocationRegistryValueName = "F5D7BFC9-1AA2-43F2-8D63-2131C65C991D";
    private static Tvsu.Util.Log.TvsuLogger logger = Tvsu.Util.Log.TvsuLogger.Instance;

    /// <summary>
    /// Tri-state: null when the value is absent or unreadable, true only when the value's text is
    /// exactly "1".
    /// </summary>
    public static bool? SystemUpdateEnabled { get; private set; }
    public static bool? CriticalUpdateEnabled { get; private set; }
    public static bool? RecommendedUpdateEnabled { get; private set; }
    public static string RepositoryLocation { get; private set; }

    public static void UpdatePolicy()
    {
      SystemUpdateEnabled = null;
      CriticalUpdateEnabled = null;
      RecommendedUpdateEnabled = null;

      try
      {
        RegistryKey policyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strADPolicyRegistryKey);
        if (policyKey != null)
        {
          object value = policyKey.GetValue(strCriticalUpdateRegistryValueName);
          if (value != null)
          {
            // A DWORD 1 or a string "1" gives true, while "01", " 1" or "true" give false.
            CriticalUpdateEnabled = value.ToString().Equals("1");
          }

          value = policyKey.GetValue(strRecommendedUpdateRegistryValueName);
          if (value != null)
          {
            RecommendedUpdateEnabled = value.ToString().Equals("1");
          }

          // Read last because the system switch overrides the two values read above.
          value = policyKey.GetValue(strSystemUpdateRegistryValueName);
          if (value != null)
          {
            SystemUpdateEnabled = value.ToString().Equals("1");
            // When the system switch is not "1", critical and recommended are forced to false even
            // if set to "1". When it is "1", they keep what was read, which may be null.
            CriticalUpdateEnabled = SystemUpdateEnabled == true ? CriticalUpdateEnabled : false;
            RecommendedUpdateEnabled = SystemUpdateEnabled == true ? RecommendedUpdateEnabled : false;
          }
          policyKey.Close();
        }
      }
      catch (Exception exception)
      {
        // Only logged, so properties assigned before the failure keep their values.
        logger.Info("UpdatePolicy Exception：" + exception.Message);
      }
    }

    public static void UpdateRepositoryLocationPolicy()
    {
      RepositoryLocation = null;
      try
      {
        RegistryKey policyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strADPolicyRegistryKey);
        if (policyKey != null)
        {
          object value = policyKey.GetValue(strRepositoryLocationRegistryValueName);
          if (value != null)
          {
            RepositoryLocation = value.ToString();
          }
          policyKey.Close();
        }
      }
      catch (Exception exception)
      {
        logger.Info("UpdateRepositoryLocationPolicy Exception：" + exception.Message);
      }
      finally
      {
        // Runs even after an exception, so the environment manager gets null unless the value was
        // already read.
        Tvsu.Environment.EnvironmentManager.Instance.PolicyRepositoryLocation = RepositoryLocation;
      }
    }
  }
}
