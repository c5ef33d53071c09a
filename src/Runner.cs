namespace Lamplighter;

using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// The always-on half of the mod: per-frame housekeeping on its own object, plus the spawn, stun and state helpers.
/// </summary>
internal class Runner : MonoBehaviour
{
    private float _nextCheck;

    private void Awake()
    {
        gameObject.AddComponent<Interference>();
    }

    private void Update()
    {
        // Once a second: registering with the network and pruning the registry do not need to be a per-frame job.
        if (Time.unscaledTime >= _nextCheck)
        {
            _nextCheck = Time.unscaledTime + 1f;

            if (StartOfRound.Instance != null)
            {
                Net.Register();
            }

            // Destroyed Unity objects compare equal to null, so despawned ones are pruned here.
            LamplighterAI.All.RemoveAll(a => a == null);
        }

        Lamps.Tick();
    }

    /// <summary>What stops a spawn, or null when one can go out.</summary>
    internal static string SpawnUnavailable()
    {
        var sor = StartOfRound.Instance;

        // The test order sets the message: a missing round or an unlanded ship reports "land
        // first" before a missing type.
        return RoundManager.Instance == null || sor == null || sor.inShipPhase || !sor.shipHasLanded
            ? "land first"
            : Prefab.Type == null ? "Lamplighter not built"
            : null;
    }

    /// <summary>
    /// Stuns every living Lamplighter for the dazzle time, and returns how many it stunned.
    /// </summary>
    internal static int StunAll()
    {
        int n = 0;
        foreach (var ai in LamplighterAI.All)
        {
            if (ai != null && !ai.isEnemyDead)
            {
                ai.SetEnemyStunned(true, Plugin.DazzleSeconds.Value);
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Spawns one a short way straight ahead of a player, on the floor. Ahead rather than around, so a test can rely
    /// on seeing it; projected onto the floor so a player looking at the ceiling is not spawned into it.
    /// </summary>
    internal static bool Spawn(PlayerControllerB player, float ahead)
    {
        var round = RoundManager.Instance;
        var sor = StartOfRound.Instance;

        if (round == null || sor == null || sor.inShipPhase || !sor.shipHasLanded || Prefab.Type == null)
        {
            Plugin.Log.LogWarning("Lamplighter spawn: land first.");

            return false;
        }

        // Flattened so a player looking up or down still gives a level direction; looking straight
        // up or down leaves a zero vector and spawns on the player.
        var fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        var pos = round.GetNavMeshPosition(player.transform.position + fwd * ahead, default, 4f);

        if (!round.GotNavMeshPositionResult)
        {
            // Shown as a tip as well as logged, so a failed spawn is not silent.
            Plugin.Log.LogWarning($"Lamplighter spawn: no floor {ahead} m ahead.");
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip(
                    "Lamplighter", $"No floor {ahead} m ahead. Face open floor and try again.", false, false, "LC_Tip1");
            }

            return false;
        }

        // Faces it back toward the player, so it is seen head-on.
        round.SpawnEnemyGameObject(pos, Quaternion.LookRotation(-fwd).eulerAngles.y, -1, Prefab.Type);
        Plugin.Log.LogInfo($"Lamplighter: spawned at {pos}.");

        return true;
    }

    /// <summary>Logs how many are alive, the lamp totals, and each one's state.</summary>
    internal static void LogState()
    {
        Plugin.Log.LogInfo(
            $"Lamplighter: {LamplighterAI.All.Count} alive; lamps {Lamps.AllLamps.Count}, " +
            $"drunk {Lamps.DrunkCount}, dark {Lamps.DarkFraction:P0}.");

        foreach (var ai in LamplighterAI.All.Where(x => x != null))
        {
            Plugin.Log.LogInfo(
                $"  at {ai.transform.position}, state {ai.currentBehaviourStateIndex}, " +
                $"hp {ai.enemyHP}, stun {ai.stunNormalizedTimer:F1}, dead {ai.isEnemyDead}.");
        }
    }
}
