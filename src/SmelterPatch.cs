/*
 * Intercepts a smelter's fuel and input requests. When the transfer helper handles a request, the
 * game's method is skipped; fuel requests then always report true, while input requests report the
 * helper's own result. Requests the helper does not handle fall through to the game.
 */
using HarmonyLib;

namespace SupplyFromStorage
{
    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    internal static class SmelterFuelPatch
    {
        [HarmonyPrefix]
        private static bool BeforeFuelRequested(Smelter __instance, Humanoid user,
            ItemDrop.ItemData item, ref bool __result)
        {
            if (!SupplyTransfer.TryHandleSmelterFuel(__instance, user, item)) return true;

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class SmelterInputPatch
    {
        [HarmonyPrefix]
        private static bool BeforeInputRequested(Smelter __instance, Humanoid user,
            ItemDrop.ItemData item, ref bool __result)
        {
            if (!SupplyTransfer.TryHandleSmelterInput(__instance, user, item, out bool result))
                return true;

            __result = result;
            return false;
        }
    }
}
