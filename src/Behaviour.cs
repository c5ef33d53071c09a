/*
 * Drives a light-eating creature through six behaviour states on each AI interval. Look first
 * picks the best lit item near its eyes; then Feed, Chase or the Lost branch acts on that choice,
 * and stun or flinch can cut in ahead of them. Decisions leave through Net calls and SendLook.
 * OnLampEvent, OnGrab and SetLook then store what they report in fields that Update and LateUpdate
 * read every frame to set the pose, facing, glow and sound. Start has to run first, because it
 * builds the Pose, hum, material instances and ember light that the per-frame code uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace Lamplighter;

/// <summary>
/// Instances join the static All list in Start and leave it in OnDestroy. The model is turned by
/// setting _yaw in LateUpdate, not by the agent.
/// </summary>
public class LamplighterAI : EnemyAI
{
    /// <summary>
    /// These are the behaviour-state indices used with SwitchToBehaviourState and
    /// currentBehaviourStateIndex. Their order must match StateNames, because Enter indexes that
    /// array with them.
    /// </summary>
    internal const int Feeding = 0;
    internal const int Drawn = 1;
    internal const int Hunting = 2;
    internal const int Grab = 3;
    internal const int Lost = 4;
    internal const int Dazzled = 5;
    private static readonly string[] StateNames =
    {
        "Feeding", "Drawn", "Hunting", "Grab", "Lost", "Dazzled",
    };

    /// <summary>
    /// Holds every creature whose Start has run and whose OnDestroy has not.
    /// </summary>
    internal static readonly List<LamplighterAI> All = new();

    /// <summary>
    /// GrabReach is the distance at which Chase grabs, and also how close Lost must get to end its
    /// search. GrabTime is how long the Grab state holds still and how long the grab visual runs.
    /// </summary>
    private const float GrabReach = 1.6f;
    private const float GrabTime = 2.5f;

    /// <summary>
    /// These are the look modes sent with a target point. With LookNone, LateUpdate faces along the
    /// movement instead.
    /// </summary>
    private const byte LookNone = 0;
    private const byte LookSpot = 1;
    private const byte LookLamp = 2;
    private const byte LookBody = 3;

    /// <summary>
    /// _target is the lit item Look chose, and _targetHolder is the player carrying it (null if it
    /// lies dropped). _lastSeen is where the holder or item was last seen, and _sinceSeen counts
    /// seconds since then, with 0 meaning it was seen this interval.
    /// </summary>
    private GrabbableObject _target;
    private PlayerControllerB _targetHolder;
    private Vector3 _lastSeen;
    private float _sinceSeen;
    /// <summary>
    /// _seenFor adds up time spent within HuntRange while Drawn. _stateTime counts time in the
    /// current state. Enter zeroes both.
    /// </summary>
    private float _seenFor;
    private float _stateTime;
    /// <summary>
    /// _lamp is the lamp being walked to or drunk. _drinkTime counts seconds of drinking and is -1
    /// when it isn't drinking.
    /// </summary>
    private Animator _lamp;
    private float _drinkTime = -1;
    /// <summary>
    /// _nextDrink is the Time.time before which Feed only roams. _nextLook is when SendLook may
    /// next send over the network. _flinch is the seconds of standing still left after a hit.
    /// </summary>
    private float _nextDrink;
    private float _nextLook;
    private float _flinch;
    /// <summary>
    /// Lamps it could not path to or reach within 25 s. NearestLit skips them, and nothing here
    /// removes them.
    /// </summary>
    private readonly HashSet<Animator> _unreachable = new();
    /// <summary>
    /// The item whose light Net.Drain puts out, and the Time.time when that happens; -1 means
    /// nothing is pending.
    /// </summary>
    private ulong _drainId;
    private float _drainAt = -1;
    /// <summary>
    /// True while a search started by Roam is meant to run, so StopRoam leaves other searches
    /// alone.
    /// </summary>
    private bool _roaming;

    // When running the grab, ignore any further bumps for a while.
    private float _noBumpUntil;

    // --- The creature: parts, light, sound, look. ---

    private Pose _pose;
    private Transform _model;
    private AudioSource _hum;
    private Light _emberLight;
    private HDAdditionalLightData _emberHd;
    private Material _emberMat;
    private Material _bodyMat;
    private Color _emberColor;
    private Color _bodyColor;

    /// <summary>
    /// Visual state kept on every machine. _drinkVisual and _grabVisual count seconds of those
    /// animations and are -1 when idle. _shownState starts at -1 so the first Update passes through
    /// OnStateShown.
    /// </summary>
    private byte _lookMode;
    private Vector3 _lookTarget;
    private float _drinkVisual = -1;
    private float _grabVisual = -1;
    private int _shownState = -1;
    /// <summary>
    /// _vel and _speed come from how far the transform moved each frame, so they follow whatever
    /// moved it.
    /// </summary>
    private Vector3 _lastPos;
    private Vector3 _vel;
    private float _speed;
    /// <summary>
    /// The point the creature faces during Grab and Drink: the lamp, the victim's chest, or a spot
    /// ahead.
    /// </summary>
    private Vector3 _reach;
    private float _yaw;
    /// <summary>
    /// _actionTime counts seconds in the current Pose.Act. _flare is extra ember brightness that
    /// fades at 0.8 per second. _bumpSent is the time of the last Bump report.
    /// </summary>
    private float _actionTime;
    private float _flare;
    private float _bumpSent;
    private PlayerControllerB _grabVictim;
    /// <summary>
    /// Picks the hum's start offset, step and voice clips, and the chance of a tink.
    /// </summary>
    private readonly System.Random _rng = new();

    public override void Start()
    {
        // The host's spawn path hands us a null search; creatures do this.
        currentSearch ??= new AISearchRoutine();
        base.Start();
        All.Add(this);

        _model = transform.Find("Model");
        // Pose's Step callback calls OnStep, so footstep sounds follow the animation rather than a
        // timer.
        _pose = new Pose(_model) { Step = OnStep };
        // Seeding _yaw and _lastPos from the spawn point stops the first frame from snapping round
        // or reading a huge velocity.
        _yaw = transform.eulerAngles.y;
        _lastPos = transform.position;

        // Its sounds go through the same mixer group as the local player's own.
        AudioMixerGroup group = GameNetworkManager.Instance?.localPlayerController
            ?.movementAudio?.outputAudioMixerGroup;
        // If any link in the chain above is null, group is null and the sources play with no mixer
        // group.
        if (creatureVoice != null)
        {
            creatureVoice.outputAudioMixerGroup = group;
        }

        if (creatureSFX != null)
        {
            creatureSFX.outputAudioMixerGroup = group;
        }

        // A hum. Spatial, close, so you can hear it coming and pinpoint it.
        _hum = gameObject.AddComponent<AudioSource>();
        _hum.clip = Assets.Sound("hum");
        _hum.loop = true;
        _hum.spatialBlend = 1f;
        _hum.rolloffMode = AudioRolloffMode.Linear;
        _hum.minDistance = 1.5f;
        _hum.maxDistance = 20f;
        _hum.dopplerLevel = 0;
        // The config value is clamped to 0..1, so a HumVolume of 1.5 still gives 0.8. GrabSounds
        // restores the hum with the same formula.
        _hum.volume = 0.8f * Mathf.Clamp01(Plugin.HumVolume.Value);
        _hum.outputAudioMixerGroup = group;
        if (_hum.clip != null)
        {
            // The hum starts somewhere in the first 90% of the clip, for example between 0 and 9 s
            // of a 10 s clip, so several creatures don't hum in step.
            _hum.time = (float)_rng.NextDouble() * _hum.clip.length * 0.9f;
            _hum.Play();
        }

        // Find the parts by name, and keep a material *instance* of each so
        // it can be brighter than dark without moving anyone else's.
        foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
        {
            // The colours read here are the base values that ApplyGlow scales up or down every
            // frame.
            if (r.name == "Ember")
            {
                _emberMat = r.material;
                _emberColor = _emberMat.GetColor("_EmissiveColor");
            }
            else if (r.name == "Body")
            {
                _bodyMat = r.material;
                _bodyColor = _bodyMat.GetColor("_EmissiveColor");
            }
        }

        // The light hangs from the Ember part if Pose found one, otherwise from the model root.
        Transform mouth = _pose.Ember != null ? _pose.Ember : _model;
        GameObject lightObj = new("EmberLight");
        lightObj.transform.SetParent(mouth, false);
        lightObj.layer = 0;
        // A 6 m orange point light with no shadows. ApplyGlow sets its intensity straight away and
        // again each frame.
        _emberHd = lightObj.AddHDLight(HDLightTypeAndShape.Point);
        _emberLight = lightObj.GetComponent<Light>();
        _emberHd.color = new Color(1f, 0.45f, 0.12f);
        _emberHd.range = 6f;
        _emberHd.shadowNearPlane = 0.1f;
        _emberLight.shadows = LightShadows.None;
        ApplyGlow();

        // Whoever runs the round goes by its own settings.
        if (IsServer)
        {
            // HitEnemy reads canDie to decide whether hits subtract HP.
            Net.UseOwnSettings();
            enemyType.canDie = Plugin.Killable.Value;
        }

        Plugin.Log.LogInfo($"Lamplighter: spawned ({(IsServer ? "host" : "client")}) at {transform.position}, "
                           + $"rig {_pose.Valid}.");
    }

    public override void OnDestroy()
    {
        // Keeps All limited to live creatures.
        All.Remove(this);
        base.OnDestroy();
    }

    public override void DoAIInterval()
    {
        // Dead, no round, or everyone dead: the whole interval is skipped, base included.
        if (isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
        {
            return;
        }

        base.DoAIInterval();
        // Every timer below advances by the interval length, not by frame time.
        float step = AIIntervalTime;

        _stateTime += step;

        // A stun beats everything else. On each interval while it lasts, the creature stands
        // still, drops its lamp and target, and clears its look.
        if (stunNormalizedTimer > 0f)
        {
            if (currentBehaviourStateIndex != Dazzled)
            {
                Enter(Dazzled);
            }

            agent.speed = 0;
            CancelDrink();
            _target = null;
            SendLook(LookNone, Vector3.zero);
            return;
        }

        // Once the stun ends it goes to Lost, which walks to the old _lastSeen with no target.
        if (currentBehaviourStateIndex == Dazzled)
        {
            Enter(Lost);
        }

        // A hit sets _flinch to 0.6. If AIIntervalTime were 0.2, that would be three intervals
        // standing still, and the steps below wait until it runs out.
        if (_flinch > 0f)
        {
            _flinch -= step;
            agent.speed = 0;
            return;
        }

        // The drain lands a moment after the grab, so the victim feels it.
        if (_drainAt >= 0 && Time.time >= _drainAt)
        {
            _drainAt = -1;
            Net.Drain(_drainId);
        }

        // Look is skipped during Grab, so the target can't change in the middle of a grab.
        if (currentBehaviourStateIndex != Grab)
        {
            Look(step);
        }

        switch (currentBehaviourStateIndex)
        {
            case Feeding:
                // A light that presents itself interrupts everything.
                if (_target != null && _sinceSeen <= 0f)
                {
                    // Drop whatever lamp it was drinking.
                    CancelDrink();
                    Enter(Drawn);
                }
                else
                {
                    Feed(step);
                }
                break;

            case Drawn:
            case Hunting:
                Chase(step);
                break;

            case Grab:
                // It holds still for GrabTime, 2.5 s, then goes back to feeding with no target.
                agent.speed = 0;
                if (_stateTime >= GrabTime)
                {
                    _target = null;
                    Enter(Feeding);
                }
                break;

            case Lost:
                // Seen it again on the way to where it last was?
                if (_target != null && _sinceSeen <= 0f)
                {
                    Enter(Drawn);
                }
                else
                {
                    // && binds tighter than ||. With _stateTime 5 and 1 m from _lastSeen it gives
                    // up; 3 m away it keeps walking until _stateTime passes 9.
                    agent.speed = 1.5f;
                    StopRoam();
                    SetDestinationToPosition(_lastSeen);
                    if (Vector3.Distance(transform.position, _lastSeen) < GrabReach && _stateTime > 4f
                        || _stateTime > 9f)
                    {
                        _target = null;
                        Enter(Feeding);
                    }

                    // The look point is 1.4 m above the spot, about where a held light would be.
                    SendLook(LookSpot, _lastSeen + Vector3.up * 1.4f);
                }
                break;
        }
    }

    /// <summary>
    /// The log line reads the old index before the switch. Both indices must be valid StateNames
    /// entries.
    /// </summary>
    private void Enter(int state)
    {
        if (Plugin.VerboseLog.Value)
        {
            Plugin.Log.LogInfo($"Lamplighter: {StateNames[currentBehaviourStateIndex]} -> {StateNames[state]}.");
        }

        _stateTime = 0f;
        _seenFor = 0f;
        SwitchToBehaviourState(state);
    }

    // --- Attention: the best lit thing near its eyes. ---

    private void Look(float dt)
    {
        // A found item replaces the target and refreshes _lastSeen from the holder if there is
        // one. Otherwise _sinceSeen grows, and the target is forgotten after 30 s unseen. Chase
        // can give up sooner, through LostAfter.
        LightSources.Seen seen = LightSources.Best(eye.position, _target, out _);
        if (seen.Item != null)
        {
            if (seen.Item != _target && Plugin.VerboseLog.Value)
            {
                Plugin.Log.LogInfo($"Lamplighter: sees {seen.Item.itemProperties?.itemName} "
                                   + $"({(seen.Holder != null ? seen.Holder.playerUsername : "dropped")}), "
                                   + $"score {seen.Score:F2}.");
            }

            _target = seen.Item;
            _targetHolder = seen.Holder;
            _lastSeen = seen.Holder != null ? seen.Holder.transform.position : seen.Item.transform.position;
            _sinceSeen = 0f;
            return;
        }

        if (_target != null)
        {
            _sinceSeen += dt;
            if (_target == null || _sinceSeen > 30f)
            {
                _target = null;
            }
        }
    }

    // --- Hunger: lamps first, then anything dropped. ---

    private void Feed(float dt)
    {
        // Walking pace while feeding. Drinking and arrival set it to 0.
        agent.speed = 2.5f;

        // Drinking in progress.
        if (_drinkTime >= 0)
        {
            // After 2 s of drinking it sends the lamp as drunk. It then waits Max(1,
            // DrinkInterval) times 0.8–1.2, so an interval of 10 gives 8–12 s before the next
            // lamp.
            agent.speed = 0;
            _drinkTime += dt;
            if (_lamp != null)
            {
                SendLook(LookLamp, Lamps.Pos(_lamp));
            }

            if (_lamp == null || !Lamps.IsLit(_lamp))
            {
                // Lost it, or somebody put it out.
                CancelDrink();
                return;
            }

            if (_drinkTime >= 2f)
            {
                Net.Lamp(Lamps.Pos(_lamp), true);
                if (Plugin.VerboseLog.Value)
                {
                    Plugin.Log.LogInfo($"Lamplighter: drank a lamp ({Lamps.DrunkCount} dark, "
                                       + $"{Lamps.DarkFraction:P0} of the facility).");
                }

                _lamp = null;
                _drinkTime = -1;
                float wait = Mathf.Max(1f, Plugin.DrinkInterval.Value);
                _nextDrink = Time.time + wait * UnityEngine.Random.Range(0.8f, 1.2f);
            }

            return;
        }

        // While waiting, or once DarkFraction reaches MaxDarkFraction, it only roams.
        if (Time.time < _nextDrink || Lamps.DarkFraction >= Plugin.MaxDarkFraction.Value)
        {
            Roam();
            SendLook(LookNone, Vector3.zero);
            return;
        }

        if (_lamp == null || !Lamps.IsLit(_lamp))
        {
            // Picks the nearest lit lamp within 80 m, skipping unreachable ones. A false return
            // from the path check marks the lamp unreachable.
            _lamp = Lamps.NearestLit(transform.position, 80f, _unreachable);
            _lampTime = 0f;
            if (_lamp == null)
            {
                Roam();
                return;
            }

            if (!SetDestinationToPosition(Under(Lamps.Pos(_lamp)), true))
            {
                _unreachable.Add(_lamp);
                _lamp = null;
                Roam();
                return;
            }

            StopRoam();
        }

        // _lampTime counts seconds since this lamp was chosen; it is reset only when a new lamp is
        // picked.
        _lampTime += dt;
        Vector3 lampPos = Lamps.Pos(_lamp);
        // Distance is measured flat, and the lamp must also hang less than 5 m above its feet.
        // Arriving starts the drink and sends the lamp as not yet drunk, which OnLampEvent turns
        // into the drink animation and sound.
        Vector2 flat = new(lampPos.x - transform.position.x, lampPos.z - transform.position.z);

        // Close enough.
        if (flat.magnitude < 1.4f && lampPos.y - transform.position.y < 5f)
        {
            _drinkTime = 0f;
            agent.speed = 0;
            Net.Lamp(lampPos, false);
            SendLook(LookLamp, lampPos);
            return;
        }

        // It can wander under a lamp that's out of reach, or need a ladder.
        if (_lampTime > 25f)
        {
            _unreachable.Add(_lamp);
            _lamp = null;
            return;
        }

        // The destination is set again each interval.
        SetDestinationToPosition(Under(lampPos));
    }

    /// <summary>A lamp hangs in mid-air; the ground is below it.</summary>
    private static Vector3 Under(Vector3 lamp)
    {
        // The fallback is 3 m below the lamp. A ray starting 0.3 m under the lamp looks down to 12
        // m for the floor, and the point is then snapped to the navmesh within 2.5 m.
        Vector3 under = lamp - Vector3.up * 3f;
        if (Physics.Raycast(lamp - Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 12f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            under = hit.point;
        }

        return RoundManager.Instance.GetNavMeshPosition(under, RoundManager.Instance.navHit, 2.5f);
    }

    private float _lampTime;

    /// <summary>
    /// Nothing is sent, so on other machines the drink visual just runs out its 2.4 s.
    /// </summary>
    private void CancelDrink()
    {
        _drinkTime = -1;
        _lamp = null;
    }

    private void Roam()
    {
        // Without this check, Roam would restart the search on every interval and never let it
        // progress.
        if (_roaming && currentSearch is { inProgress: true })
        {
            return;
        }

        _roaming = true;
        StartSearch(transform.position);
    }

    /// <summary>
    /// Stops only a search that Roam started.
    /// </summary>
    private void StopRoam()
    {
        if (!_roaming)
        {
            return;
        }

        _roaming = false;
        if (currentSearch is { inProgress: true })
        {
            StopSearch(currentSearch);
        }
    }

    // --- Drawn to a lit thing; lunging if its light grew. ---

    private void Chase(float dt)
    {
        StopRoam();

        bool lunging = currentBehaviourStateIndex == Hunting;
        // Drawn walks at 3.5 and Hunting lunges at 6.5.
        agent.speed = lunging ? 6.5f : 3.5f;

        bool targetVisible = _target != null && _sinceSeen <= 0f;
        // A dead holder counts as losing the target outright, even while the item is still
        // visible.
        bool targetGone = _target == null || _targetHolder != null && _targetHolder.isPlayerDead;

        if (targetGone)
        {
            Enter(Lost);
            return;
        }

        // Out of sight, it heads for the last sighting until _sinceSeen reaches LostAfter, then
        // switches to Lost.
        if (!targetVisible)
        {
            if (_sinceSeen >= Plugin.LostAfter.Value)
            {
                Enter(Lost);
            }
            else
            {
                SetDestinationToPosition(_lastSeen);
                SendLook(LookSpot, _lastSeen + Vector3.up * 1.4f);
            }

            return;
        }

        // It chases the holder's position, or the item's if the item lies dropped, and looks at
        // the light itself.
        Vector3 goal = _targetHolder != null
            ? _targetHolder.transform.position
            : _target.transform.position;
        SetDestinationToPosition(goal);
        SendLook(LookSpot, LightSources.PosOf(_target, _targetHolder));

        float distance = Vector3.Distance(transform.position, goal);
        // Within 1.6 m a held light grabs its holder and a dropped one is drunk.
        if (distance <= GrabReach)
        {
            if (_targetHolder != null)
            {
                GrabPlayer(_targetHolder);
                return;
            }

            GrabItem(_target);
            return;
        }

        // It must stay within HuntRange for 1.5 s in total; one interval outside resets the count,
        // so drifting in and out never lunges.
        if (!lunging)
        {
            if (distance <= Plugin.HuntRange.Value)
            {
                _seenFor += dt;
            }
            else
            {
                _seenFor = 0f;
            }

            if (_seenFor >= 1.5f)
            {
                // Close enough to count as having drawn it in.
                Enter(Hunting);
            }
        }
    }

    // --- The grab, from the host. ---

    private void GrabPlayer(PlayerControllerB player)
    {
        if (Plugin.VerboseLog.Value)
        {
            Plugin.Log.LogInfo($"Lamplighter: grabs {player.playerUsername}.");
        }

        // Only the light it chased is drained; anyone else who walks into it keeps theirs.
        GrabbableObject lit = player == _targetHolder ? _target : null;
        // Bumps are ignored for 5.5 s, the 2.5 s grab plus 3 s.
        _noBumpUntil = Time.time + GrabTime + 3f;
        Enter(Grab);
        agent.speed = 0;
        // Setting the destination to its own position stops the agent where it stands.
        SetDestinationToPosition(transform.position);

        // Everyone plays it; the victim takes the hit on their own machine.
        Net.Grab(NetworkObjectId, (int)player.playerClientId);

        // And the torch on them goes out, a moment in.
        if (lit != null && lit.NetworkObject != null)
        {
            // The drain lands 1.2 s after the grab and is applied in DoAIInterval.
            _drainId = lit.NetworkObjectId;
            _drainAt = Time.time + 1.2f;
        }

        // Clearing the target means Grab returns to Feeding without chasing the same light again.
        _target = null;
        _targetHolder = null;
    }

    private void GrabItem(GrabbableObject item)
    {
        if (Plugin.VerboseLog.Value)
        {
            Plugin.Log.LogInfo($"Lamplighter: drinks the dropped {item.itemProperties?.itemName}.");
        }

        Enter(Grab);
        agent.speed = 0;
        SetDestinationToPosition(transform.position);
        // Index -1 means no victim, so OnGrab reaches 1.2 m ahead instead. The look is forced past
        // the rate limit.
        Net.Grab(NetworkObjectId, -1);
        SendLook(LookBody, item.transform.position, true);

        if (item.NetworkObject != null)
        {
            _drainId = item.NetworkObjectId;
            _drainAt = Time.time + 1.2f;
        }

        _target = null;
        _targetHolder = null;
    }

    internal void HostBumped(ulong clientId)
    {
        // Bumps are ignored while dead, stunned, mid-grab, still coming out of the vent, or inside
        // the post-grab grace.
        if (isEnemyDead || stunNormalizedTimer > 0f || currentBehaviourStateIndex == Grab
            || !ventAnimationFinished || Time.time < _noBumpUntil)
        {
            return;
        }

        // The reported client is matched to a controlled player. That player must be alive and no
        // more than 2.6 m away, a wider margin than GrabReach.
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts
            .FirstOrDefault(x => x != null && x.isPlayerControlled && x.actualClientId == clientId);
        if (player == null || player.isPlayerDead
            || Vector3.Distance(player.transform.position, transform.position) > 2.6f)
        {
            return;
        }

        GrabPlayer(player);
    }

    // --- Client side: rate-limited look / drink / grab updates. ---

    private void SendLook(byte mode, Vector3 target, bool force = false)
    {
        // A repeat of the same mode within 0.2 s of the last send only moves the local target. A
        // new mode or force sends at once, so each mode sends at most once per 0.2 s.
        if (!force && Time.time < _nextLook && mode == _lookMode)
        {
            // Same thing, different point: track it locally.
            SetLook(mode, target);
            return;
        }

        _nextLook = Time.time + 0.2f;
        Net.Look(NetworkObjectId, mode, target);
        SetLook(mode, target);
    }

    /// <summary>
    /// Only stores the look; LateUpdate reads it for facing and the pose.
    /// </summary>
    internal void SetLook(byte mode, Vector3 target)
    {
        _lookMode = mode;
        _lookTarget = target;
    }

    /// <summary>A lamp nearby is being drunk, or has been. Everyone hears of it;
    /// only the host decides anything.</summary>
    internal void OnLampEvent(Vector3 pos, bool drunk)
    {
        // Only lamp events within 7 m of this creature count. "Not drunk" starts a 2.4 s drink
        // animation aimed at the lamp; "drunk" ends it with a flare of 1.
        if (Vector3.Distance(pos, transform.position) > 7f)
        {
            return;
        }

        if (!drunk)
        {
            _drinkVisual = 0f;
            _reach = pos;
            Play(creatureVoice, "drink", 1f);
        }
        else
        {
            _drinkVisual = -1f;
            _flare = 1f;
        }
    }

    internal void OnGrab(int playerIndex)
    {
        _grabVisual = 0f;
        // Out-of-range indices, including -1, give no victim. A victim is reached at chest height,
        // 1.3 m up, which Update keeps following.
        _grabVictim = playerIndex >= 0 && playerIndex < StartOfRound.Instance.allPlayerScripts.Length
            ? StartOfRound.Instance.allPlayerScripts[playerIndex] : null;
        _reach = _grabVictim != null
            ? _grabVictim.transform.position + Vector3.up * 1.3f
            : transform.position + _model.forward * 1.2f;
        StartCoroutine(GrabSounds());

        PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
        // Only the victim's own machine runs the damage.
        if (_grabVictim != null && _grabVictim == me && !me.isPlayerDead)
        {
            StartCoroutine(GrabLocal(me));
        }
    }

    private IEnumerator GrabSounds()
    {
        // The kill sound comes at 0.85 s, just before GrabLocal hits at 0.9 s.
        yield return new WaitForSeconds(0.9f - 0.05f);
        if (isEnemyDead)
        {
            yield break;
        }

        Play(creatureVoice, "kill", 1f);
        // A flare of 1.6 makes the ember burn 2.6 times brighter; it fades at 0.8 a second, gone in
        // two seconds.
        _flare = 1.6f;

        // The hum is muted for 1.1 s around the kill, then set back to its configured level.
        if (_hum != null)
        {
            _hum.volume = 0f;
        }

        yield return new WaitForSeconds(1.1f);
        if (_hum != null && !isEnemyDead)
        {
            _hum.volume = 0.8f * Mathf.Clamp01(Plugin.HumVolume.Value);
        }
    }

    private IEnumerator GrabLocal(PlayerControllerB me)
    {
        me.JumpToFearLevel(1f);

        // The hit is called off if, during the 0.9 s wind-up, the player dies, the creature dies
        // or it is stunned.
        float t = 0f;
        while (t < 0.9f)
        {
            if (me.isPlayerDead || isEnemyDead || stunNormalizedTimer > 0f)
            {
                yield break;
            }

            t += Time.deltaTime;
            yield return null;
        }

        // Net.GrabKills picks between a kill and 60 strangulation damage.
        if (Net.GrabKills)
        {
            me.KillPlayer(Vector3.up * 3f + _model.forward * 2f, true, CauseOfDeath.Strangulation, 0);
        }
        else
        {
            me.DamagePlayer(60, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Strangulation);
        }
    }

    /// <summary>Walking into it is what gets you noticed.</summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        // Reports no more than one bump per second per creature, and none while dead, stunned or
        // grabbing.
        if (isEnemyDead || stunNormalizedTimer > 0f || currentBehaviourStateIndex == Grab
            || Time.time - _bumpSent < 1f)
        {
            return;
        }

        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
        if (player == null)
        {
            return;
        }

        // Tell the host; it decides whether this one gets taken. Collisions are
        // reported on whoever's client noticed, which isn't always the host.
        _bumpSent = Time.time;
        Net.Bump(NetworkObjectId);
    }

    /// <summary>People shoot at it. Why not.</summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead)
        {
            return;
        }

        Play(creatureVoice, "hit", 1f);

        // Only a killable one takes damage.
        if (!enemyType.canDie)
        {
            return;
        }

        // HP drops on every machine that runs this, but only the owner kills, flinches or
        // retargets. With 3 HP, three hits of force 1 kill it.
        enemyHP -= force;
        if (!IsOwner)
        {
            // Only the owner decides what the damage does.
            return;
        }

        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
            return;
        }

        // After a 0.6 s flinch it goes to Lost at the shooter's position, unless it is grabbing or
        // dazzled.
        _flinch = 0.6f;
        CancelDrink();
        if (playerWhoHit != null && currentBehaviourStateIndex != Grab
            && currentBehaviourStateIndex != Dazzled)
        {
            _lastSeen = playerWhoHit.transform.position;
            _target = null;
            Enter(Lost);
        }
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f,
        PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);

        // The flashbang is supposed to work, so it stays out longer than a
        // touch of a stun stick does.
        if (setToStunned && FlashPatch.InFlash && stunNormalizedTimer > 0f)
        {
            // The timer becomes at least DazzleSeconds / stunTimeMultiplier; 6 and 2 give 3. The
            // 0.01 floor prevents division by zero.
            stunNormalizedTimer = Mathf.Max(stunNormalizedTimer,
                Plugin.DazzleSeconds.Value / Mathf.Max(0.01f, enemyType.stunTimeMultiplier));
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        if (_hum != null)
        {
            _hum.Stop();
        }

        // Only the owner with an enabled agent touches its speed.
        if (agent != null && agent.enabled && IsOwner)
        {
            agent.speed = 0;
        }

        Plugin.Log.LogInfo("Lamplighter: killed.");
    }

    // --- The creature, every frame. ---------------------------------------

    public override void Update()
    {
        base.Update();
        if (_pose == null)
        {
            return;
        }

        float dt = Time.deltaTime;

        // Its own movement, from where it is.
        Vector3 p = transform.position;
        // The 0.0001 floor stops a zero-length frame from dividing by zero, and the y part is
        // dropped so only ground speed counts.
        Vector3 v = (p - _lastPos) / Mathf.Max(dt, 0.0001f);
        v.y = 0f;
        _lastPos = p;
        // At 60 fps the factor 1 - exp(-8 dt) is about 0.125, so the smoothed values close an
        // eighth of the gap each frame. Speed is capped at 9 so a jump in position can't spike it.
        _vel = Vector3.Lerp(_vel, v, 1f - Mathf.Exp(-8f * dt));
        _speed = Mathf.Lerp(_speed, Mathf.Min(v.magnitude, 9f), 1f - Mathf.Exp(-8f * dt));

        int state = currentBehaviourStateIndex;
        // The state is replicated, so each machine plays the state sounds once when it sees a
        // change.
        if (state != _shownState)
        {
            OnStateShown(_shownState, state);
        }

        if (_drinkVisual >= 0)
        {
            _drinkVisual += dt;
            if (_drinkVisual > 2.4f)
            {
                _drinkVisual = -1;
            }
        }

        // The reach follows a living victim and stops when the victim dies. The visual ends after
        // GrabTime.
        if (_grabVisual >= 0)
        {
            _grabVisual += dt;
            if (_grabVictim != null && !_grabVictim.isPlayerDead)
            {
                _reach = _grabVictim.transform.position + Vector3.up * 1.3f;
            }

            if (_grabVisual > GrabTime)
            {
                _grabVisual = -1;
            }
        }

        _flare = Mathf.MoveTowards(_flare, 0f, dt * 0.8f);
        ApplyGlow();
    }

    /// <summary>Runs after root motion and the animator, so we override them.</summary>
    private void LateUpdate()
    {
        if (_pose == null || _model == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        int state = currentBehaviourStateIndex;

        Pose.Act act;
        // Order matters: death, then stun, grab, drink, the chase states, and last of all walk or
        // idle at a speed threshold of 0.25.
        if (isEnemyDead)
        {
            act = Pose.Act.Dead;
        }
        else if (stunNormalizedTimer > 0f || state == Dazzled)
        {
            act = Pose.Act.Dazzled;
        }
        else if (_grabVisual >= 0 || state == Grab)
        {
            act = Pose.Act.Grab;
        }
        else if (_drinkVisual >= 0)
        {
            act = Pose.Act.Drink;
        }
        else if (state == Hunting)
        {
            act = Pose.Act.Lunge;
        }
        else if (state == Drawn)
        {
            act = Pose.Act.Stalk;
        }
        else if (state == Lost)
        {
            act = Pose.Act.Lost;
        }
        else
        {
            act = _speed > 0.25f ? Pose.Act.Walk : Pose.Act.Idle;
        }

        // The action time restarts whenever the chosen act differs from the one Pose had last
        // frame.
        if (act != _pose.Action)
        {
            _actionTime = 0f;
        }

        _actionTime += dt;

        // What it is facing: its actual goal while moving, whatever it's
        // looking at when it's stopped.
        Vector3 face = Vector3.zero;
        // Grab and Drink face _reach. Otherwise it faces the look target when slow, or its
        // velocity when moving. Flat vectors under 0.1 m long leave the yaw unchanged.
        if (act == Pose.Act.Grab || act == Pose.Act.Drink)
        {
            face = _reach - transform.position;
        }
        else if (_lookMode != LookNone && _speed < 1f)
        {
            face = _lookTarget - transform.position;
        }
        else if (_speed > 0.3f)
        {
            face = _vel;
        }

        face.y = 0;
        if (!isEnemyDead && face.sqrMagnitude > 0.01f)
        {
            // Turns at 220 degrees a second, so a half turn takes about 0.8 s.
            _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(face).eulerAngles.y, 220f * dt);
        }

        _model.rotation = Quaternion.Euler(0f, _yaw, 0f);

        _pose.Action = act;
        _pose.ActionTime = _actionTime;
        _pose.Speed = _speed;
        _pose.HasLook = _lookMode != LookNone;
        _pose.Look = _lookTarget;
        _pose.Reach = _reach;
        _pose.Stoop = Mathf.Lerp(_pose.Stoop, StoopFor(), 1f - Mathf.Exp(-3f * dt));
        _pose.Tick(dt);
    }

    /// <summary>
    /// Cached ceiling height above its feet; 10 means none was found.
    /// </summary>
    private float _ceiling = 10f;
    private float _ceilingCheck;

    private float StoopFor()
    {
        // Every 0.3 s a ray is cast up to 4 m from 1 m above the feet, so a hit gives a ceiling
        // height between 1 and 5 m.
        if (Time.time >= _ceilingCheck)
        {
            _ceilingCheck = Time.time + 0.3f;
            Vector3 head = transform.position + Vector3.up * 1.0f;
            _ceiling = Physics.Raycast(head, Vector3.up, out RaycastHit hit, 4f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                    ? hit.distance + 1.0f
                    : 10f;
        }

        // A ceiling at 3.1 m or higher gives no stoop, 2.4 m or lower a full stoop, and 2.75 m
        // gives 0.5.
        return Mathf.Clamp01((3.1f - _ceiling) / 0.7f);
    }

    private void OnStateShown(int from, int to)
    {
        _shownState = to;

        switch (to)
        {
            case Drawn:
                // The notice sound plays only from Feeding, Lost or the first frame; the lost
                // sound only comes after a chase.
                if (from == Feeding || from == Lost || from == -1)
                {
                    Play(creatureVoice, "notice", 1f);
                }

                break;

            case Hunting:
                Play(creatureVoice, "lunge", 1f);
                break;

            case Lost:
                if (from == Drawn || from == Hunting)
                {
                    Play(creatureVoice, "lost", 0.9f);
                }

                break;

            case Dazzled:
                Play(creatureVoice, "dazzled", 1f);
                break;
        }

        // Leaving Grab clears any grab visual still running.
        if (to != Grab)
        {
            _grabVisual = -1;
        }
    }

    /// <summary>One plant of the foot, done by the animation at the moment it lands.</summary>
    private void OnStep()
    {
        if (creatureSFX == null)
        {
            return;
        }

        AudioClip clip = Assets.Sound("step", _rng);
        if (clip != null)
        {
            creatureSFX.PlayOneShot(clip, UnityEngine.Random.Range(0.55f, 0.8f));
        }

        // A footstep plays on every foot plant, with a 45% chance of an added tink.
        if (_rng.NextDouble() < 0.45)
        {
            AudioClip tink = Assets.Sound("tink", _rng);
            if (tink != null)
            {
                creatureSFX.PlayOneShot(tink, UnityEngine.Random.Range(0.3f, 0.55f));
            }
        }
    }

    /// <summary>Plays a sound and passes it on to any walkie-talkie in range.</summary>
    private void Play(AudioSource src, string word, float vol)
    {
        // A missing source or clip is skipped silently, so walkie-talkies get nothing either.
        if (src == null)
        {
            return;
        }

        AudioClip clip = Assets.Sound(word, _rng);
        if (clip == null)
        {
            return;
        }

        src.PlayOneShot(clip, vol);
        WalkieTalkie.TransmitOneShotAudio(src, clip, vol);
    }

    private void ApplyGlow()
    {
        // Each drunk lamp brightens it, up to full at 20. With 10 drunk, dark is 0.5 and ember is
        // 0.59, giving a light intensity of 591. A flare of 1.6 raises ember to 1.534 and the
        // intensity to about 1441.
        float dark = Mathf.Clamp01(Lamps.DrunkCount / 20f);
        float ember = isEnemyDead ? 0f : (0.18f + 0.82f * dark) * (1f + _flare);

        if (_emberMat != null)
        {
            _emberMat.SetColor("_EmissiveColor", _emberColor * ember);
        }

        if (_bodyMat != null)
        {
            // The body brightens more slowly with flare. With dark 0.5 and a flare of 1.6 its
            // factor is 1.375, and it is 0 once dead.
            _bodyMat.SetColor("_EmissiveColor",
                _bodyColor * (isEnemyDead ? 0f : 0.15f + 0.85f * dark + _flare * 0.5f));
        }

        if (_emberHd != null)
        {
            _emberHd.intensity = 60f + 900f * ember;
        }
    }
}
