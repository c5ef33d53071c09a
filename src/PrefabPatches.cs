namespace Lamplighter;

using HarmonyLib;

/// <summary>
/// The hour curve is rebuilt at each load, because the day length is per moon: the curve is a fraction of it, so
/// EarliestHour means the same thing everywhere.
/// </summary>
[HarmonyPatch]
internal static class PrefabPatches
{
    [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
    [HarmonyPrefix]
    private static void LoadNewLevel() => Prefab.UpdateCurve();
}
