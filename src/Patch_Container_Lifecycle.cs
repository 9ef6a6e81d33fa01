using HarmonyLib;

namespace SupplyFromStorage;

[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class ContainerCreatedPatch
{
    [HarmonyPostfix]
    private static void AfterAwake(Container __instance)
    {
        NearbyStorage.Add(__instance);
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
internal static class ContainerDestroyedPatch
{
    // Prefixed so the reference goes away before Container.OnDestroyed() runs.
    [HarmonyPrefix]
    private static void BeforeDestroy(Container __instance)
    {
        NearbyStorage.Remove(__instance);
    }
}
