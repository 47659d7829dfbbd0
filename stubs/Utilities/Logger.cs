// Stand-in for the ImController utilities' logger (Evritra.Modern.Utilities.Services.Logging.Logger):
// one line an entry to standard error.
using System;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Debug,
            Info,
            Information,
            Warning,
            Error
        }

        public class Configuration
        {
            public bool IsEnabled { get; set; }
            public string LogIdentifier { get; set; }
        }

        private static Configuration configuration = new Configuration { IsEnabled = true };

        public static void Setup(Configuration config)
        {
            configuration = config;
        }

        public static void Log(LogSeverity severity, string message)
        {
            if (configuration.IsEnabled)
            {
                Console.Error.WriteLine($"{DateTime.Now:s} [{configuration.LogIdentifier}] {severity}: {message}");
            }
        }
    }
}
