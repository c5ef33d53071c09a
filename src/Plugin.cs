/*
 * Plugin entry point: Awake binds every config entry, then builds the runtime pieces in a fixed
 * order. The entries are static fields that other code reads. Of the host-labelled ones,
 * FlickerRadius, DeadRadius, BreakerRelights and GrabKills are also sent to clients by Net. After
 * binding, Awake creates a hidden persistent runner, loads assets, builds and registers the
 * prefab, applies every Harmony patch in the assembly, and hooks into the mod menu only when that
 * plugin is installed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Lamplighter
{
    /// <summary>
    /// The hard dependency must be loaded or this plugin is skipped. The two soft ones only affect
    /// load order when they are present.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("zenlebex.lethalcompany.headlamp", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake so that every later step can log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<string> SpawnRarity;
        internal static ConfigEntry<int> MaxCount;
        internal static ConfigEntry<float> PowerLevel;
        internal static ConfigEntry<float> EarliestHour;
        internal static ConfigEntry<float> DrinkInterval;
        internal static ConfigEntry<float> MaxDarkFraction;
        internal static ConfigEntry<bool> BreakerRelights;
        internal static ConfigEntry<float> FlickerRadius;
        internal static ConfigEntry<float> DeadRadius;
        internal static ConfigEntry<float> HuntRange;
        internal static ConfigEntry<float> LostAfter;
        internal static ConfigEntry<bool> GrabKills;
        internal static ConfigEntry<bool> Killable;
        internal static ConfigEntry<int> HP;
        internal static ConfigEntry<float> DazzleSeconds;
        internal static ConfigEntry<bool> TargetApparatus;
        internal static ConfigEntry<bool> TargetHeadlamp;
        internal static ConfigEntry<bool> TargetDroppedLights;
        internal static ConfigEntry<float> HumVolume;
        internal static ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// Harmony instance keyed by the plugin GUID. PatchAll on it applies every [HarmonyPatch]
        /// class in this assembly, including NetPatches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginInfo.Guid);

        private void Awake()
        {
            Log = Logger;

            // Stored as one string of comma-separated Moon:rarity pairs. Awake does not parse it.
            SpawnRarity = Config.Bind("Spawning (host)", "Spawn rarity",
                "Experimentation:10,Assurance:20,Vow:20,Offense:30,March:30,Adamance:30,Rend:45,Dine:45,Titan:45,Artifice:45,Embrion:20,Modded:25",
                "Moon:rarity pairs. Vanilla moon names, \"Modded\" for every modded moon, " +
                "or a modded moon's own name.");
            MaxCount = Config.Bind("Spawning (host)", "Max count", 1,
                "At most this many Lamplighters on a moon at once.");
            PowerLevel = Config.Bind("Spawning (host)", "Power level", 2f,
                "How much of the moon's indoor power budget it uses.");
            EarliestHour = Config.Bind("Spawning (host)", "Earliest hour", 10f,
                "It doesn't spawn before this hour (24 h clock); more likely later in the day.");

            DrinkInterval = Config.Bind("Behaviour (host)", "Drink interval", 10f,
                "Seconds it waits after drinking a lamp before the next one.");
            MaxDarkFraction = Config.Bind("Behaviour (host)", "Max dark fraction", 0.7f,
                "It stops drinking lamps once this share of the facility's lamps is dark, " +
                "then only hunts.");
            // Of the behaviour entries, this one and the next three reach clients through Net. A
            // client's own values for them are replaced once the host's config message arrives.
            BreakerRelights = Config.Bind("Behaviour (host)", "Breaker relights", true,
                "Flipping the breaker off and on brings its drunk lamps back.");
            // The default of 14 matches Net's initial FlickerRadius, so a value read before
            // UseOwnSettings runs still agrees.
            FlickerRadius = Config.Bind("Behaviour (host)", "Flicker radius", 14f,
                "Flashlights within this many metres of it flicker.");
            // With the defaults, the dead radius of 6 m sits inside the flicker radius of 14 m;
            // nothing here enforces that order.
            DeadRadius = Config.Bind("Behaviour (host)", "Dead radius", 6f,
                "Flashlights within this many metres of it go dark (they're still on, so it still sees them).");
            HuntRange = Config.Bind("Behaviour (host)", "Hunt range", 12f,
                "Within this range, after 1.5 s in sight, it lunges.");
            LostAfter = Config.Bind("Behaviour (host)", "Lost after", 3f,
                "Seconds without seeing its light before it gives up and searches.");
            GrabKills = Config.Bind("Behaviour (host)", "Grab kills", true,
                "Its grab kills. Off: 60 damage and it drinks your light.");
            Killable = Config.Bind("Behaviour (host)", "Killable", true, "It can be killed.");
            HP = Config.Bind("Behaviour (host)", "HP", 6,
                "Hit points if killable (a shovel hit is 1).");
            DazzleSeconds = Config.Bind("Behaviour (host)", "Dazzle seconds", 6f,
                "How long a stun grenade dazzles it (other stuns are normal length).");
            TargetApparatus = Config.Bind("Behaviour (host)", "Hunt the apparatus", true,
                "Once pulled, the apparatus is the brightest light in the building.");
            TargetHeadlamp = Config.Bind("Behaviour (host)", "Hunt the Headlamp", true,
                "Our Headlamp counts as a light and flickers like a flashlight.");
            TargetDroppedLights = Config.Bind("Behaviour (host)", "Drink dropped lights", true,
                "A lit light on the floor pulls it as a decoy, and it drinks it (battery to 0).");

            // The only entry labelled per player, and it is not part of the host's config message.
            HumVolume = Config.Bind("Sound (this player)", "Hum volume", 1f,
                "Volume of its presence hum (0 to 1).");
            VerboseLog = Config.Bind("Testing", "Verbose log", false,
                "Log its state changes, targets, drinks and grabs. Spawning, stunning and a " +
                "state dump are in the F6 Mod Menu.");

            // DontDestroyOnLoad keeps the runner across scene loads. HideAndDontSave hides it from
            // the hierarchy and keeps it from being saved or unloaded with scene cleanup.
            var runner = new GameObject("Lamplighter.Runner");
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();

            // Assets load first, then the prefab is built and registered, and only then are
            // patches applied. Patched methods such as StartOfRound.Start are therefore hooked
            // only after the prefab exists.
            Assets.Load();
            Prefab.BuildAndRegister();
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // Menu hooks are registered only when the menu plugin's GUID is in the chainloader's
            // loaded list, so that soft dependency can be absent.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid))
            {
                MenuHooks.Register();
            }

            Log.LogInfo("Lamplighter 0.1.0 loaded.");
        }
    }
}
