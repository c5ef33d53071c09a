using HarmonyLib;

namespace Lamplighter;

/// <summary>
/// InFlash is true while a stun grenade's explosion runs.
/// </summary>
[HarmonyPatch(typeof(StunGrenadeItem), "StunExplosion")]
internal static class FlashPatch
{
    internal static bool InFlash;

    /// <summary>
    /// Set before the explosion body runs, so anything it calls sees InFlash as true.
    /// </summary>
    private static void Prefix() => InFlash = true;

    // A Finalizer always runs, so InFlash is cleared even when the explosion throws.
    private static void Finalizer() => InFlash = false;
}
