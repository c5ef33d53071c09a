/*
 * Adds a Lamplighter tab to ModMenu: three buttons calling into Runner, then the config entries as
 * settings. Each button action returns a status message or null, and each why callback returns a
 * reason the button can't be used or null. NoPlayer is checked first, so with no local player
 * every button reports "not in a game".
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace Lamplighter;

/// <summary>
/// Lamplighter buttons and settings on a ModMenu tab.
/// </summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "Lamplighter";

    /// <summary>
    /// NoInlining keeps the ModMenu references inside this method, so they are resolved only when
    /// it runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // Spawns 8 m ahead of the local player; the why callback checks for a player, then asks
        // Runner whether spawning is possible.
        ModMenu.MenuApi.Button(Tab, "Spawn Lamplighter",
            () => Runner.Spawn(GameNetworkManager.Instance.localPlayerController, 8f) ? "spawned a Lamplighter" : null,
            enabled: true, practice: true,
            why: () => NoPlayer() ?? Runner.SpawnUnavailable(), note: "8 m ahead");
        // The count is bound inline: 1 gives "stunned 1 Lamplighter", 3 gives "stunned 3
        // Lamplighters", 0 gives null. The why callback returns "none alive" unless some listed
        // Lamplighter is non-null and not dead.
        ModMenu.MenuApi.Button(Tab, "Stun all",
            () => Runner.StunAll() is var n && n > 0 ? $"stunned {n} Lamplighter{(n == 1 ? "" : "s")}" : null,
            enabled: true, practice: true,
            why: () => NoPlayer() ?? (LamplighterAI.All.Exists(a => a != null && !a.isEnemyDead) ? null : "none alive"));
        ModMenu.MenuApi.Button(Tab, "Log state",
            () => { Runner.LogState(); return "logged Lamplighter state"; },
            enabled: true, practice: false, why: NoPlayer, note: "to the BepInEx log");

        // Any exception from the settings is dropped without a log entry.
        try { AllSettings(); }
        catch (System.Exception) { }
    }

    // Kept apart so a failure here leaves the buttons in place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllSettings()
    {
        ModMenu.MenuApi.Setting(Tab, Plugin.BreakerRelights, "Breaker relights");
        ModMenu.MenuApi.Setting(Tab, Plugin.GrabKills, "Grab kills");
        ModMenu.MenuApi.Setting(Tab, Plugin.Killable, "Killable");
        ModMenu.MenuApi.Setting(Tab, Plugin.TargetApparatus, "Hunt the apparatus");
        ModMenu.MenuApi.Setting(Tab, Plugin.TargetHeadlamp, "Hunt the Headlamp");
        ModMenu.MenuApi.Setting(Tab, Plugin.TargetDroppedLights, "Drink dropped lights");
        ModMenu.MenuApi.Setting(Tab, Plugin.VerboseLog, "Verbose log", false, why: "Testing: your log, saved in the config");

        // These entries are registered from a callback passed to Tuning rather than directly;
        // several note that they take effect only after a restart.
        ModMenu.MenuApi.Tuning(() => {
            ModMenu.MenuApi.Setting(Tab, Plugin.SpawnRarity, "Spawn rarity", why: "Moon:weight list; restart to apply");
            ModMenu.MenuApi.Setting(Tab, Plugin.MaxCount, "Max count", why: "restart to apply");
            ModMenu.MenuApi.Setting(Tab, Plugin.PowerLevel, "Power level", why: "restart to apply");
            ModMenu.MenuApi.Setting(Tab, Plugin.EarliestHour, "Earliest hour", why: "restart to apply");
            ModMenu.MenuApi.Setting(Tab, Plugin.HP, "HP", why: "restart to apply");
            ModMenu.MenuApi.Setting(Tab, Plugin.DrinkInterval, "Drink interval (s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.MaxDarkFraction, "Max dark fraction");
            ModMenu.MenuApi.Setting(Tab, Plugin.FlickerRadius, "Flicker radius (m)");
            ModMenu.MenuApi.Setting(Tab, Plugin.DeadRadius, "Dead radius (m)");
            ModMenu.MenuApi.Setting(Tab, Plugin.HuntRange, "Hunt range (m)");
            ModMenu.MenuApi.Setting(Tab, Plugin.LostAfter, "Lost after (s)");
            ModMenu.MenuApi.Setting(Tab, Plugin.DazzleSeconds, "Dazzle seconds");
            ModMenu.MenuApi.Setting(Tab, Plugin.HumVolume, "Hum volume", false, why: "yours alone");
        });
    }

    /// <summary>
    /// The ?. makes a missing GameNetworkManager instance read as "not in a game" too.
    /// </summary>
    private static string? NoPlayer() =>
        GameNetworkManager.Instance?.localPlayerController == null ? "not in a game" : null;
}
