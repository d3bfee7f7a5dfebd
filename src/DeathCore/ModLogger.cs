using System;
using UnityEngine;

namespace DeathCore
{
    /// <summary>
    /// Writes the mod's lines to the game log. Debug lines appear only while the Debug Log option
    /// is on; an error report never throws, since it is called from catch blocks.
    /// </summary>
    internal static class ModLogger
    {
        const string Prefix = "[RealisticDeaths] ";

        internal static bool DebugEnabled()
        {
            return RealisticDeaths.Settings.DebugLog;
        }

        internal static void LogDebug(string message)
        {
            if (DebugEnabled()) Debug.Log(Prefix + message);
        }

        internal static void LogWarning(string message)
        {
            Debug.LogWarning(Prefix + message);
        }

        internal static void LogError(string context, Exception error)
        {
            try { Debug.LogError(Prefix + context + ": " + error); }
            catch (Exception) { }
        }
    }
}
