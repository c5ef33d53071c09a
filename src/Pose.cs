namespace Lamplighter;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Procedural posing for the imported model. Every tick starts from the captured rest pose, swings the legs and arms
/// in a walk cycle, blends in the pose of the current action with a capped single-bone aim for the hands, and turns
/// the neck so the ember faces where it looks.
/// </summary>
internal sealed class Pose
{
    internal enum Act
    {
        Idle, Walk, Stalk, Lunge, Drink, Lost, Dazzled, Grab, Dead,
    }

    private readonly Transform _root;

    private readonly Transform _hips, _spine1, _spine2, _chest;
    private readonly Transform _neck1, _neck2, _head;
    private readonly Transform _ember;
    private readonly Transform _upL, _upR, _foreL, _foreR, _handL, _handR;
    private readonly Transform _thighL, _thighR, _shinL, _shinR, _footL, _footR;

    private readonly List<(Transform t, Quaternion rest)> _rest = new();
    private readonly Vector3 _hipsRest;
    private readonly float _legLen; // thigh to foot

    private float _phase;
    private float _lastSin;
    private float _weightLunge, _weightDrink, _weightDazzle, _weightGrab, _weightLook;
    private float _lean;
    private float _dead; // 0 standing to 1 collapsed
    private Vector3 _lookSmooth;

    /// <summary>The parent has to set these each frame.</summary>
    internal Act Action;

    internal float Speed;

    internal bool HasLook;
    internal Vector3 Look;
    internal Vector3 Reach; // the world point the hands reach for, in Drink and Grab

    internal float Stoop; // 0 upright to 1 folded forward, carrying height too

    /// <summary>How long it has been in the current action, for the transient poses.</summary>
    internal float ActionTime;

    internal Vector3 EmberPos => _ember != null ? _ember.position : _root.position + Vector3.up * 2.8f;

    internal Transform Ember => _ember;

    /// <summary>
    /// Fires once per footfall, when the walk phase crosses from one leg to the other while it is moving. The parent
    /// binds it, because the parent owns the step noise.
    /// </summary>
    internal Action Step;

    internal bool Valid { get; }

    internal Pose(Transform root)
    {
        _root = root;

        Transform Bone(string n) => Prefab.FindDeep(root, n);
        _hips = Bone("Hips"); _spine1 = Bone("Spine1"); _spine2 = Bone("Spine2"); _chest = Bone("Chest");
        _neck1 = Bone("Neck1"); _neck2 = Bone("Neck2"); _head = Bone("Head"); _ember = Bone("Ember");
        _upL = Bone("UpperArm.L"); _upR = Bone("UpperArm.R"); _foreL = Bone("Forearm.L"); _foreR = Bone("Forearm.R");
        _handL = Bone("Hand.L"); _handR = Bone("Hand.R");
        _thighL = Bone("Thigh.L"); _thighR = Bone("Thigh.R"); _shinL = Bone("Shin.L"); _shinR = Bone("Shin.R");
        _footL = Bone("Foot.L"); _footR = Bone("Foot.R");

        Transform[] all =
        {
            _hips, _spine1, _spine2, _chest, _neck1, _neck2, _head,
            _upL, _upR, _foreL, _foreR, _handL, _handR,
            _thighL, _thighR, _shinL, _shinR, _footL, _footR,
        };
        Valid = Array.TrueForAll(all, t => t != null) && _ember != null;

        if (!Valid)
        {
            Plugin.Log.LogError("Lamplighter: the model's rig is incomplete; it won't move its limbs.");

            return;
        }

        // Everything this class poses, for putting back next tick. Done before anything rotates, or the captured
        // "rest" pose would already be bent over. GetComponentsInChildren walks the whole hierarchy from the root, so
        // this covers every bone there is. The root itself is left out: the AI places and turns it.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t != root)
            {
                _rest.Add((t, t.localRotation));
            }
        }

        _hipsRest = _hips.localPosition;
        _legLen = Vector3.Distance(_thighL.position, _footL.position);
        _lookSmooth = _ember.position + root.forward * 3f;
    }

    internal void Tick(float dt)
    {
        if (!Valid)
        {
            return;
        }

        // Start every frame from the captured rest pose, or rotations accumulate. Position only on the hips, which
        // is the only bone this class moves.
        foreach (var (t, rest) in _rest)
        {
            t.localRotation = rest;
        }

        _hips.localPosition = _hipsRest;

        // Axes, in world space, at this frame's pose.
        var right = _root.right;
        var fwd = _root.forward;
        var up = _root.up;

        // Frame-rate independent smoothing: k = 1 - e^(-6·dt), so at 60 fps (dt ≈ 0.0167) k ≈
        // 0.095, and each weight closes about 63% of its gap in a sixth of a second whatever the
        // frame rate.
        float k = 1f - Mathf.Exp(-6f * dt);
        _weightLunge = Mathf.Lerp(_weightLunge, Action == Act.Lunge ? 1f : 0f, k);
        _weightDrink = Mathf.Lerp(_weightDrink, Action == Act.Drink ? 1f : 0f, k);
        _weightDazzle = Mathf.Lerp(_weightDazzle, Action == Act.Dazzled ? 1f : 0f, 1f - Mathf.Exp(-10f * dt));
        _weightGrab = Mathf.Lerp(_weightGrab, Action == Act.Grab ? 1f : 0f, 1f - Mathf.Exp(-9f * dt));
        _weightLook = Mathf.Lerp(_weightLook, HasLook ? 1f : 0f, k);

        // Lean target: the stoop, the stalk and the lunge, and a step back when dazzled.
        float leanTarget = 4f + Stoop * 26f // stooping forward
                         + (Action == Act.Stalk ? 8f : 0f)
                         + (Action == Act.Lunge ? 18f : 0f)
                         - (Action == Act.Dazzled ? 12f : 0f);
        _lean = Mathf.Lerp(_lean, leanTarget, k);

        // Collapses linearly over 1.3 seconds and rises again the same way if the action leaves
        // Dead.
        _dead = Mathf.MoveTowards(_dead, Action == Act.Dead ? 1f : 0f, dt / 1.3f);

        // ----- the walk cycle -----------------------------------------------------------------------------------
        // The phase advances by distance over stride; a lunge takes longer strides and swings wider.
        float stride = Action == Act.Lunge ? 2.6f : 2.2f;
        // Wraps to 0..1; at Speed 2.2 and a 2.2 stride the cycle repeats once a second, one step
        // per half cycle.
        _phase = Mathf.Repeat(_phase + Speed * dt / stride, 1f);

        // Full swing from 0.6 units per second up; below that the amplitude scales down to nothing
        // at zero speed.
        float sw = Mathf.Clamp01(Speed / 0.6f); // legs stand still at rest
        float swing = Mathf.Lerp(0f, Action == Act.Lunge ? 34f : 22f, sw);
        float sin = Mathf.Sin(_phase * 2f * Mathf.PI);
        float cosn = Mathf.Cos(_phase * 2f * Mathf.PI);

        // A footfall each time a leg passes the other.
        if (sw > 0.3f && Mathf.Sign(sin) != Mathf.Sign(_lastSin))
        {
            Step?.Invoke();
        }
        _lastSin = sin;
        Rotate(_thighL, right, -sin * swing);
        Rotate(_thighR, right, sin * swing);
        // The knee bends on the forward swing so the foot clears the ground.
        Rotate(_shinL, right, Mathf.Max(0f, cosn) * swing * 1.3f + sw * 6f);
        Rotate(_shinR, right, Mathf.Max(0f, -cosn) * swing * 1.3f + sw * 6f);

        // A swung leg reaches less far down, so the hips drop by what the thigh loses to the swing angle, with a
        // little bob on each step.
        float lift = _legLen * (1f - Mathf.Cos(swing * Mathf.Deg2Rad)) + Mathf.Abs(cosn) * 0.03f * sw
                   + Stoop * 0.08f; // and it is shorter hunched
        // World-space offset applied after the local position reset, so it never accumulates
        // between frames.
        _hips.position -= up * lift;

        // The rest of the body: the sway in the spine and chest, and the lean.
        float now = Time.time;
        Rotate(_spine1, up, Mathf.Sin(now * 0.45f) * 3f + sin * swing * 0.15f);
        Rotate(_spine1, right, _lean * 0.5f);
        Rotate(_chest, right, _lean * 0.5f);
        Rotate(_chest, fwd, Mathf.Sin(now * 0.31f) * 2f);

        // The arms swing with the legs, the opposite way, from the shoulder.
        Rotate(_upL, right, sin * swing * 0.5f + Mathf.Sin(now * 0.7f) * 2f);
        Rotate(_upR, right, -sin * swing * 0.5f + Mathf.Sin(now * 0.63f + 1.0f) * 2f);

        // The arms turn in a little toward the body.
        Rotate(_upL, fwd, -4f); Rotate(_upR, fwd, 4f);

        // ----- the actions --------------------------------------------------------------------------------------
        // Lunge: both hands out ahead of the chest, a little low.
        if (_weightLunge > 0.01f)
        {
            var target = _chest.position + fwd * 2.2f - up * 0.2f;
            Aim(_upL, _handL, target - right * 0.25f, _weightLunge * 0.9f, 180f);
            Aim(_upR, _handR, target + right * 0.25f, _weightLunge * 0.9f, 180f);
        }

        // Drink: the right hand is brought to the reach point over half a second, the left follows part of the way.
        if (_weightDrink > 0.01f)
        {
            // SmoothStep on ActionTime / 0.5 eases the reach in over the first half second of the
            // action.
            float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(ActionTime / 0.5f));
            Aim(_upR, _handR, Reach, _weightDrink * s, 180f);
            Aim(_upL, _handL, Reach - right * 0.35f - up * 0.3f, _weightDrink * s * 0.55f, 180f);
            Bend(_foreR, right, -10f * _weightDrink); // the forearm carries the last of it
        }

        // Grab: both hands on the reach point, drawn in toward the head after half a second.
        if (_weightGrab > 0.01f)
        {
            // Stays at 0 for the first 0.5 s, then eases over 0.7 s; only 60% of the way toward
            // the head is ever taken.
            float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ActionTime - 0.5f) / 0.7f));
            var head = Vector3.Lerp(Reach, _ember.position + fwd * 0.6f - up * 0.4f, s * 0.6f);
            Aim(_upL, _handL, head - right * 0.22f, _weightGrab, 180f);
            Aim(_upR, _handR, head + right * 0.22f, _weightGrab, 180f);
        }

        // Dazzled: both hands in front of the ember, trembling, and the spine flinching.
        if (_weightDazzle > 0.01f)
        {
            var faceAt = _ember.position + fwd * 0.28f;
            float wobble = Mathf.Sin(now * 23f) * 0.04f;
            Aim(_upL, _handL, faceAt - right * (0.12f + wobble), _weightDazzle, 180f);
            Aim(_upR, _handR, faceAt + right * (0.12f - wobble), _weightDazzle, 180f);
            Rotate(_spine1, fwd, Mathf.Sin(now * 3.1f) * 6f * _weightDazzle); // a flinch
        }

        // ----- the lamp -----------------------------------------------------------------------------------------
        // It looks at Look when it has one, otherwise ahead and a little down.
        var lookAt = HasLook ? Look : _ember.position + fwd * 4f - up * 0.6f;

        // Lost: the gaze sweeps from side to side.
        if (Action == Act.Lost)
        {
            lookAt += right * (Mathf.Sin(ActionTime * 1.6f) * 3.5f);
        }

        // Idle: the gaze drifts slowly side to side and up and down.
        if (Action == Act.Idle)
        {
            lookAt += right * (Mathf.Sin(now * 0.37f) * 1.2f)
                    + up * (Mathf.Sin(now * 0.23f) * 0.4f);
        }

        // The gaze follows faster in a lunge (rate 8) than otherwise (rate 3).
        _lookSmooth = Vector3.Lerp(_lookSmooth, lookAt, 1f - Mathf.Exp(-(Action == Act.Lunge ? 8f : 3f) * dt));

        // Three joints share the turn, each capped, aiming the ember itself. Dazzled turns most of it away.
        float look = Mathf.Lerp(0.35f, 1f, _weightLook) * (1f - _weightDazzle * 0.7f);
        // Order matters: each joint aims the ember from where the previous joint left it, so the
        // caps add up to at most 130° of turn.
        Aim(_neck1, _ember, _lookSmooth, 0.45f * look, 55f);
        Aim(_neck2, _ember, _lookSmooth, 0.60f * look, 45f);
        Aim(_head, _ember, _lookSmooth, 0.50f * look, 30f);

        // ----- death --------------------------------------------------------------------------------------------
        if (_dead > 0f)
        {
            float s = Mathf.SmoothStep(0f, 1f, _dead);
            _hips.position -= up * (s * 0.9f);

            Rotate(_hips, right, s * 70f);       // the body tips over
            Rotate(_thighL, right, -s * 60f);    // legs out behind it
            Rotate(_thighR, right, -s * 50f);
            Rotate(_shinL, right, s * 110f);
            Rotate(_shinR, right, s * 100f);
            Rotate(_neck1, right, s * 30f);      // the head hanging
        }
    }

    private static void Rotate(Transform b, Vector3 axis, float deg)
    {
        // Skips the quaternion work for a zero angle; results are identical either way.
        if (deg != 0f)
        {
            // Pre-multiplying applies the turn about a world-space axis, which is why the axes are
            // read from the root.
            b.rotation = Quaternion.AngleAxis(deg, axis) * b.rotation;
        }
    }

    private static void Bend(Transform b, Vector3 axis, float deg) => Rotate(b, axis, deg);

    /// <summary>
    /// Turns a bone so the direction to its tip points at the target, by the weighted share of the angle, capped at
    /// maxDeg.
    /// </summary>
    private static void Aim(Transform bone, Transform tip, Vector3 target, float weight, float maxDeg = 180f)
    {
        var cur = tip.position - bone.position;
        var want = target - bone.position;

        // A tip on its bone or a target on the pivot gives no direction to aim along.
        if (cur.sqrMagnitude < 1e-6f || want.sqrMagnitude < 1e-6f)
        {
            return;
        }

        var swing = Quaternion.FromToRotation(cur, want);
        swing.ToAngleAxis(out float angle, out var axis);
        // ToAngleAxis returns 0..360; this folds it to -180..180 so the clamp caps the short way
        // round.
        if (angle > 180f)
        {
            angle -= 360f;
        }

        angle = Mathf.Clamp(angle, -maxDeg, maxDeg) * Mathf.Clamp01(weight);

        // A near-zero axis comes from parallel or opposite vectors and would give an undefined
        // turn.
        if (Mathf.Abs(angle) > 0.01f && axis.sqrMagnitude > 0.5f)
        {
            bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
        }
    }
}
