/*
 * Stand-in for the one member of HarmonyX, the mod loader's fork of Harmony, that the plug-in
 * calls. The served Lib.Harmony does all the patching; this hands on to it.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance's ID owns.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
