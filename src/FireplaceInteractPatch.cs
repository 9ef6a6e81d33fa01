/*
 * Sends fireplace interaction to the transfer helper first. If the helper handles it, its result
 * becomes the return value and Interact is skipped; otherwise the game's Interact runs normally.
 */
using HarmonyLib;

namespace SupplyFromStorage
{
    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class FireplaceInteractPatch
    {
        [HarmonyPrefix]
        private static bool BeforeInteract(Fireplace __instance, Humanoid user,
            bool hold, bool alt, ref bool __result)
        {
            if (!SupplyTransfer.TryHandleFireplaceFuel(__instance, user, hold, alt,
                out bool result))
            {
                return true;
            }

            __result = result;
            return false;
        }
    }
}
