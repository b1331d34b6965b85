// Stand-in for BepInEx's log source: each line goes to the listeners with the game time.
using System;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Receives every written line (level, source, message); the default prints it to the console.</summary>
        public static event Action<string, string, string> LineWritten;

        public static bool ToConsole = true;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string message = data?.ToString() ?? "";
            if (ToConsole)
            {
                Console.WriteLine($"[{Time.time,8:0.0}s] [{level,-7}:{SourceName}] {message}");
            }
            LineWritten?.Invoke(level, SourceName, message);
        }
    }
}
