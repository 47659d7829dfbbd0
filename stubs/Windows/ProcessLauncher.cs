// Stand-in for the update engine's process launcher (Tvsu.Util.ProcessLauncher): starts the process here,
// waits for it and returns its exit code (no user session or elevation to switch to).
using System.Diagnostics;
using System.IO;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    public static class ProcessLauncher
    {
        // Runs fileName with arguments in the user's session; elevated asks for administrator rights.
        public static int LaunchUserProcess(string fileName, string arguments, string workingDirectory, bool visible, bool elevated)
        {
            TvsuLogger.Instance.Info($"ProcessLauncher: user process {fileName} {arguments} (visible {visible}, elevated {elevated})");
            return Run(fileName, arguments, workingDirectory, visible);
        }

        // Runs fileName as system in the user's session. alreadyRun: an instance was running already (never: a new one
        // is started each time); appPath: the file started.
        public static int LaunchSystemProcessInUserSession(string fileName, string arguments, string workingDirectory, bool visible,
            ref bool alreadyRun, ref string appPath)
        {
            TvsuLogger.Instance.Info($"ProcessLauncher: system process {fileName} {arguments} (visible {visible})");
            alreadyRun = false;
            appPath = fileName;
            return Run(fileName, arguments, workingDirectory, visible);
        }

        private static int Run(string fileName, string arguments, string workingDirectory, bool visible)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(fileName),
                UseShellExecute = false,
                CreateNoWindow = !visible
            };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                TvsuLogger.Instance.Info($"ProcessLauncher: {Path.GetFileName(fileName)} exited with {process.ExitCode}");
                return process.ExitCode;
            }
        }
    }
}
