/*
 * Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: UnpatchSelf,
 * which removes every patch this Harmony instance applied and leaves other instances' patches.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
