// Stand-in for the game's items (global namespace) and its player controller (GameNetcodeStuff).
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool requiresBattery;
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool isBeingUsed, isHeld, isPocketed, deactivated, isInFactory = true;
    public PlayerControllerB playerHeldBy;

    public virtual void UseUpBatteries() { }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public int flashlightInterferenceLevel;
    public AudioSource flashlightAudio;
    public AudioClip flashlightFlicker;

    /// <summary>A flat battery switches the bulb off.</summary>
    public override void UseUpBatteries()
    {
        isBeingUsed = false;
        if (flashlightBulb != null) flashlightBulb.enabled = false;
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;
}

public class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;

    /// <summary>Plays a sound on each walkie-talkie in use within its reach of the source.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (var w in UnityEngine.Object.FindObjectsOfType<WalkieTalkie>().Where(w => w.isBeingUsed && w.thisAudio != null))
            if (Vector3.Distance(w.transform.position, audioSource.transform.position) < audioSource.maxDistance)
                w.thisAudio.PlayOneShot(clip, vol);
    }
}

public class StunGrenadeItem : GrabbableObject
{
    /// <summary>Stuns every live enemy within its radius for enemyStunTime.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime,
        float flashSeverityDistanceRollOff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null,
        PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, explosionPosition) < 12f)
                enemy.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public Light helmetLight;
        public AudioSource movementAudio;
        public bool isPlayerDead, isPlayerControlled = true, isInsideFactory;
        public string playerUsername = "Player";
        public ulong playerClientId, actualClientId;
        public int health = 100;
        public float fearLevel;

        /// <summary>
        /// In this stub no body is spawned whatever spawnBody says, and the death is not sent over
        /// the network; only the flags, health and a console line change.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            Console.WriteLine($"[Game] {playerUsername} was killed ({causeOfDeath}).");
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Console.WriteLine($"[Game] {playerUsername} took {damageNumber} damage ({health} left).");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel) fearLevel = targetFearLevel;
        }
    }
}
