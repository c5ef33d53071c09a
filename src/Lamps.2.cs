using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Lamplighter
{
    /// <summary>
    /// Which of the facility's lamps are lit. Drunk lamps are remembered so they come back when the
    /// breaker is thrown.
    /// </summary>
    internal static class Lamps
    {
        /// <summary>
        /// Lamps go in here only through Drink and stay until the breaker relights them or the
        /// lights list is rebuilt; Tick keeps them switched off meanwhile.
        /// </summary>
        private static readonly HashSet<Animator> Drunk = new HashSet<Animator>();
        /// <summary>
        /// A lamp's position is looked up once and kept until the lights list is rebuilt, so the
        /// child-light search is not repeated every query.
        /// </summary>
        private static readonly Dictionary<Animator, Vector3> PosCache = new Dictionary<Animator, Vector3>();

        internal static int DrunkCount { get { return Drunk.Count; } }

        internal static List<Animator> AllLamps
        {
            get
            {
                RoundManager rm = RoundManager.Instance;
                // Outside a round there is no list, and callers get an empty one rather than null.
                if (rm != null && rm.allPoweredLightsAnimators != null) return rm.allPoweredLightsAnimators;
                return new List<Animator>();
            }
        }

        internal static Vector3 Pos(Animator a)
        {
            Vector3 cached;
            if (PosCache.TryGetValue(a, out cached)) return cached;
            var lights = a.GetComponentsInChildren<Light>(true);
            // A child light not tagged as indirect is preferred; failing that any child light, and
            // failing that the animator's own position.
            Light l = lights.FirstOrDefault(x => !x.CompareTag("IndirectLightSource")) ??
                      a.GetComponentInChildren<Light>(true);
            var p = l != null ? l.transform.position : a.transform.position;
            PosCache[a] = p;
            return p;
        }

        internal static bool IsDrunk(Animator a) { return Drunk.Contains(a); }

        internal static bool IsLit(Animator a)
        {
            // A drunk lamp counts as dark even if its animator still reports "on".
            return a != null && a.isActiveAndEnabled && !Drunk.Contains(a) && a.GetBool("on");
        }

        /// <summary>Share of the factory's lamps that are out.</summary>
        internal static float DarkFraction
        {
            get
            {
                List<Animator> all = AllLamps;
                // With no lamps at all the facility counts as fully dark, not as zero out of zero.
                if (all.Count == 0) return 1f;
                int dark = 0;
                foreach (var a in all) if (a == null || !a.GetBool("on") || Drunk.Contains(a)) dark++;
                return (float)dark / all.Count;
            }
        }

        internal static Animator NearestLit(Vector3 from, float maxDist, HashSet<Animator> skip)
        {
            Animator best = null;
            // Distances are compared squared; a lamp exactly at maxDist is not taken.
            float bd = maxDist * maxDist;
            foreach (var a in AllLamps)
            {
                if (!IsLit(a)) continue;
                if (skip != null && skip.Contains(a)) continue;
                float d = (Pos(a) - from).sqrMagnitude;
                if (d < bd) { bd = d; best = a; }
            }
            return best;
        }

        internal static bool LitLampNear(Vector3 p, float r)
        {
            float r2 = r * r;
            foreach (var a in AllLamps)
                if (IsLit(a) && (Pos(a) - p).sqrMagnitude < r2) return true;
            return false;
        }

        private static Animator At(Vector3 pos)
        {
            Animator best = null;
            // A lamp matches only within 0.75 units of the given point, the closest one winning,
            // so the point should come from Pos of that lamp.
            float bd = 0.75f * 0.75f;
            foreach (var a in AllLamps)
            {
                if (a == null) continue;
                float d = (Pos(a) - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = a; }
            }
            return best;
        }

        internal static void Drink(Vector3 pos)
        {
            Animator a = At(pos);
            if (a == null)
            {
                Plugin.Log.LogWarning("Lamplighter: no lamp at " + pos + " to put out.");
                return;
            }
            // Remembered before switching off so Tick can switch it off again if something turns
            // it back on.
            Drunk.Add(a);
            a.SetBool("on", false);
        }

        internal static void Flicker(Vector3 pos)
        {
            Animator a = At(pos);
            if (a != null) a.SetTrigger("Flicker");
        }

        internal static List<Vector3> DrunkPositions()
        {
            return Drunk.Where(a => a != null).Select(Pos).ToList();
        }

        internal static void Clear() { Drunk.Clear(); PosCache.Clear(); }

        private static float _nextReapply;

        /// <summary>
        /// Drunk lamps are switched off again every half second, in case something turned them back on.
        /// </summary>
        internal static void Tick()
        {
            if (Drunk.Count == 0 || Time.time < _nextReapply) return;
            _nextReapply = Time.time + 0.5f;
            // Destroyed animators are dropped first so the loop below never touches them.
            Drunk.RemoveWhere(a => a == null);
            foreach (var a in Drunk)
                if (a.isActiveAndEnabled && a.GetBool("on")) a.SetBool("on", false);
        }

        internal static void Relit()
        {
            if (Drunk.Count == 0) return;
            // When relighting is turned off, drunk lamps stay out for the rest of the round.
            if (!Net.BreakerRelights) return;
            Plugin.Log.LogInfo("Lamplighter: the lights came back on; " + Drunk.Count + " drunk lamps relit.");
            Drunk.Clear();
        }
    }

    [HarmonyPatch]
    internal static class LampPatches
    {
        /// <summary>The lights coming back on is the game's way of saying the breaker was thrown.</summary>
        [HarmonyPatch(typeof(RoundManager), "TurnOnAllLights")]
        [HarmonyPrefix]
        private static void TurnOnAllLights(bool on)
        {
            // Only turning lights on relights drunk lamps; turning them off leaves the set
            // untouched.
            if (on) Lamps.Relit();
        }

        /// <summary>
        /// Cleared when the lights list is rebuilt, since its lamps can be new instances.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "RefreshLightsList")]
        [HarmonyPostfix]
        private static void RefreshLightsList()
        {
            Lamps.Clear();
        }
    }
}
