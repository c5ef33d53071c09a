/*
 * Checks that the plugin, loaded as BepInEx would, does all of its startup work. It writes its
 * config, loads its model and eleven sounds, and registers the enemy with LethalLib. It also
 * patches RoundManager.TurnOnAllLights with Harmony, adds its three menu actions in order and logs
 * its load line.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using ModMenu;
using Xunit;

namespace Lamplighter.Tests
{
    public class LoadTests : RoundTest
    {
        [Fact]
        public void PluginLoadsAsBepInExLoadsIt()
        {
            var config = File.ReadAllText(Loaded.ConfigFile);
            Assert.Contains("[Behaviour (host)]", config);
            Assert.Contains("Dazzle seconds = 6", config);
            Assert.NotNull(Assets.Model);
            // The keys are sorted first, so the check doesn't depend on the order the sounds were
            // loaded in.
            Assert.Equal(new[] { "dazzled", "die", "drink", "hit", "hum", "kill", "lost", "lunge", "notice", "step", "tink" },
                Assets.Sounds.Keys.OrderBy(k => k));
            Assert.Contains(Enemies.spawnableEnemies, e => e.enemy == Prefab.Type);
            var prefixes = Harmony.GetPatchInfo(typeof(RoundManager).GetMethod(nameof(RoundManager.TurnOnAllLights))).Prefixes;
            Assert.Contains(prefixes, p => p.owner == PluginInfo.Guid);
            Assert.Equal(new[] { "Spawn Lamplighter", "Stun all", "Log state" },
                MenuApi.Tabs["Lamplighter"].Where(e => e.Action != null).Select(e => e.Label));
            Assert.Contains("[Info:Lamplighter] Lamplighter 0.1.0 loaded.", Loaded.Out.ToString());
        }
    }
}
