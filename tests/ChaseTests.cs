/*
 * Drives a spawned LamplighterAI through its chase states against the round's player and lights.
 * It checks the order of states, the sounds played, the timing, and what a grab does to the victim
 * and to the light. The tests compare the state sequences States returns and give RunUntil time
 * limits, so those limits are the expected timings.
 */
using Lamplighter.Example;
using UnityEngine;
using Xunit;
using static Lamplighter.LamplighterAI;

namespace Lamplighter.Tests
{
    public class ChaseTests : RoundTest
    {
        [Fact]
        public void ALightDrawsItThenItLungesGrabsAndDrainsTheLight()
        {
            var ai = Spawn(new Vector3(0f, 0f, 10f));
            Host.Switch(Round.Flashlight, true);

            Assert.Equal(new[] { Feeding, Drawn, Hunting, Grab }, States(ai, () => ai.currentBehaviourStateIndex == Grab, 10f));
            Assert.True(Played(ai.creatureVoice, "notice") && Played(ai.creatureVoice, "lunge"));
            // After the grab the player dies within a second and the battery is emptied with the
            // flashlight switched off. Within 2 s it is back to feeding.
            Assert.True(RunUntil(() => Round.Player.isPlayerDead, 1f));
            Assert.True(RunUntil(() => Round.Flashlight.insertedBattery.empty, 0.5f));
            Assert.Equal(0f, Round.Flashlight.insertedBattery.charge);
            Assert.False(Round.Flashlight.isBeingUsed || Round.Flashlight.flashlightBulb.enabled);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Feeding, 2f));
        }

        [Fact]
        public void WithoutGrabKillsTheGrabDeals60Damage()
        {
            // With GrabKills off, the grab takes 60 health and leaves 40, but it still drains the
            // battery.
            using var setting = With(Plugin.GrabKills, false);
            var ai = Spawn(new Vector3(0f, 0f, 5f));
            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Grab, 10f));
            Host.Run(1.5f);
            Assert.False(Round.Player.isPlayerDead);
            Assert.Equal(40, Round.Player.health);
            Assert.True(Round.Flashlight.insertedBattery.empty);
        }

        [Fact]
        public void ALightThatGoesOutIsSearchedForThenGivenUp()
        {
            // Far enough away that switching the light off catches it while it is still drawn.
            var ai = Spawn(new Vector3(0f, 0f, 35f));
            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Drawn, 5f));
            Host.Switch(Round.Flashlight, false);
            // lostAt is set on the first frame Lost is seen, with 0 meaning not yet, and the run
            // stops at the first Feeding after that. Giving up must take between 4 and 9.3 s.
            float lostAt = 0f, gaveUpAt = 0f;
            var states = States(ai, () =>
            {
                if (lostAt == 0f && ai.currentBehaviourStateIndex == Lost) lostAt = Time.time;
                return lostAt > 0f && ai.currentBehaviourStateIndex == Feeding;
            }, 20f);
            gaveUpAt = Time.time;
            Assert.Equal(new[] { Drawn, Lost, Feeding }, states);
            Assert.InRange(gaveUpAt - lostAt, 4f, 9.3f);
            Assert.True(Played(ai.creatureVoice, "lost"));
        }

        [Fact]
        public void ADeadHolderCountsAsGone()
        {
            var ai = Spawn(new Vector3(0f, 0f, 30f));
            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Drawn, 5f));
            // A dead holder's light counts as gone, so it must turn Lost within 0.5 s.
            Round.Player.isPlayerDead = true;
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == Lost, 0.5f));
        }

        [Fact]
        public void ALitLightOnTheFloorIsGrabbedAndDrunk()
        {
            // A lit flashlight lies 5 m from the player. The grab takes and drains that light and
            // leaves the player alive.
            var dropped = Host.AddFlashlight(Round, "Pro-flashlight", null);
            dropped.transform.position = new Vector3(3f, 0.1f, 4f);
            Host.Switch(dropped, true);
            var ai = Spawn(new Vector3(0f, 0f, 16f));

            Assert.Equal(new[] { Feeding, Drawn, Hunting, Grab }, States(ai, () => ai.currentBehaviourStateIndex == Grab, 10f));
            Assert.True(RunUntil(() => dropped.insertedBattery.empty, 1.5f));
            Assert.False(dropped.isBeingUsed);
            Assert.False(Round.Player.isPlayerDead);
        }

        [Fact]
        public void WalkingIntoItGetsYouGrabbedUnlessItIsBusy()
        {
            using var setting = With(Plugin.GrabKills, false);
            var ai = Spawn(new Vector3(0f, 0f, 5f));
            Host.Run(1f);

            // The player keeps walking into it; each grab is counted as it starts.
            int grabs = 0, last = ai.currentBehaviourStateIndex;
            bool Grabs(int count)
            {
                Round.Player.transform.position = ai.transform.position + Vector3.right * 0.3f;
                if (ai.currentBehaviourStateIndex == Grab && last != Grab) grabs++;
                last = ai.currentBehaviourStateIndex;
                return grabs == count;
            }

            // Stunned: no grab.
            ai.SetEnemyStunned(true, 1f);
            Assert.False(RunUntil(() => Grabs(1), 0.9f));
            Assert.True(RunUntil(() => Grabs(1), 1f));
            float grabbed = Time.time;
            Assert.True(RunUntil(() => Round.Player.health == 40, 1f));

            // None during the 2.5 s grab nor in the 3 s after it.
            Assert.False(RunUntil(() => Grabs(2), grabbed + 5.4f - Time.time));
            Assert.True(RunUntil(() => Grabs(2), 0.5f));
        }
    }
}
