// Stand-in for BepInEx's logging (plain: each message is one `[Level  : Source] message` line on the current Console.Out).
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Looked up on every write, so a redirected Console.Out gets the line.
            Console.Out.WriteLine($"[{level,-7}: {SourceName}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
