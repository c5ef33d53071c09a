using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lamplighter.Example;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    /// <summary>The plugin, loaded once per test process as BepInEx loads it, its log captured.</summary>
    public static class Loaded
    {
        public static readonly StringBuilder Out = new();
        public static readonly string ConfigFile;

        static Loaded()
        {
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "lamplighter-tests-" + Environment.ProcessId);
            ConfigFile = Path.Combine(BepInEx.Paths.ConfigPath, "zenlebex.lethalcompany.lamplighter.cfg");
            // A user's edit, in the file before the load.
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[Spawning (host)]\nSpawn rarity = Vow:20,Titan:5,titan:7,Modded:25,PaperCo:9,Rend:-1,March\n");
            Console.SetOut(TextWriter.Synchronized(new StringWriter(Out)));
            Host.LoadPlugin();
        }

        public static void Ensure() { }
    }

    [CollectionDefinition("plugin", DisableParallelization = true)]
    public sealed class PluginCollection { }

    /// <summary>Each test gets a fresh landed round, ended afterwards as the game ends one.</summary>
    [Collection("plugin")]
    public abstract class RoundTest : IDisposable
    {
        protected readonly Round Round;
        private readonly int _mark;

        protected RoundTest()
        {
            Loaded.Ensure();
            Round = Host.StartRound();
            _mark = Loaded.Out.Length;
        }

        public virtual void Dispose() => Round.End();

        /// <summary>What was logged since the round started.</summary>
        protected string Log { get { lock (Loaded.Out) return Loaded.Out.ToString(_mark, Loaded.Out.Length - _mark); } }

        /// <summary>Spawned as the menu's Spawn does, then one frame so it starts.</summary>
        protected LamplighterAI Spawn(Vector3 at, float yaw = 180f)
        {
            var obj = Round.RoundManager.SpawnEnemyGameObject(at, yaw, -1, Prefab.Type);
            Engine.Step(0.02f);
            return obj.GetComponent<LamplighterAI>();
        }

        /// <summary>Runs frames until the condition holds or the time is up; true if it held.</summary>
        protected static bool RunUntil(Func<bool> condition, float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds; t += dt)
            {
                if (condition()) return true;
                Engine.Step(dt);
            }
            return condition();
        }

        /// <summary>Runs frames until the condition holds or the time is up, and returns each state it was in.</summary>
        protected static List<int> States(LamplighterAI ai, Func<bool> until, float seconds)
        {
            var seen = new List<int> { ai.currentBehaviourStateIndex };
            RunUntil(() =>
            {
                if (seen[^1] != ai.currentBehaviourStateIndex) seen.Add(ai.currentBehaviourStateIndex);
                return until();
            }, seconds);
            return seen;
        }

        /// <summary>Sets a setting for the test, putting it back afterwards.</summary>
        protected static IDisposable With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        protected static bool Played(AudioSource source, string word) =>
            source.Played.Any(c => c.name.StartsWith("Lamplighter_" + word));

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
