using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon
{
    /// Diagnostic logging that only writes when full logging is switched on
    internal static class ModLog
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _full;

        private static readonly HashSet<string> _once = new();
        /// <summary>
        /// The key is object id plus subject, so one object's states for different subjects are
        /// tracked apart.
        /// </summary>
        private static readonly Dictionary<(int, string), int> _state = new();

        internal static void Init(ManualLogSource log, ConfigEntry<bool> full)
        {
            _log = log;
            _full = full;
        }

        internal static bool Full => _full.Value;

        internal static void Trace(string message)
        {
            if (_full.Value) _log.LogInfo(message);
        }

        /// True when full logging is on and this state differs from the one last recorded for the same object and subject
        internal static bool Changed(int id, string what, int state)
        {
            // While full logging is off nothing is recorded, so the first state seen after
            // switching it on is reported.
            if (!_full.Value || (_state.TryGetValue((id, what), out int last) && last == state)) return false;
            _state[(id, what)] = state;
            return true;
        }

        /// Logs a message the first time its key is seen
        internal static void Once(string key, string message, LogLevel level = LogLevel.Info)
        {
            // HashSet.Add is false for a key already seen, so repeats stay silent.
            if (_once.Add(key)) _log.Log(level, message);
        }
    }
}
