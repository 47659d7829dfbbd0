// Stand-in for the update engine's loggers (Tvsu.Util.Log.TvsuLogger, Tvt.Util.Log.Level):
// one line an entry to standard error.
using System;

namespace Tvt.Util.Log
{
    public enum Level
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    public class LevelLogger
    {
        private readonly string _name;

        public LevelLogger(string name)
        {
            _name = name;
        }

        public void Log(Level level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:s} [{_name}] {level}: {message}");
        }

        public void Log(Level level, string message, Exception exception)
        {
            Log(level, message + " " + exception);
        }
    }
}

namespace Tvsu.Util.Log
{
    using Tvt.Util.Log;

    public class TvsuLogger
    {
        public static TvsuLogger Instance { get; } = new TvsuLogger();

        public LevelLogger Logger { get; } = new LevelLogger("Tvsu");

        public void Info(string message)
        {
            Logger.Log(Level.INFO, message);
        }

        public void Severe(string message)
        {
            Logger.Log(Level.ERROR, message);
        }
    }
}
