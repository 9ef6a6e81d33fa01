using HarmonyLib;

namespace SupplyFromStorage;

// Cooking station fuel: when the player carries no accepted fuel, one item is taken from nearby
// storage. A handled request skips the vanilla method.
[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
internal static class CookingStationFuelPatch
{
    [HarmonyPrefix]
    private static bool BeforeFuelRequested(
        CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (!SupplyTransfer.TryHandleCookingStationFuel(__instance, user, item))
            return true;

        __result = true;
        return false;
    }
}
