// Stand-in for the update engine's metrics (Tvsu.Util.MetricEventFactory, NewMetricCollection):
// each event is logged when the user has enabled metrics.
using System.Collections.Generic;
using System.Linq;
using Tvsu.Environment;
using Tvsu.Util.Log;

namespace Tvsu.Util
{
    public class MetricEventFactory
    {
        public static string LaunchMode { get; set; }

        public static string RepositoryType
        {
            get { return string.IsNullOrEmpty(EnvironmentManager.Instance.PolicyRepositoryLocation) ? "Default" : "Local"; }
        }

        public static class Constants
        {
            public enum Trigger { Manual, Auto, ManualSearch }

            public enum TaskResult { Success, Failure, Cancelled }

            public enum CriticalAutoUpdates { On, Off }

            public enum RecommendedAutoUpdates { Recommended, Critical }

            public enum PrivLevel { Admin, StandardUser }
        }

        public class CheckForUpdatesEventTaskParams
        {
            public string RepoType { get; set; }
            public string IsLoggedIn { get; set; }
            public string VantageVersion { get; set; }
        }

        public class CheckForUpdatesEventUpdateDescrption
        {
            public string UpdateId { get; set; }
            public string UpdateSeverity { get; set; }
        }

        public class ExceptionEventTaskParams
        {
            public string ExceptionInfo { get; set; }
        }

        public class ChangeScheduleEventTaskParams
        {
            public string CriticalAutoUpdates { get; set; }
            public string RecommendedAutoUpdates { get; set; }
        }

        public class InstallUpdateEventTaskParams
        {
            public string InstallerExecuted { get; set; }
            public string VantageVersion { get; set; }
            public string IsPreloadedSystem { get; set; }
            public string RepoType { get; set; }
            public string IsLoggedIn { get; set; }
            public string UpdateId { get; set; }
            public string UpdateName { get; set; }
            public string UpdateSeverity { get; set; }
            public string OldVersion { get; set; }
            public string NewVersion { get; set; }
            public string PrivLevel { get; set; }
        }
    }

    public static class NewMetricCollection
    {
        public static void CheckForUpdates(string launchMode, int updateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams,
            string duration, string result, List<MetricEventFactory.CheckForUpdatesEventUpdateDescrption> updates)
        {
            Send($"CheckForUpdates launch={launchMode} count={updateCount} repo={taskParams.RepoType} duration={duration} result={result} updates="
                + string.Join(",", (updates ?? new List<MetricEventFactory.CheckForUpdatesEventUpdateDescrption>()).Select(u => u.UpdateId + ":" + u.UpdateSeverity)));
        }

        public static void Exception(MetricEventFactory.ExceptionEventTaskParams taskParams)
        {
            Send("Exception " + taskParams.ExceptionInfo);
        }

        public static void ChangeSchedule(MetricEventFactory.ChangeScheduleEventTaskParams taskParams)
        {
            Send($"ChangeSchedule critical={taskParams.CriticalAutoUpdates} recommended={taskParams.RecommendedAutoUpdates}");
        }

        public static void InstallUpdate(string launchMode, MetricEventFactory.InstallUpdateEventTaskParams taskParams, string duration, string result, string reason)
        {
            Send($"InstallUpdate launch={launchMode} update={taskParams.UpdateId} executed={taskParams.InstallerExecuted} duration={duration} result={result} reason={reason}");
        }

        private static void Send(string metricEvent)
        {
            if (EnvironmentManager.Instance.MetricsEnabled == "YES")
            {
                TvsuLogger.Instance.Info("Metric: " + metricEvent);
            }
        }
    }
}
