/*
 * Checks how LamplighterAI takes hits and stuns. This covers damage, the flinch and turning on the
 * hitter, death and its fall, and the Killable menu setting. It also covers dazzling by plain
 * stuns, stun grenades and the menu's Stun all action.
 */
using System.Linq;
using Lamplighter.Example;
using ModMenu;
using UnityEngine;
using Xunit;
using static Lamplighter.LamplighterAI;

namespace Lamplighter.Tests
{
    public class HitTests : RoundTest
    {
        [Fact]
        public void HitsHurtItUntilItDies()
        {
            var ai = Spawn(new Vector3(0f, 0f, 20f));
            Host.Run(1f);
            // A hit of 1 takes it from 6 HP to 5 and turns it Lost. It stands still through the
            // 0.5 s flinch, then closes on the hitter at (4, 0, 24).
            var hitter = Host.AddPlayer(Round, "Hitter", 1, new Vector3(4f, 0f, 24f));
            ai.HitEnemy(1, hitter);
            Assert.True(Played(ai.creatureVoice, "hit"));
            Assert.Equal(5, ai.enemyHP);
            Assert.Equal(Lost, ai.currentBehaviourStateIndex);
            var at = ai.transform.position;
            Host.Run(0.5f);
            Assert.Equal(at, ai.transform.position);  // the flinch
            Host.Run(2f);
            Assert.True(Vector3.Distance(ai.transform.position, hitter.transform.position) < Vector3.Distance(at, hitter.transform.position));

            // Hips height tells standing from fallen. After the killing 5 damage the body must
            // sink over 0.6 m while the creature stays put, and no looping sound such as the hum
            // may keep playing.
            var hips = Prefab.FindDeep(ai.transform, "Hips");
            float standing = hips.position.y;
            ai.HitEnemy(5, hitter);
            Assert.True(ai.isEnemyDead);
            Assert.DoesNotContain(ai.GetComponentsInChildren<AudioSource>(), a => a.loop && a.isPlaying);
            at = ai.transform.position;
            Host.Run(2f);
            Assert.Equal(at, ai.transform.position);
            Assert.True(hips.position.y < standing - 0.6f);
            Assert.Contains("Lamplighter: killed.", Log);
        }

        [Fact]
        public void NotKillableItKeepsItsHp()
        {
            // Killable off in the menu: the next one spawned can't die, and on again, the next one can.
            MenuApi.Set("Lamplighter", "Killable", false);
            // The finally turns Killable back on even if an assert fails, so the last spawn here
            // can die.
            try
            {
                var ai = Spawn(new Vector3(0f, 0f, 20f));
                ai.HitEnemy(10, Round.Player);
                Assert.Equal(6, ai.enemyHP);
                Assert.False(ai.isEnemyDead);
                Assert.True(Played(ai.creatureVoice, "hit"));
            }
            finally { MenuApi.Set("Lamplighter", "Killable", true); }
            var next = Spawn(new Vector3(0f, 0f, 24f));
            next.HitEnemy(10, Round.Player);
            Assert.True(next.isEnemyDead);
        }

        [Fact]
        public void AStunDazzlesItAndItComesOutLost()
        {
            var ai = Spawn(new Vector3(0f, 0f, 19f));
            // Waiting for lamp 1 to flicker catches it drinking. The stun then dazzles it, the
            // drink is dropped, and no lamp counts as drunk.
            Assert.True(RunUntil(() => Round.RoundManager.allPoweredLightsAnimators[1].GetBool("Flicker"), 10f));
            ai.SetEnemyStunned(true, 2f);
            Host.Run(0.3f);
            Assert.Equal(Dazzled, ai.currentBehaviourStateIndex);
            Assert.True(Played(ai.creatureVoice, "dazzled"));
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Lost, 2f));
            Assert.Equal(0, Lamps.DrunkCount);  // the drink was dropped
        }

        [Fact]
        public void TheGrenadeDazzlesLongerThanAPlainStun()
        {
            var ai = Spawn(new Vector3(0f, 0f, 20f));
            ai.SetEnemyStunned(true, 1f);
            // A plain stun sets the timer to its own length, 1. A stun grenade raises it to 6,
            // matching the config's Dazzle seconds. FlashPatch.InFlash is left cleared, so the
            // next plain stun is back to 1.
            Assert.Equal(1f, ai.stunNormalizedTimer);
            StunGrenadeItem.StunExplosion(ai.transform.position, true, 1f, 1f);
            Assert.Equal(6f, ai.stunNormalizedTimer);
            Assert.False(FlashPatch.InFlash);
            ai.SetEnemyStunned(true, 1f);
            Assert.Equal(1f, ai.stunNormalizedTimer);
        }

        [Fact]
        public void AStunDuringTheGrabSparesTheVictim()
        {
            var ai = Spawn(new Vector3(0f, 0f, 5f));
            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Grab, 10f));
            // Stunned mid-grab, it turns Dazzled, and 2 s later the player it held is still alive.
            ai.SetEnemyStunned(true, 2f);
            Host.Run(0.5f);
            Assert.Equal(Dazzled, ai.currentBehaviourStateIndex);
            Host.Run(1.5f);
            Assert.False(Round.Player.isPlayerDead);
        }

        [Fact]
        public void StunAllFromTheMenu()
        {
            // The menu button answers in text: none alive before a spawn, one stunned after it,
            // and not in a game once there is no local player. Its stun sets the timer to 6 like
            // the grenade.
            Assert.Equal("none alive", MenuApi.Press("Lamplighter", "Stun all"));
            var ai = Spawn(new Vector3(0f, 0f, 20f));
            Assert.Equal("stunned 1 Lamplighter", MenuApi.Press("Lamplighter", "Stun all"));
            Assert.Equal(6f, ai.stunNormalizedTimer);
            GameNetworkManager.Instance.localPlayerController = null;
            Assert.Equal("not in a game", MenuApi.Press("Lamplighter", "Stun all"));
        }
    }
}
