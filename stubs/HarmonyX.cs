// Stand-in for the one HarmonyX member the plugin uses that Lib.Harmony lacks: Harmony.UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
