// Stand-in for BepInEx's ManualLogSource (plain, written from the plugin's calls; not BepInEx's code): each line goes to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        /// <summary>
        /// Goes straight to the console here, whereas BepInEx passes the line to its registered log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) =>
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
