using HarmonyLib;
using UnityEngine;

namespace SupplyFromStorage;

// Campfires, bonfires, hearths and other fires (Fireplace).
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
internal static class FireplaceInteractPatch
{
    [HarmonyPrefix]
    private static void BeforeInteract(Fireplace __instance, bool hold, out bool __state)
    {
        // Only a held repeat is subject to the interaction cooldown; a fresh tap is always ready.
        __state = !hold || Time.time - __instance.m_lastUseTime >= __instance.m_holdRepeatInterval;
    }

    [HarmonyPostfix]
    private static void AfterInteract(
        Fireplace __instance, Humanoid user, bool alt, bool __result, bool __state)
    {
        SupplyTransfer.FireplaceInteracted(__instance, user, __state && !alt, __result);
    }
}
