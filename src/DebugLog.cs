/*
 * Forwards messages to the plugin's BepInEx log and drops them while Plugin.Log is null; Debug
 * messages are also dropped unless Verbose is set.
 */
namespace BigWalkPublicLobbies
{
    internal static class DebugLog
    {
        /// <summary>
        /// Set at load from the dev-mode marker check.
        /// </summary>
        public static bool Verbose;

        public static void Info(string msg)
        {
            Plugin.Log?.LogInfo(msg);
        }

        public static void Warn(string msg)
        {
            Plugin.Log?.LogWarning(msg);
        }

        public static void Error(string msg)
        {
            Plugin.Log?.LogError(msg);
        }

        public static void Debug(string msg)
        {
            if (Verbose)
                Plugin.Log?.LogDebug(msg);
        }
    }
}
