// Stand-in for the mod loader's logging (BepInEx.Logging): a log source per plugin whose lines go
// to the console and to every listener that the host or a test attaches.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public static class Logger
    {
        /// <summary>
        /// Each gets the level, the source's name and the message of every line.
        /// </summary>
        public static readonly List<Action<LogLevel, string, string>> Listeners = new List<Action<LogLevel, string, string>>();
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? "";
            Console.WriteLine(level + ": " + SourceName + ": " + message);
            foreach (var listener in Logger.Listeners.ToArray()) listener(level, SourceName, message);
        }
    }
}
