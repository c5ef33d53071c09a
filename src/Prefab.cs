/*
 * Builds the enemy at runtime and registers it with LethalLib. BuildAndRegister puts the loaded
 * model under a fresh network prefab and adds a nav agent, two 3D audio sources, the AI, a trigger
 * collider that passes contacts to the AI, and a scan node. It then creates the EnemyType and
 * terminal entry and registers them with rarities parsed from the config string. Type and Root are
 * set only when all of that succeeds, and UpdateCurve does nothing until Type is set. After that,
 * UpdateCurve rescales the spawn curve to the current moon's hour count. FindDeep is the name
 * search used here for the eye bone and by Pose for the whole rig.
 */
namespace Lamplighter;

using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Builds the enemy and registers it: one network prefab with the model from the AssetBundle, a nav agent, audio,
/// a hit trigger and a scan node, one EnemyType, and the terminal entry.
/// </summary>
internal static class Prefab
{
    /// <summary>
    /// One name shared by the network prefab, the EnemyType, the scan node header and the terminal
    /// entry.
    /// </summary>
    internal const string EnemyName = "Lamplighter";
    /// <summary>
    /// Applied to the instantiated model only; the agent, the collider and the scan node hang off
    /// the unscaled root, so their sizes are in plain metres.
    /// </summary>
    internal const float ModelScale = 0.94f;

    /// <summary>
    /// Stays null until a build fully succeeds; Runner and UpdateCurve treat null as not built.
    /// </summary>
    internal static EnemyType Type { get; private set; }
    internal static GameObject Root { get; private set; }

    // The moon names LethalLib has its own level type for. Anything else goes in the named-moon rarities, which
    // LethalLib matches by exact name.
    private static readonly Dictionary<string, LethalLib.Modules.Levels.LevelTypes> Vanilla =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Experimentation", LethalLib.Modules.Levels.LevelTypes.ExperimentationLevel },
            { "Assurance",       LethalLib.Modules.Levels.LevelTypes.AssuranceLevel },
            { "Vow",             LethalLib.Modules.Levels.LevelTypes.VowLevel },
            { "Offense",         LethalLib.Modules.Levels.LevelTypes.OffenseLevel },
            { "March",           LethalLib.Modules.Levels.LevelTypes.MarchLevel },
            { "Adamance",        LethalLib.Modules.Levels.LevelTypes.AdamanceLevel },
            { "Rend",            LethalLib.Modules.Levels.LevelTypes.RendLevel },
            { "Dine",            LethalLib.Modules.Levels.LevelTypes.DineLevel },
            { "Titan",           LethalLib.Modules.Levels.LevelTypes.TitanLevel },
            { "Artifice",        LethalLib.Modules.Levels.LevelTypes.ArtificeLevel },
            { "Embrion",         LethalLib.Modules.Levels.LevelTypes.EmbrionLevel },
            { "Modded",          LethalLib.Modules.Levels.LevelTypes.Modded },
        };

    internal static void BuildAndRegister()
    {
        // Without a model nothing is created and Type stays null, so later spawn requests report
        // the monster as not built.
        if (Assets.Model == null)
        {
            Plugin.Log.LogError("Lamplighter: no model, so no monster.");

            return;
        }

        // Any exception below is logged instead of thrown, and because Type and Root are assigned
        // at the very end, a failure part way leaves both null.
        try
        {
            var root = NetworkPrefabs.CreateNetworkPrefab(EnemyName);
            int enemyLayer = Layer("Enemies", 19);
            root.layer = enemyLayer;

            // The visible model, all of it on the enemy layer.
            var model = Object.Instantiate(Assets.Model, root.transform, false);
            model.name = "Model";
            model.transform.localScale = Vector3.one * ModelScale;

            // The true argument includes inactive children, so every part of the model, hidden or
            // not, ends up on the enemy layer.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = enemyLayer;
            }

            // The nav agent: a person-sized capsule.
            var agent = root.AddComponent<NavMeshAgent>();
            agent.agentTypeID = 0;
            agent.radius = 0.45f;
            agent.height = 2.3f;
            agent.baseOffset = 0f;
            agent.speed = 2.5f;
            agent.acceleration = 14f;
            agent.angularSpeed = 260f;
            agent.stoppingDistance = 0.2f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

            // Both are fully 3D with linear falloff: full volume within 2 m, silent at 22 m for
            // the voice and 16 m for the steps.
            var voice = AddSource(root, 22f);
            var steps = AddSource(root, 16f);

            var ai = root.AddComponent<LamplighterAI>();
            ai.creatureVoice = voice;
            ai.creatureSFX = steps;
            ai.dieSFX = Assets.Sound("die");
            // Falls back to the model's root when the rig has no bone named Head.
            ai.eye = FindDeep(model.transform, "Head") ?? model.transform;
            // Clamped so a config value of 0 or below still gives 1 HP.
            ai.enemyHP = Mathf.Max(1, Plugin.HP.Value);
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.35f;
            ai.syncMovementSpeed = 0.22f;
            ai.exitVentAnimationTime = 1.2f;

            // Behaviour state names; the AI keeps its own state.
            ai.enemyBehaviourStates = new EnemyBehaviourState[6];
            // A name's position here is its slot in enemyBehaviourStates, and the six names fill
            // exactly the six slots allocated above.
            var names = new[] { "Feeding", "Drawn", "Hunting", "Grab", "Lost", "Dazzled" };
            for (int i = 0; i < names.Length; i++)
            {
                ai.enemyBehaviourStates[i] = new EnemyBehaviourState { name = names[i], parameterString = "" };
            }

            // Hitting a player: a kinematic trigger tagged Enemy, whose contacts reach the AI through
            // EnemyAICollisionDetect.
            var col = new GameObject("Collision");
            col.transform.SetParent(root.transform, false);
            col.layer = enemyLayer;
            col.tag = "Enemy";
            var capsule = col.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            // With height 2.5 and the centre at 1.25, the capsule spans from the root's floor
            // level up to 2.5 m, pushed 0.15 m forward.
            capsule.center = new Vector3(0f, 1.25f, 0.15f);
            capsule.radius = 0.5f;
            capsule.height = 2.5f;
            var body = col.AddComponent<Rigidbody>();
            // A trigger needs a rigidbody on one side to report contacts; kinematic and without
            // gravity, this one follows the root and is never moved by physics.
            body.isKinematic = true;
            body.useGravity = false;
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            // The scan node, at head height.
            var scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(root.transform, false);
            // Placed 2.2 m up and 0.2 m forward, inside the top of the hit capsule.
            scanNode.transform.localPosition = new Vector3(0f, 2.2f, 0.2f);
            scanNode.layer = Layer("ScanNode", 22);
            var box = scanNode.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.6f, 0.6f, 0.6f);
            var node = scanNode.AddComponent<ScanNodeProperties>();
            node.headerText = EnemyName;
            node.subText = "Turn your light off.";
            node.nodeType = 1;
            node.maxRange = 30;
            node.minRange = 1;
            node.requiresLineOfSight = true;
            node.creatureScanID = -1;

            // The type.
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "LamplighterType";
            type.enemyName = EnemyName;
            type.enemyPrefab = root;
            type.PowerLevel = Plugin.PowerLevel.Value;
            // Clamped to at least 1, like the HP.
            type.MaxCount = Mathf.Max(1, Plugin.MaxCount.Value);
            // A default hour count until the first level load, when UpdateCurve rebuilds the curve
            // from the moon's own.
            type.probabilityCurve = Curve(numberOfHours: 18);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            type.useNumberSpawnedFalloff = false;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.canBeStunned = true;
            // Whether it can be killed comes from the config; HP is set either way.
            type.canDie = Plugin.Killable.Value;
            type.canBeDestroyed = true;
            type.destroyOnDeath = false;
            type.stunTimeMultiplier = 1f;
            type.doorSpeedMultiplier = 0.8f;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.NoLimit;
            type.EnemySize = EnemySize.Medium;
            type.pushPlayerForce = 0.16f;
            type.pushPlayerDistance = 1.2f;
            type.loudnessMultiplier = 1f;
            type.hitBodySFX = Assets.Sound("hit");
            type.stunSFX = Assets.Sound("dazzled");
            type.deathSFX = Assets.Sound("die");
            type.miscAnimations = System.Array.Empty<MiscAnimation>();
            type.audioClips = System.Array.Empty<AudioClip>();
            ai.enemyType = type;

            // The terminal bestiary entry.
            var file = ScriptableObject.CreateInstance<TerminalNode>();
            file.name = "LamplighterFile";
            file.creatureName = EnemyName;
            file.clearPreviousText = true;
            file.maxCharactersToType = 35;
            file.displayText =
                "LAMPLIGHTER\n\n" +
                "Sigurd's danger level: 70%\n\n" +
                "A stooped, soot-black figure about three metres tall, with a lamp's glass chimney where a head " +
                "should be. It walks the halls drinking the ceiling lamps one by one, and they stay dark. The ember " +
                "in its glass burns brighter with every lamp it takes.\n\n" +
                "It cannot see people, only light. It goes for the brightest light it can see, held or dropped, and " +
                "flashlights flicker and die near it. Turn your light off and walk away; it gives up after a few " +
                "seconds. A lit flashlight thrown down a hall will lead it off. Stun grenades dazzle it, and the " +
                "breaker brings its lamps back.\n\n" +
                "Sigurd's note: if your light starts flickering, it's already looking at you.\n\n";

            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = "LamplighterKeyword";
            // The word typed at the terminal, which resolves to the file node above.
            keyword.word = "lamplighter";
            keyword.isVerb = false;
            keyword.specialKeywordResult = file;

            // Vanilla moons go in by level type and anything else by moon name, with malformed
            // entries already dropped.
            ParseRarities(Plugin.SpawnRarity.Value, out var vanilla, out var custom);
            Enemies.RegisterEnemy(type, Enemies.SpawnType.Default, vanilla, custom, file, keyword);

            // Only reached once registration has returned, so a non-null Type means the enemy is
            // registered.
            Type = type;
            Root = root;
            Plugin.Log.LogInfo($"Lamplighter: enemy registered ({vanilla.Count} vanilla rarities, {custom.Count} named moons).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Lamplighter: building the monster failed: {e}");
        }
    }

    // ----- the probability curve: zero until EarliestHour, then a step up that keeps rising ------------------------
    internal static AnimationCurve Curve(int numberOfHours)
    {
        // Turns the earliest hour into a fraction of the day: with EarliestHour 10 on an 18-hour
        // moon, frac = (10 − 6) / 18 ≈ 0.22. Hours at or before 6 give 0, and hours past the day's
        // end give 1. Max(1, …) keeps a zero hour count from dividing by zero.
        float frac = Mathf.Clamp01((Plugin.EarliestHour.Value - 6f) / Mathf.Max(1, numberOfHours));

        // Flat zero up to frac, then a jump to 0.6 within the next 0.01 and a rise to 1.5 at the
        // day's end. The zero tangents flatten the curve at each key, and Min keeps the step key
        // inside the 0 to 1 range.
        return new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 0f),
            new Keyframe(frac, 0f, 0f, 0f),
            new Keyframe(Mathf.Min(1f, frac + 0.01f), 0.6f, 0f, 0f),
            new Keyframe(1f, 1.5f, 0f, 0f));
    }

    /// <summary>The hour count changes per moon, so the curve is rebuilt at each load.</summary>
    internal static void UpdateCurve()
    {
        var tod = TimeOfDay.Instance;

        // Before a successful build, or when no TimeOfDay exists yet, the current curve is left as
        // it is.
        if (Type == null || tod == null)
        {
            return;
        }

        // The patch calls this before each RoundManager.LoadNewLevel, rebuilding from whatever
        // hour count TimeOfDay holds at that moment.
        Type.probabilityCurve = Curve(tod.numberOfHours);
    }

    /// <summary>
    /// "Experimentation:14, PaperCo:9". Anything that is not a vanilla moon name is taken as a custom moon's name.
    /// Malformed entries are dropped silently, since a typo here should never take the monster down.
    /// </summary>
    internal static void ParseRarities(
        string s,
        out Dictionary<LethalLib.Modules.Levels.LevelTypes, int> vanilla,
        out Dictionary<string, int> custom)
    {
        // Both dictionaries are always returned, empty when nothing parses, so the caller can
        // count and register them without null checks.
        vanilla = new Dictionary<LethalLib.Modules.Levels.LevelTypes, int>();
        custom = new Dictionary<string, int>();

        // A null string becomes empty, and its single empty part is dropped like any malformed
        // entry.
        foreach (var part in (s ?? "").Split(','))
        {
            var kv = part.Split(':');

            // Needs exactly one colon and a whole number of 0 or more: "Vow:x", "Vow:-3" and
            // "a:b:c" are skipped, while "Vow:0" is kept.
            if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int v) || v < 0)
            {
                continue;
            }

            string key = kv[0].Trim();

            // ":5" has a number but no name, so it is skipped too.
            if (key.Length == 0)
            {
                continue;
            }

            // Vanilla names match ignoring case, so "vow" and "Vow" reach the same level type;
            // custom names are stored as typed.
            if (Vanilla.TryGetValue(key, out var lt))
            {
                // Assigning by index means a repeated moon keeps its last value: "Vow:5, Vow:20"
                // gives Vow 20.
                vanilla[lt] = v;
            }
            else
            {
                custom[key] = v;
            }
        }
    }

    private static AudioSource AddSource(GameObject go, float range)
    {
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        // Fully positional sound; with linear rolloff it stays at full volume within minDistance
        // and fades to silence at maxDistance.
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 2f;
        a.maxDistance = range;
        // Doppler is off, so a moving enemy does not shift the pitch.
        a.dopplerLevel = 0f;

        return a;
    }

    private static int Layer(string name, int fallback)
    {
        // NameToLayer gives -1 for an unknown name, and the fallback index is used in that case.
        int i = LayerMask.NameToLayer(name);

        return i < 0 ? fallback : i;
    }

    /// <summary>Depth-first search of the hierarchy under t, t included, for a transform of that name.</summary>
    internal static Transform FindDeep(Transform t, string name)
    {
        // Checks the node itself before its children, so when names repeat, the first match in
        // depth-first child order wins.
        if (t.name == name)
        {
            return t;
        }

        foreach (Transform child in t)
        {
            var found = FindDeep(child, name);

            if (found != null)
            {
                return found;
            }
        }

        // Null when nothing matches; Pose relies on that to mark an incomplete rig as invalid.
        return null;
    }
}
