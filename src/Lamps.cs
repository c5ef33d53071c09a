/*
 * Tracks the round's powered light animators and the set a Lamplighter has switched off. Drink
 * marks the lamp within 0.75 m of a position as drunk and clears its "on" flag, and Tick, when
 * called, turns drunk lamps off again at most every half second, undoing anything that sets "on"
 * back. NearestLit, LitLampNear and DarkFraction all treat drunk lamps as dark. The Harmony
 * patches empty the drunk set when all lights are turned on, if Net.BreakerRelights allows it, and
 * empty both sets after the lights list is rebuilt.
 */
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lamplighter;

/// <summary>
/// The facility's powered lights (RoundManager.allPoweredLightsAnimators) and the ones a
/// Lamplighter has put out ("drunk"). Drunk lamps are held off until the lights are turned
/// back on, or the list is rebuilt.
/// </summary>
internal static class Lamps
{
    static readonly HashSet<Animator> Drunk = new();

    internal static int DrunkCount => Drunk.Count;

    internal static List<Animator> AllLamps
    {
        get
        {
            var r = RoundManager.Instance;
            return r != null && r.allPoweredLightsAnimators != null ? r.allPoweredLightsAnimators : new List<Animator>();
        }
    }

    /// <summary>
    /// Filled on first lookup and kept until Clear, so a lamp that moves keeps its old position.
    /// </summary>
    static readonly Dictionary<Animator, Vector3> PosCache = new();
    internal static Vector3 Pos(Animator a)
    {
        if (PosCache.TryGetValue(a, out var p)) return p;
        // Prefers the first child light not tagged IndirectLightSource, inactive ones included,
        // then any child light, then the animator's own position.
        var l = a.GetComponentsInChildren<Light>(true).FirstOrDefault(l => !l.CompareTag("IndirectLightSource")) ?? a.GetComponentInChildren<Light>(true);
        p = l != null ? l.transform.position : a.transform.position;
        PosCache[a] = p;
        return p;
    }
    internal static bool IsDrunk(Animator a) => Drunk.Contains(a);

    internal static bool IsLit(Animator a) => a != null && a.isActiveAndEnabled && !Drunk.Contains(a) && a.GetBool("on");

    internal static float DarkFraction
    {
        get
        {
            var all = AllLamps;
            // With no lamps it reports fully dark; a null entry, one whose "on" flag is false, or
            // a drunk one counts as dark, so 3 of 12 gives 0.25.
            if (all.Count == 0) return 1f;
            int dark = 0;
            foreach (var a in all)
                if (a == null || !a.GetBool("on") || Drunk.Contains(a))
                    dark++;
            return (float)dark / all.Count;
        }
    }

    internal static Animator NearestLit(Vector3 from, float maxDist, HashSet<Animator>? skip = null)
    {
        Animator? best = null;
        // Starting from maxDist squared means nothing farther than maxDist is returned, and null
        // when no lit lamp is closer.
        float bestS = maxDist * maxDist;
        foreach (var a in AllLamps)
        {
            if (!IsLit(a) || (skip != null && skip.Contains(a))) continue;
            float s = (Pos(a) - from).sqrMagnitude;
            if (s < bestS) { bestS = s; best = a; }
        }
        return best;
    }

    internal static bool LitLampNear(Vector3 p, float r)
    {
        float r2 = r * r;
        foreach (var a in AllLamps)
            if (IsLit(a) && (Pos(a) - p).sqrMagnitude < r2)
                return true;
        return false;
    }

    static Animator? At(Vector3 pos)
    {
        Animator? best = null;
        // Only lamps within 0.75 m match, the closest winning whether or not it is already drunk.
        float bestS = 0.75f * 0.75f;
        foreach (var a in AllLamps)
        {
            if (a == null) continue;
            float s = (Pos(a) - pos).sqrMagnitude;
            if (s < bestS) { bestS = s; best = a; }
        }
        return best;
    }

    internal static void Drink(Vector3 pos)
    {
        var a = At(pos);
        if (a == null) { Plugin.Log.LogWarning($"Lamplighter: no lamp at {pos} to put out."); return; }
        // Adding to the set before clearing "on" lets Tick hold the lamp off later; adding it
        // twice changes nothing.
        Drunk.Add(a);
        a.SetBool("on", false);
    }

    internal static void Flicker(Vector3 pos)
    {
        var a = At(pos);
        if (a != null) a.SetTrigger("Flicker");
    }

    internal static List<Vector3> DrunkPositions() =>
        Drunk.Where(a => a != null).Select(Pos).ToList();

    internal static void Clear()
    {
        Drunk.Clear();
        // Cached positions go too, since a rebuilt list may hold different animators.
        PosCache.Clear();
    }

    static float _nextReapply;
    internal static void Tick()
    {
        // One pass per 0.5 s of game time: a pass at 10.2 sets the next for 10.7. Destroyed
        // animators are dropped before the loop, and inactive ones are skipped but stay drunk.
        if (Drunk.Count == 0 || Time.time < _nextReapply) return;
        _nextReapply = Time.time + 0.5f;
        Drunk.RemoveWhere(a => a == null);
        foreach (var a in Drunk)
            if (a.isActiveAndEnabled && a.GetBool("on"))
                a.SetBool("on", false);
    }

    internal static void Relit()
    {
        if (Drunk.Count == 0) return;
        // Unless Net.BreakerRelights is set, the set is kept and Tick keeps those lamps off.
        if (!Net.BreakerRelights) return;
        Plugin.Log.LogInfo($"Lamplighter: the lights came back on; {Drunk.Count} drunk lamps relit.");
        Drunk.Clear();
    }
}

[HarmonyPatch]
internal static class LampPatches
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.TurnOnAllLights))]
    [HarmonyPrefix]
    private static void TurnOnAllLights(bool on) { if (on) Lamps.Relit(); }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshLightsList))]
    [HarmonyPostfix]
    private static void RefreshLightsList() => Lamps.Clear();
}
