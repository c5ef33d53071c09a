using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Lamplighter;

/// <summary>
/// Makes flashlights, Headlamp beams and helmet lights flicker near a Lamplighter and go dark
/// close to one. Runs late so it has the last word on the lights each frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class Interference : MonoBehaviour
{
    static int Level(Vector3 p)
    {
        // From the distance to the nearest live Lamplighter: 2 within the dead radius, 1 within the flicker radius.
        float d = float.MaxValue;
        foreach (var v in LamplighterAI.All)
            if (v != null && !v.isEnemyDead)
                d = Mathf.Min(d, (v.transform.position - p).sqrMagnitude);
        // No live Lamplighter means level 0.
        if (d == float.MaxValue) return 0;
        var dist = Mathf.Sqrt(d);
        // The dead radius is tested first, so it wins wherever both radii hold. Example: dead 3 m,
        // flicker 10 m; at 5 m the level is 1.
        return dist < Net.DeadRadius ? 2 : dist < Net.FlickerRadius ? 1 : 0;
    }

    readonly HashSet<FlashlightItem> _touched = new();
    readonly Dictionary<Light, float> _helmetBase = new();
    readonly HashSet<Light> _helmetTouched = new();

    void LateUpdate()
    {
        // Nothing alive and nothing left to restore means nothing to do.
        if (LamplighterAI.All.Count == 0 && _touched.Count == 0 && _helmetTouched.Count == 0) return;
        _touched.RemoveWhere(f => f == null);

        foreach (var g in LightSources.Current)
        {
            if (g is FlashlightItem fl)
            {
                int lvl = LamplighterAI.All.Count > 0 ? Level(fl.transform.position) : 0;
                // Untouched flashlights are left alone at level 0; a touched one is set back to 0
                // once, then forgotten.
                if (lvl == 0 && !_touched.Contains(fl)) continue;
                // The flicker sound plays only on the rise from 0, and only while the flashlight
                // is in use.
                if (lvl > 0 && fl.flashlightInterferenceLevel == 0 && fl.isBeingUsed && fl.flashlightAudio != null && fl.flashlightFlicker != null)
                    fl.flashlightAudio.PlayOneShot(fl.flashlightFlicker);
                fl.flashlightInterferenceLevel = lvl;
                if (lvl == 0) _touched.Remove(fl); else _touched.Add(fl);
            }
            else if (LamplighterAI.All.Count > 0 && Plugin.TargetHeadlamp.Value)
            {
                var light = LightSources.HeadlampBeam(g);
                if (light == null || !light.enabled) continue;
                int lvl = Level(light.transform.position);
                if (lvl == 1) light.intensity *= Random.Range(0f, 1f);
                else if (lvl == 2) light.intensity = 0f;
            }
        }

        // Helmet lights: remember each one's intensity, and restore it once out of range.
        var s = StartOfRound.Instance;
        if (s == null || s.allPlayerScripts == null) return;
        foreach (var p in s.allPlayerScripts)
        {
            var h = p != null ? p.helmetLight : null;
            if (h == null) continue;
            // A disabled helmet light counts as level 0.
            int lvl = h.enabled && LamplighterAI.All.Count > 0 ? Level(h.transform.position) : 0;
            if (lvl == 0)
            {
                // An untouched light has its base recorded again each frame, so the base follows
                // intensity changes made elsewhere.
                if (_helmetTouched.Remove(h) && _helmetBase.TryGetValue(h, out var back)) h.intensity = back;
                else _helmetBase[h] = h.intensity;
                continue;
            }
            // The base is kept from the first frame in range, so flicker draws between 0 and the
            // undimmed intensity.
            if (!_helmetBase.ContainsKey(h)) _helmetBase[h] = h.intensity;
            _helmetTouched.Add(h);
            float hb = _helmetBase[h];
            h.intensity = lvl == 2 ? 0f : Random.Range(0f, hb);
        }
    }
}
