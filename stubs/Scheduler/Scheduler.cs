// Stand-in for Windows Task Scheduler (the taskschd.dll COM interop, namespace TaskScheduler) and for the
// ConfigScheduledTask tool that registers the plug-in's tasks: the tasks live in a small XML file in the
// plug-in data folder, read on every call. Tasks never fire; the host's registry event starts a run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tvsu.Util.Log;

namespace TaskScheduler
{
    public interface IRegisteredTask
    {
        string Name { get; }
        DateTime NextRunTime { get; }
        bool Enabled { get; }
    }

    /// <summary>The tasks of one folder; the indexer is 1-based, as in the COM collection.</summary>
    public interface IRegisteredTaskCollection
    {
        int Count { get; }
        IRegisteredTask this[object index] { get; }
    }
}

namespace ConfigScheduledTask
{
    using TaskScheduler;

    public static class ConfigScheduledTask
    {
        internal const string TaskPath = @"\Evritra\ImController\Plugins";
        private const string WeeklyTaskName = "RalroTia_WeeklyTask";
        private const string OnceTaskName = "RalroTia_OnceTask";
        private const string LegacyTaskName = "RalroTia_TVSUUpdateTask";

        /// <summary>The folder of the task store (the plug-in data folder).</summary>
        public static string GetAppDataFolder()
        {
            return Tvsu.Environment.EnvironmentManager.GetAppDataFolder();
        }

        /// <summary>CREATEWEEK &lt;time "s"&gt; &lt;day&gt; | ENABLE | DISABLE | CREATEONCE | DELETE_LEGACY_TASKS; 0 on success.</summary>
        public static int Execute(string[] args)
        {
            string command = args.Length > 0 ? args[0] : string.Empty;
            XElement store = Load();
            XElement weekly = Find(store, WeeklyTaskName);
            DateTime time;
            DayOfWeek day;
            switch (command)
            {
                case "CREATEWEEK":
                    if (args.Length != 3 || !DateTime.TryParseExact(args[1], "s", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                        || !Enum.TryParse(args[2], true, out day))
                    {
                        TvsuLogger.Instance.Severe("ConfigScheduledTask: bad arguments for CREATEWEEK: " + string.Join(" ", args));
                        return 1;
                    }
                    weekly?.Remove();
                    store.Add(new XElement("Task", new XAttribute("Path", TaskPath), new XAttribute("Name", WeeklyTaskName),
                        new XAttribute("Enabled", true), new XAttribute("Start", time.ToString("s")), new XAttribute("DayOfWeek", day)));
                    break;
                case "ENABLE":
                case "DISABLE":
                    if (weekly == null)
                    {
                        TvsuLogger.Instance.Severe("ConfigScheduledTask: no task " + WeeklyTaskName + " to " + command);
                        return 1;
                    }
                    weekly.SetAttributeValue("Enabled", command == "ENABLE");
                    break;
                case "CREATEONCE":
                    Find(store, OnceTaskName)?.Remove();
                    store.Add(new XElement("Task", new XAttribute("Path", TaskPath), new XAttribute("Name", OnceTaskName),
                        new XAttribute("Enabled", true), new XAttribute("Start", DateTime.Now.AddMinutes(5).ToString("s"))));
                    break;
                case "DELETE_LEGACY_TASKS":
                    Find(store, LegacyTaskName)?.Remove();
                    break;
                default:
                    TvsuLogger.Instance.Severe("ConfigScheduledTask: unknown command: " + string.Join(" ", args));
                    return 1;
            }
            store.Save(StorePath());
            TvsuLogger.Instance.Info("ConfigScheduledTask: " + string.Join(" ", args) + " done");
            return 0;
        }

        internal static XElement Load()
        {
            return File.Exists(StorePath()) ? XElement.Load(StorePath()) : new XElement("Tasks");
        }

        private static string StorePath()
        {
            return GetAppDataFolder() + "ScheduledTasks.xml";
        }

        private static XElement Find(XElement store, string name)
        {
            return store.Elements("Task").FirstOrDefault(t => (string)t.Attribute("Path") == TaskPath && (string)t.Attribute("Name") == name);
        }
    }

    public static class Tool_Schedule
    {
        /// <summary>The tasks registered in the folder taskPath (empty when there are none).</summary>
        public static IRegisteredTaskCollection GetAllTasks(string taskPath)
        {
            return new RegisteredTaskCollection(ConfigScheduledTask.Load().Elements("Task")
                .Where(t => (string)t.Attribute("Path") == taskPath).Select(t => (IRegisteredTask)new RegisteredTask(t)).ToList());
        }

        public static bool IsExists(string taskName, string taskPath)
        {
            IRegisteredTaskCollection tasks = GetAllTasks(taskPath);
            for (int i = 1; i <= tasks.Count; i++)
            {
                if (tasks[i].Name == taskName)
                {
                    return true;
                }
            }
            return false;
        }

        private class RegisteredTask : IRegisteredTask
        {
            public RegisteredTask(XElement task)
            {
                Name = (string)task.Attribute("Name");
                Enabled = (bool)task.Attribute("Enabled");
                // A one-time task keeps its Start as NextRunTime here even after that time has
                // passed, whereas the Task Scheduler reports no next run once a task's only
                // trigger has passed.
                NextRunTime = DateTime.ParseExact((string)task.Attribute("Start"), "s", CultureInfo.InvariantCulture);
                if (task.Attribute("DayOfWeek") != null)
                {
                    // Weekly: the next occurrence of that weekday at the start's time of day, after now.
                    DateTime now = DateTime.Now;
                    DayOfWeek day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), (string)task.Attribute("DayOfWeek"));
                    DateTime next = now.Date.AddDays(((int)day - (int)now.DayOfWeek + 7) % 7) + NextRunTime.TimeOfDay;
                    NextRunTime = next > now ? next : next.AddDays(7);
                }
            }

            public string Name { get; }
            public DateTime NextRunTime { get; }
            public bool Enabled { get; }
        }

        private class RegisteredTaskCollection : IRegisteredTaskCollection
        {
            private readonly List<IRegisteredTask> _tasks;

            public RegisteredTaskCollection(List<IRegisteredTask> tasks)
            {
                _tasks = tasks;
            }

            public int Count => _tasks.Count;

            public IRegisteredTask this[object index] => _tasks[Convert.ToInt32(index) - 1];
        }
    }
}
