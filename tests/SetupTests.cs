/*
 * Checks the mod's setup from the outside: its config file layout, the enemy registration and
 * rarity parsing, the spawn curve, and the menu's spawn and log buttons. Each test reads state
 * through the RoundTest fixture and public or reflected members, and tests that change shared
 * round state put it back before returning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LethalLib.Modules;
using ModMenu;
using UnityEngine;
using Xunit;
using LevelTypes = LethalLib.Modules.Levels.LevelTypes;

namespace Lamplighter.Tests
{
    /// <summary>
    /// Relies on RoundTest for the loaded config path, the round, the player, the engine step and
    /// the captured log.
    /// </summary>
    public class SetupTests : RoundTest
    {
        [Fact]
        public void EverySettingIsInTheFileUnderItsSectionAndAnEditIsUsed()
        {
            var lines = File.ReadAllLines(Loaded.ConfigFile);
            // Collects every static non-public config entry on Plugin by reflection, so a newly
            // bound setting changes the count below.
            var bound = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(f => f.GetValue(null)).OfType<BepInEx.Configuration.ConfigEntryBase>().ToList();
            Assert.Equal(20, bound.Count);
            foreach (var entry in bound)
            {
                int at = System.Array.FindIndex(lines, l => l.StartsWith(entry.Key + " = "));
                // The description line sits three lines above the value, leaving two lines between
                // them.
                Assert.Equal("## " + entry.Description, lines[at - 3]);
                // The nearest header above the value line must be the entry's own section.
                Assert.Equal("[" + entry.Section + "]", lines.Take(at).Last(l => l.StartsWith("[")));
            }
            // The edited value carries a repeated Titan key with different case, a negative weight
            // and a weightless entry, which the registration test then checks were filtered.
            Assert.Equal("Vow:20,Titan:5,titan:7,Modded:25,PaperCo:9,Rend:-1,March", Plugin.SpawnRarity.Value);
        }

        [Fact]
        public void TheEnemyIsRegisteredWithLethalLib()
        {
            // Single also asserts that the enemy was registered exactly once.
            var registered = Enemies.spawnableEnemies.Single(e => e.enemy == Prefab.Type);
            // From the edited setting: the later Titan wins, Rend's negative and March's missing weight are dropped.
            Assert.Equal(new Dictionary<LevelTypes, int> { [LevelTypes.VowLevel] = 20, [LevelTypes.TitanLevel] = 7, [LevelTypes.Modded] = 25 },
                registered.levelRarities);
            // PaperCo matches no vanilla level name, so it lands in the custom map.
            Assert.Equal(new Dictionary<string, int> { ["PaperCo"] = 9 }, registered.customLevelRarities);
            Assert.Equal((2f, 1, true), (registered.enemy.PowerLevel, registered.enemy.MaxCount, registered.enemy.canDie));
            Assert.Equal(6, registered.enemy.enemyPrefab.GetComponent<LamplighterAI>().enemyHP);
            Assert.Equal("lamplighter", registered.infoKeyword.word);
            // The keyword must lead to the very node that was registered, not to a copy.
            Assert.Same(registered.terminalNode, registered.infoKeyword.specialKeywordResult);
        }

        [Fact]
        public void TheRarityParserKeepsOnlyWellFormedEntries()
        {
            // Trace: the padded experimentation entry is trimmed and matched case-insensitively;
            // zero is kept; three parts, a non-number, an empty name and a negative are dropped;
            // the later Qux wins.
            Prefab.ParseRarities(" experimentation : 3 ,Modded:0,Foo:1:2,Bar:x,:4,Baz:-2,Qux:5,Qux:6", out var vanilla, out var custom);
            Assert.Equal(new Dictionary<LevelTypes, int> { [LevelTypes.ExperimentationLevel] = 3, [LevelTypes.Modded] = 0 }, vanilla);
            Assert.Equal(new Dictionary<string, int> { ["Qux"] = 6 }, custom);
            // Null input yields two empty maps rather than an exception.
            Prefab.ParseRarities(null, out vanilla, out custom);
            Assert.Empty(vanilla);
            Assert.Empty(custom);
        }

        [Fact]
        public void TheSpawnCurveFollowsEachMoonsDay()
        {
            var curve = Prefab.Type.probabilityCurve;  // 18 hours: zero until (10 - 6) / 18
            // 0.2 is below 4 / 18 ≈ 0.222, so the curve is still zero.
            Assert.Equal(0f, curve.Evaluate(0.2f));
            Assert.InRange(curve.Evaluate(0.3f), 0.6f, 1.5f);
            Assert.Equal(1.5f, curve.Evaluate(1f));

            // With 8 hours the threshold moves to (10 - 6) / 8 = 0.5, so 0.45 is zero and 0.55 is
            // not.
            TimeOfDay.Instance.numberOfHours = 8;
            // Loading a level is what rebuilds the curve from the new hour count.
            Round.RoundManager.LoadNewLevel(7, ScriptableObject.CreateInstance<SelectableLevel>());
            Assert.Equal(0f, Prefab.Type.probabilityCurve.Evaluate(0.45f));
            Assert.InRange(Prefab.Type.probabilityCurve.Evaluate(0.55f), 0.6f, 1.5f);
            // Restores 18 hours and rebuilds so later tests see the default curve.
            TimeOfDay.Instance.numberOfHours = 18;
            Round.RoundManager.LoadNewLevel(7, ScriptableObject.CreateInstance<SelectableLevel>());
        }

        [Fact]
        public void SpawnFromTheMenuPutsItOnTheFloorAheadFacingThePlayer()
        {
            Round.Player.transform.position = new Vector3(2f, 0f, 10f);
            // A yaw of 90 faces +x, so the point 8 m ahead of (2, 0, 10) is (10, 0, 10).
            Round.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.Equal("spawned a Lamplighter", MenuApi.Press("Lamplighter", "Spawn Lamplighter"));
            // One step lets the requested spawn take effect before it is inspected.
            Engine.Step(0.02f);
            var ai = LamplighterAI.All.Single();
            Assert.Equal(new Vector3(10f, 0f, 10f), ai.transform.position);
            // 270 is the reverse of the player's 90, so it faces back toward them.
            Assert.Equal(270f, ai.transform.eulerAngles.y, 1);

            Assert.Equal("logged Lamplighter state", MenuApi.Press("Lamplighter", "Log state"));
            Assert.Contains("Lamplighter: 1 alive; lamps 5, drunk 0, dark 0 %.", Log);
            Assert.Contains("  at (10.00, 0.00, 10.00), state 0, hp 6", Log);
        }

        [Fact]
        public void SpawnIsGreyedOrRefusedWithItsReason()
        {
            var type = typeof(Prefab).GetProperty(nameof(Prefab.Type), BindingFlags.Static | BindingFlags.NonPublic);
            var built = Prefab.Type;
            // Clearing the non-public Type makes the first guard fire; it is restored right after.
            type.SetValue(null, null);
            Assert.Equal("Lamplighter not built", MenuApi.Press("Lamplighter", "Spawn Lamplighter"));
            type.SetValue(null, built);
            Round.StartOfRound.shipHasLanded = false;
            Assert.Equal("land first", MenuApi.Press("Lamplighter", "Spawn Lamplighter"));
            Round.StartOfRound.shipHasLanded = true;

            // No floor 8 m ahead: a tip and a warning.
            Round.Player.transform.position = new Vector3(9f, 0f, 10f);
            // From x 9, the point 8 m ahead is x 17, which has no floor, unlike x 10 above.
            Round.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // A failed floor check returns null and reports through the log instead.
            Assert.Null(MenuApi.Press("Lamplighter", "Spawn Lamplighter"));
            Assert.Contains("[Tip] Lamplighter: No floor 8 m ahead. Face open floor and try again.", Log);
            Assert.Contains("[Warning:Lamplighter] Lamplighter spawn: no floor 8 m ahead.", Log);
            Assert.Empty(LamplighterAI.All);

            // Removing the local player makes the check for being in a game fail.
            GameNetworkManager.Instance.localPlayerController = null;
            Assert.Equal("not in a game", MenuApi.Press("Lamplighter", "Spawn Lamplighter"));
        }

        [Fact]
        public void TheTabListsTheSettingsWithTuningApart()
        {
            // Only entries bound to a setting count, so the 20 matches the bound config entries.
            var settings = MenuApi.Tabs["Lamplighter"].Where(e => e.Setting != null).ToList();
            Assert.Equal(20, settings.Count);
            Assert.Equal(new[] { "Breaker relights", "Grab kills", "Killable", "Hunt the apparatus", "Hunt the Headlamp", "Drink dropped lights", "Verbose log" },
                settings.Where(e => !e.Tuning).Select(e => e.Label));
        }
    }
}
