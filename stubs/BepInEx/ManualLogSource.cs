// Stand-in for BepInEx's logging (ManualLogSource, Logger.CreateLogSource); a plain stand-in, not the real loader. Writes to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            // Writes straight to the console, whereas BepInEx hands each entry to its registered
            // log listeners.
            System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
