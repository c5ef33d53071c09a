using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Lamplighter
{
    /// <summary>
    /// Every live light the Lamplighter is drawn to: flashlights in hand or pocketed, headlamps,
    /// lamps and lanterns, and a player's held apparatus.
    /// </summary>
    internal static class LightSources
    {
        /// <summary>
        /// Scores at or below this are ignored, so a faint or far light never becomes a target.
        /// </summary>
        internal const float Floor = 0.05f;
        private const float MaxRange = 40f;

        private static readonly List<GrabbableObject> Items = new List<GrabbableObject>();
        private static float _nextRefresh;
        private static System.Type _headlampType;
        private static System.Reflection.FieldInfo _headlampBeam;
        private static bool _lookedForHeadlamp;

        /// <summary>
        /// A live light source that was seen, with where it is and how strongly it draws.
        /// </summary>
        internal struct Seen
        {
            public GrabbableObject Item;
            public Vector3 Pos;
            public float Score;
            /// <summary>
            /// null when dropped.
            /// </summary>
            public GameNetcodeStuff.PlayerControllerB Holder;
            public bool Dropped { get { return Holder == null; } }
        }

        internal static List<GrabbableObject> Current
        {
            get
            {
                if (Time.time >= _nextRefresh)
                {
                    // The scene search for items runs at most every 1.5 seconds; between refreshes
                    // only destroyed items are dropped.
                    _nextRefresh = Time.time + 1.5f;
                    Items.Clear();
                    Items.AddRange(Object.FindObjectsOfType<GrabbableObject>());
                }
                Items.RemoveAll(g => g == null);
                return Items;
            }
        }

        /// <summary>
        /// The beam of a Headlamp mod item, reached reflectively since that mod may not be installed.
        /// </summary>
        internal static Light HeadlampBeam(GrabbableObject g)
        {
            // The assembly search runs once per session, found or not, so a Headlamp installed
            // later is not seen.
            if (!_lookedForHeadlamp)
            {
                _lookedForHeadlamp = true;
                _headlampType = System.AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Headlamp.HeadlampItem", false))
                    .FirstOrDefault(t => t != null);
                if (_headlampType != null)
                    _headlampBeam = _headlampType.GetField("beam",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                Plugin.Log.LogInfo("Lamplighter: Headlamp " + (_headlampType != null ? "found" : "not installed") + ".");
            }
            if (_headlampType == null || _headlampBeam == null || !_headlampType.IsInstanceOfType(g)) return null;
            return _headlampBeam.GetValue(g) as Light;
        }

        private static bool BatteryOk(GrabbableObject g)
        {
            return !g.itemProperties.requiresBattery ||
                   (g.insertedBattery != null && !g.insertedBattery.empty && g.insertedBattery.charge > 0f);
        }

        /// <summary>
        /// Whether this item is a light source, how bright, and whether its beam should aim the search.
        /// </summary>
        internal static bool IsOn(GrabbableObject g, out float weight, out Transform beam)
        {
            weight = 0f; beam = null;
            if (g == null || g.itemProperties == null || g.deactivated) return false;

            var lung = g as LungProp;
            if (lung != null)
            {
                // The apparatus counts only while a living hand carries it, never when docked or
                // lying on the floor.
                if (!Plugin.TargetApparatus.Value || lung.isLungDocked || !g.isHeld || g.playerHeldBy == null) return false;
                weight = 50f;
                return true;
            }
            var fl = g as FlashlightItem;
            Light l;
            if (fl != null)
            {
                if (!fl.isBeingUsed || !BatteryOk(g)) return false;
                string n = g.itemProperties.itemName ?? "";
                // "laser" is checked first, so a name with both words gets 0.5. A pocketed
                // flashlight draws half as strongly and has no beam to aim by.
                weight = n.IndexOf("laser", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 0.5f
                       : n.IndexOf("pro", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 1.6f
                       : 1.0f;
                if (g.isPocketed) weight *= 0.5f;
                else if (fl.flashlightBulb != null) beam = fl.flashlightBulb.transform;
                return true;
            }
            l = HeadlampBeam(g);
            if (l != null)
            {
                if (!Plugin.TargetHeadlamp.Value || !g.isBeingUsed || !BatteryOk(g)) return false;
                weight = 1.2f;
                beam = l.transform;
                return true;
            }

            // Items not in use are still checked when named as a lamp or lantern, since such items
            // can shine without being switched on.
            if (!g.isBeingUsed && (g.itemProperties.itemName ?? "").IndexOf("lamp", System.StringComparison.OrdinalIgnoreCase) < 0
                               && (g.itemProperties.itemName ?? "").IndexOf("lantern", System.StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (!BatteryOk(g)) return false;

            foreach (var le in g.GetComponentsInChildren<Light>())
            {
                // A light with a range of 2 or less does not count.
                if (le.enabled && le.intensity > 0f && le.range > 2f)
                {
                    weight = 1.0f;
                    return true;
                }
            }
            return false;
        }

        internal static Vector3 PosOf(GrabbableObject g, PlayerControllerB holder)
        {
            if (holder != null)
            {
                if (holder.gameplayCamera != null)
                    return holder.gameplayCamera.transform.position - Vector3.up * 0.25f;
            }
            return g.transform.position;
        }

        private static bool Inside(GrabbableObject g, PlayerControllerB holder)
        {
            return holder != null ? holder.isInsideFactory : g.isInFactory;
        }

        /// <param name="holder">null when the item is dropped on the floor</param>
        internal static float Score(GrabbableObject g, Vector3 eye, out PlayerControllerB holder, out Vector3 pos)
        {
            holder = null;
            pos = Vector3.zero;
            float weight;
            Transform beam;
            if (!IsOn(g, out weight, out beam)) return 0f;

            holder = (g.isHeld || g.isPocketed) ? g.playerHeldBy : null;
            if (holder != null && (holder.isPlayerDead || !holder.isPlayerControlled)) return 0f;
            // A light on the floor only counts when dropped lights are targeted.
            if (holder == null && (g.isHeld || !Plugin.TargetDroppedLights.Value || g is LungProp)) return 0f;
            if (!Inside(g, holder)) return 0f;

            pos = PosOf(g, holder);
            float dist = Vector3.Distance(eye, pos);
            if (dist > MaxRange) return 0f;

            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            bool aimed = false;
            // Without a clear line to the light, a beam still counts when it lands on a point
            // within 40 of the eye that the eye can see; 0.2 off the surface keeps that check from
            // hitting the surface itself.
            bool lit = !Physics.Linecast(eye, pos, mask, QueryTriggerInteraction.Ignore);
            if (beam != null)
            {
                // Aimed means the beam points within 25 degrees of the eye.
                aimed = Vector3.Angle(beam.forward, eye - beam.position) < 25f;
                RaycastHit hit;
                if (!lit && Physics.Raycast(beam.position, beam.forward, out hit, 20f, mask, QueryTriggerInteraction.Ignore))
                    lit = (hit.point - eye).sqrMagnitude < 40f * 40f &&
                          !Physics.Linecast(eye, hit.point + hit.normal * 0.2f, mask, QueryTriggerInteraction.Ignore);
            }
            if (!lit) return 0f;

            // Falls off with distance: at 10 units the weight is halved, at 20 it is a fifth. An
            // aimed flashlight at 10 scores 1.0 * 1.5 / 2 = 0.75.
            float s = weight * (aimed ? 1.5f : 1.0f) / (1f + dist * dist / 100f);
            // Small lights beside a lit lamp are halved, as they are hard to tell from it; the
            // apparatus (weight 50) is not.
            if (weight < 10f && Lamps.LitLampNear(pos, 4f)) s *= 0.5f;
            return s;
        }

        /// <param name="current">the item this AI is already following, exempt from the cap
        /// and kept unless something else is clearly better</param>
        internal static Seen Best(Vector3 eye, GrabbableObject current, out float currentScore)
        {
            currentScore = 0f;
            Seen best = default(Seen);
            Seen cur = default(Seen);
            var near = Current.Where(g => g != null && (g.transform.position - eye).sqrMagnitude < 40f * 40f)
                              .OrderBy(g => (g.transform.position - eye).sqrMagnitude);
            int spent = 0;
            foreach (var g in near)
            {
                float w; Transform t;
                if (!IsOn(g, out w, out t)) continue;
                // Only the eight nearest live lights are scored each call, apart from the current
                // target.
                if (++spent > 8 && g != current) continue;
                PlayerControllerB holder;
                Vector3 pos;
                float s = Score(g, eye, out holder, out pos);
                if (s <= Floor) continue;
                var c = new Seen { Item = g, Holder = holder, Pos = pos, Score = s };
                if (g == current) { cur = c; currentScore = s; }
                if (s > best.Score) best = c;
            }
            // Keeps the current target unless another scores at least 1.5 times as much: a current
            // score of 1.0 is kept against 1.4 but lost to 1.5.
            if (cur.Item != null && best.Item != cur.Item && best.Score < cur.Score * 1.5f) return cur;
            return best;
        }

        /// <summary>
        /// Takes the charge out of the item with this network id: its battery is emptied and, if
        /// it is in use, it is switched off. The apparatus is left alone.
        /// </summary>
        internal static void Drain(ulong netId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            NetworkObject no;
            // The id may belong to an object that has since despawned, and then nothing happens.
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out no) || no == null) return;

            var g = no.GetComponent<GrabbableObject>();
            if (g == null || g is LungProp) return;
            try
            {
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
                Plugin.Log.LogInfo("Lamplighter: drank the light of " + g.itemProperties?.itemName + ".");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Lamplighter: draining " + g.name + " failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Driven from LateUpdate, late in the frame, so the level this sets is the last word. Each
    /// live Lamplighter makes flashlights, headlamps and helmet lights near it flicker, and go
    /// dead when it is close.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class Interference : MonoBehaviour
    {
        private readonly HashSet<FlashlightItem> _touched = new HashSet<FlashlightItem>();

        private static int Level(Vector3 p)
        {
            float d = float.MaxValue;
            foreach (var a in LamplighterAI.All)
            {
                if (a == null || a.isEnemyDead) continue;
                float s = (a.transform.position - p).sqrMagnitude;
                if (s < d) d = s;
            }
            if (d == float.MaxValue) return 0;
            float r = Mathf.Sqrt(d);
            // Level 2 switches lights off and 1 makes them flicker; only the nearest living
            // Lamplighter counts.
            if (r < Net.DeadRadius) return 2;
            if (r < Net.FlickerRadius) return 1;
            return 0;
        }

        private readonly Dictionary<Light, float> _helmetBase = new Dictionary<Light, float>();
        private readonly HashSet<Light> _helmetTouched = new HashSet<Light>();

        private void LateUpdate()
        {
            // Still runs while touched lights remain, so their levels are reset after the last
            // Lamplighter dies.
            if (LamplighterAI.All.Count == 0 && _touched.Count == 0 && _helmetTouched.Count == 0) return;
            _touched.RemoveWhere(f => f == null);
            foreach (var g in LightSources.Current)
            {
                var fl = g as FlashlightItem;
                if (fl != null)
                {
                    int l = LamplighterAI.All.Count > 0 ? Level(fl.transform.position) : 0;
                    // Untouched flashlights out of range are left alone, so other sources of
                    // interference are not overwritten.
                    if (l == 0 && !_touched.Contains(fl)) continue;
                    // the flicker only when one begins, not every frame it stays within range
                    if (l > 0 && fl.flashlightInterferenceLevel == 0)
                        if (fl.isBeingUsed && fl.flashlightAudio != null && fl.flashlightFlicker != null)
                            fl.flashlightAudio.PlayOneShot(fl.flashlightFlicker);
                    fl.flashlightInterferenceLevel = l;
                    if (l == 0) _touched.Remove(fl); else _touched.Add(fl);
                    continue;
                }
                if (LamplighterAI.All.Count == 0 || !Plugin.TargetHeadlamp.Value) continue;
                Light beam = LightSources.HeadlampBeam(g);
                if (beam == null || !beam.enabled) continue;
                int h = Level(beam.transform.position);
                // Scaled each frame by a fresh random amount, to flicker.
                if (h == 1) beam.intensity *= Random.Range(0f, 1f);
                else if (h == 2) beam.intensity = 0f;
            }

            // the players' helmet lights: their own intensity is remembered and put back once no
            // Lamplighter is near.
            var sr = StartOfRound.Instance;
            if (sr == null || sr.allPlayerScripts == null) return;
            foreach (var p in sr.allPlayerScripts)
            {
                var hl = p != null ? p.helmetLight : null;
                if (hl == null) continue;
                int l = hl.enabled && LamplighterAI.All.Count > 0 ? Level(hl.transform.position) : 0;
                if (l == 0)
                {
                    float keep;
                    // Out of range, the intensity is recorded each frame as the base, so a later
                    // change by the game is the value put back.
                    if (_helmetTouched.Remove(hl) && _helmetBase.TryGetValue(hl, out keep)) hl.intensity = keep;
                    else _helmetBase[hl] = hl.intensity;
                    continue;
                }
                // The base is taken only on entering range, so flickered values are never stored
                // as the base.
                if (!_helmetBase.ContainsKey(hl)) _helmetBase[hl] = hl.intensity;
                _helmetTouched.Add(hl);
                float b = _helmetBase[hl];
                hl.intensity = l == 2 ? 0f : Random.Range(0f, b);
            }
        }
    }
}
