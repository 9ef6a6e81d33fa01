/*
 * Keeps the nearby-storage registry in step with the game's containers. Each container is added
 * after its Awake runs and removed before its OnDestroyed logic runs.
 */
using HarmonyLib;

namespace SupplyFromStorage
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerCreatedPatch
    {
        [HarmonyPostfix]
        private static void AfterAwake(Container __instance)
        {
            NearbyStorage.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerDestroyedPatch
    {
        [HarmonyPrefix]
        private static void BeforeDestroy(Container __instance)
        {
            NearbyStorage.Remove(__instance);
        }
    }
}
