using System.Linq;
using System.Collections.Generic;
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace Lamplighter;

/// <summary>
/// What the Lamplighter hunts: a flashlight in use, a Headlamp beam, an apparatus carried out of
/// its dock, or any other lit lamp or lantern, held or (optionally) dropped. The brightest source
/// within range and line of sight wins.
/// </summary>
internal static class LightSources
{
    /// <summary>
    /// Scores at or below this are ignored.
    /// </summary>
    internal const float Floor = 0.05f;
    const float MaxRange = 40f;

    static readonly List<GrabbableObject> Items = new();
    static float _nextRefresh;

    internal static List<GrabbableObject> Current
    {
        get
        {
            // FindObjectsOfType is costly, so the scan runs at most every 1.5 s and items spawned
            // in between are missed until the next scan.
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + 1.5f;
                Items.Clear();
                Items.AddRange(UnityEngine.Object.FindObjectsOfType<GrabbableObject>());
            }
            // The list lives across scans, so destroyed items are pruned on every call.
            Items.RemoveAll(g => g == null);
            return Items;
        }
    }

    /// <summary>
    /// A scored light source, where it is and who carries it.
    /// </summary>
    internal struct Seen
    {
        public GrabbableObject Item;
        public PlayerControllerB? Holder;
        public Vector3 Pos;
        public float Score;
        public bool Dropped => Holder == null;
    }

    static Type? _headlampType;
    static FieldInfo? _headlampBeam;
    static bool _lookedForHeadlamp;

    internal static Light? HeadlampBeam(GrabbableObject g)
    {
        // The lookup runs once; an assembly loaded after the first call is never searched.
        if (!_lookedForHeadlamp)
        {
            _lookedForHeadlamp = true;
            _headlampType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("Headlamp.HeadlampItem", false)).FirstOrDefault(t => t != null);
            if (_headlampType != null)
                _headlampBeam = _headlampType.GetField("beam",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Plugin.Log.LogInfo("Lamplighter: Headlamp " + (_headlampType != null ? "found" : "not installed") + ".");
        }
        return _headlampType != null && _headlampBeam != null && _headlampType.IsInstanceOfType(g)
            ? _headlampBeam.GetValue(g) as Light
            : null;
    }

    /// <summary>
    /// Items that need no battery always pass; otherwise the battery must be present, not empty and
    /// above zero charge.
    /// </summary>
    private static bool BatteryOk(GrabbableObject g) =>
        !g.itemProperties.requiresBattery
        || (g.insertedBattery != null && !g.insertedBattery.empty && g.insertedBattery.charge > 0f);

    /// <summary>
    /// Whether the item gives off light, and its weight: 50 for a held apparatus, 1.6 for a pro
    /// flashlight, 1.2 for a Headlamp, 0.5 for a laser pointer, 1 otherwise; a pocketed flashlight
    /// counts half and has no beam.
    /// </summary>
    internal static bool IsOn(GrabbableObject g, out float weight, out Transform? beam)
    {
        weight = 0f; beam = null;
        if (g == null || g.itemProperties == null || g.deactivated) return false;

        // The apparatus counts only while a player holds it out of its dock.
        if (g is LungProp lung)
        {
            if (!Plugin.TargetApparatus.Value || lung.isLungDocked || !g.isHeld || g.playerHeldBy == null) return false;
            weight = 50f;
            return true;
        }

        if (g is FlashlightItem fl)
        {
            if (!fl.isBeingUsed || !BatteryOk(g)) return false;
            var nm = g.itemProperties.itemName ?? "";
            // "laser" is tested before "pro", so a name holding both weighs 0.5; matching is
            // case-insensitive anywhere in the name.
            weight = nm.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.5f
                   : nm.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0 ? 1.6f
                   : 1f;
            // A pocketed light has no beam, so it can never count as pointing at the eye or be
            // seen by where its beam lands.
            if (g.isPocketed) weight *= 0.5f;
            else if (fl.flashlightBulb != null) beam = fl.flashlightBulb.transform;
            return true;
        }

        var lamp = HeadlampBeam(g);
        if (lamp != null)
        {
            if (!Plugin.TargetHeadlamp.Value || !g.isBeingUsed || !BatteryOk(g)) return false;
            weight = 1.2f;
            beam = lamp.transform;
            return true;
        }

        // Anything else in use, or any lamp or lantern, counts if it has a lit light of some reach.
        if (!g.isBeingUsed && (g.itemProperties.itemName ?? "") is var nm2 &&
            nm2.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) < 0 &&
            nm2.IndexOf("lantern", StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        if (!BatteryOk(g)) return false;
        foreach (var l in g.GetComponentsInChildren<Light>())
            if (l.enabled && l.intensity > 0f && l.range > 2f) { weight = 1f; return true; }
        return false;
    }

    internal static Vector3 PosOf(GrabbableObject g, PlayerControllerB? holder) =>
        holder != null && holder.gameplayCamera != null
            ? holder.gameplayCamera.transform.position - Vector3.up * 0.25f
            : g.transform.position;

    private static bool Inside(GrabbableObject g, PlayerControllerB? holder) =>
        holder == null ? g.isInFactory : holder.isInsideFactory;

    /// <summary>
    /// How bright a source looks from the eye: its weight, raised by half when its beam points at
    /// the eye, falling off with distance, and halved for a weak source beside a lit lamp. A source
    /// out of sight still counts if its beam lands on a spot the eye can see.
    /// </summary>
    internal static float Score(GrabbableObject g, Vector3 eye,
                                out PlayerControllerB? holder, out Vector3 pos)
    {
        holder = null; pos = Vector3.zero;
        if (!IsOn(g, out float weight, out var beam)) return 0f;

        // A pocketed item counts as carried by its holder.
        holder = g.isHeld || g.isPocketed ? g.playerHeldBy : null;
        if (holder != null && (holder.isPlayerDead || !holder.isPlayerControlled)) return 0f;
        // An item marked held with no holder never scores; a dropped one scores only with the
        // setting on, and a dropped apparatus never does.
        if (holder == null && (g.isHeld || !Plugin.TargetDroppedLights.Value || g is LungProp)) return 0f;
        if (!Inside(g, holder)) return 0f;
        pos = PosOf(g, holder);

        float dist = Vector3.Distance(eye, pos);
        if (dist > MaxRange) return 0f;

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        bool behind = false;
        bool los = !Physics.Linecast(eye, pos, mask, QueryTriggerInteraction.Ignore);

        if (beam != null)
        {
            behind = Vector3.Angle(beam.forward, eye - beam.position) < 25f;
            // The hit point is moved 0.2 m off the surface along its normal, so the sight check
            // does not hit the surface it lands on.
            if (!los && Physics.Raycast(beam.position, beam.forward, out var hit, 20f, mask, QueryTriggerInteraction.Ignore))
                los = (hit.point - eye).sqrMagnitude < MaxRange * MaxRange
                      && !Physics.Linecast(eye, hit.point + hit.normal * 0.2f, mask, QueryTriggerInteraction.Ignore);
        }
        if (!los) return 0f;

        // Example: weight 1 at 10 m gives 1 / (1 + 1) = 0.5, or 0.75 pointing at the eye; at 40 m
        // it gives 1 / 17, about 0.059, just above Floor.
        float score = weight * (behind ? 1.5f : 1f) / (1f + dist * dist / 100f);

        // Only the apparatus, weighing 50, escapes the halving.
        if (weight < 10f && Lamps.LitLampNear(pos, 4f)) score *= 0.5f;
        return score;
    }

    /// <summary>
    /// The brightest source in view. The one already being chased is kept unless another scores
    /// at least 1.5 times as high.
    /// </summary>
    internal static Seen Best(Vector3 eye, GrabbableObject? current, out float currentScore)
    {
        currentScore = 0f;
        var best = default(Seen);

        // Score the nearest eight lit items, and the one already being chased.
        var scan = Current
            .Where(g => g != null && (g.transform.position - eye).sqrMagnitude < MaxRange * MaxRange)
            .OrderBy(g => (g.transform.position - eye).sqrMagnitude);
        int kept = 0;
        Seen chased = default;
        foreach (var g in scan)
        {
            // Unlit items are skipped before counting, so they use up none of the eight places.
            if (!IsOn(g, out _, out _)) continue;
            // Lit items past the eighth are skipped unless they are the chased one; items that
            // then score at or below Floor still used up a place.
            if (++kept > 8 && g != current) continue;
            float s = Score(g, eye, out var h, out var p);
            if (s <= Floor) continue;
            var seen = new Seen { Item = g, Holder = h, Pos = p, Score = s };
            if (g == current) { chased = seen; currentScore = s; }
            if (s > best.Score) best = seen;
        }

        // Example: with the chased source at 0.4, another must reach 0.6 to take over; if the
        // chased one is not seen at all, best wins and currentScore stays 0.
        if (chased.Item != null && best.Item != chased.Item && best.Score < chased.Score * 1.5f)
            return chased;
        return best;
    }

    /// <summary>
    /// Empties the item's battery and switches it off. The apparatus is left alone.
    /// </summary>
    internal static void Drain(ulong netId)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        // An id that is not spawned here is ignored without a log.
        if (nm == null || nm.SpawnManager == null ||
            !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out var obj) || obj == null)
            return;
        var g = obj.GetComponent<GrabbableObject>();
        if (g == null || g is LungProp) return;
        try
        {
            // The battery is emptied even when the item is not in use.
            if (g.insertedBattery != null)
            {
                g.insertedBattery.charge = 0f;
                g.insertedBattery.empty = true;
            }
            if (g.isBeingUsed)
            {
                g.isBeingUsed = false;
                g.UseUpBatteries();
            }
            Plugin.Log.LogInfo($"Lamplighter: drank the light of {g.itemProperties?.itemName}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Lamplighter: draining {g.name} failed: {e.Message}"); }
    }
}
