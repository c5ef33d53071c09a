// Stand-in for the game's own classes (global namespace): the round, its managers, enemies and their types,
// items, and the terminal's entries. Singletons set their Instance in Awake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }
public enum EnemySize { Tiny, Medium, Giant }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public bool inShipPhase = true, shipHasLanded, allPlayersDead;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    /// <summary>Includes the default layer.</summary>
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<Animator> allPoweredLightsAnimators = new();
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    public SelectableLevel currentLevel;
    public int randomSeed;

    private void Awake() => Instance = this;

    /// <summary>Gathers the Animators of the objects tagged PoweredLight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLightsList()
    {
        allPoweredLightsAnimators = GameObject.Live.Where(g => g.CompareTag("PoweredLight"))
            .Select(g => g.GetComponentInChildren<Animator>(true)).Where(a => a != null).ToList();
    }

    /// <summary>The breaker: every powered light on or off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnOnAllLights(bool on)
    {
        foreach (var a in allPoweredLightsAnimators)
            if (a != null) a.SetBool("on", on);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        this.randomSeed = randomSeed;
        currentLevel = newLevel;
        UnityEngine.Random.InitState(randomSeed);
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        navHit = navMeshHit;
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// <summary>
    /// This stub ignores enemyNumber and always reads enemyType, so a call that passes only an
    /// index fails here; in the game, a null enemyType makes it pick the enemy by that index from
    /// the current level's enemy list.
    /// </summary>
    public NetworkObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var copy = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var obj = copy.GetComponentInChildren<NetworkObject>();
        obj.Spawn(true);
        return obj;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public int numberOfHours = 18;
    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    private void Awake() => Instance = this;

    /// <summary>
    /// Prints to the console in this stub and ignores isWarning, useSave and prefsKey, while the
    /// game shows the tip on the player's HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[Tip] {headerText}: {bodyText}");
}

public class SelectableLevel : ScriptableObject
{
}

public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}

public class MiscAnimation { }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff, isOutsideEnemy, isDaytimeEnemy, canBeStunned = true, canDie = true,
        canBeDestroyed, destroyOnDeath, disableAnimatorWhenFar;
    public float stunTimeMultiplier = 1f, doorSpeedMultiplier = 1f, pushPlayerForce, pushPlayerDistance, loudnessMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public AudioClip hitBodySFX, stunSFX, deathSFX;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
}

public class AISearchRoutine
{
    public bool inProgress;
    public Vector3 startOfSearch;
    public float searchWidth = 12f;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, maxRange, minRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class TerminalNode : ScriptableObject
{
    public string displayText, creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalNode specialKeywordResult;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureVoice, creatureSFX;
    public AudioClip dieSFX;
    public Transform eye;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f, updatePositionThreshold = 1f, syncMovementSpeed = 0.22f, exitVentAnimationTime = 1f;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead, ventAnimationFinished;
    public float stunNormalizedTimer;
    public NavMeshAgent agent;
    public AISearchRoutine currentSearch;
    public Vector3 destination;
    private float _sinceInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        ventAnimationFinished = true;
    }

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f)
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / enemyType.stunTimeMultiplier);
        if (isEnemyDead || !IsOwner) return;
        _sinceInterval += Time.deltaTime;
        if (_sinceInterval < AIIntervalTime) return;
        _sinceInterval = 0f;
        DoAIInterval();
    }

    /// <summary>Roams while a search runs, then sends the agent to its destination.</summary>
    public virtual void DoAIInterval()
    {
        if (currentSearch is { inProgress: true } && Vector3.Distance(transform.position, destination) < 1f)
        {
            var s = currentSearch;
            var random = s.startOfSearch + new Vector3(UnityEngine.Random.Range(-s.searchWidth, s.searchWidth), 0f, UnityEngine.Random.Range(-s.searchWidth, s.searchWidth));
            SetDestinationToPosition(random, true);
        }
        if (agent != null && agent.enabled) agent.SetDestination(destination);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            position = RoundManager.Instance.GetNavMeshPosition(position, RoundManager.Instance.navHit, 1.75f);
            if (!RoundManager.Instance.GotNavMeshPositionResult) return false;
        }
        destination = position;
        return true;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? currentSearch ?? new AISearchRoutine();
        currentSearch.startOfSearch = startOfSearch;
        currentSearch.inProgress = true;
        destination = transform.position;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null) search.inProgress = false;
    }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType.hitBodySFX != null && creatureSFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        if (setToStunned && enemyType.stunSFX != null && creatureSFX != null) creatureSFX.PlayOneShot(enemyType.stunSFX);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
        if (destroy) Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner && !isEnemyDead) KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>The local player behind the collider, when alive and controlled.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var player = other.GetComponent<PlayerControllerB>();
        return player != null && player == GameNetworkManager.Instance?.localPlayerController
               && !player.isPlayerDead && player.isPlayerControlled ? player : null;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}
