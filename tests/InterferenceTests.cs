/*
 * Checks how a live LamplighterAI disturbs lights by their distance from it, and that each light
 * is restored once out of range or once it is dead.
 */
using System.Collections.Generic;
using System.Linq;
using Headlamp;
using Lamplighter.Example;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    /// <summary>Default radii: flicker within 14 m, dead within 6 m.</summary>
    public class InterferenceTests : RoundTest
    {
        private LamplighterAI _ai;

        /// <summary>
        /// Spawned on first use at 30 m along z; every call in a test reuses it.
        /// </summary>
        private LamplighterAI Ai => _ai ??= Spawn(new Vector3(0f, 0f, 30f));

        /// <summary>One frame with the object at that distance from it.</summary>
        private void At(Component c, float metres)
        {
            // Places the object along x and 1 m up, then one 0.02 s step lets the creature react.
            c.transform.position = Ai.transform.position + new Vector3(metres, 1f, 0f);
            Engine.Step(0.02f);
        }

        [Fact]
        public void FlashlightsFlickerNearItAndDieCloseToIt()
        {
            var flashlight = Round.Flashlight;
            flashlight.transform.SetParent(null, true);
            flashlight.isHeld = false;
            Host.Switch(flashlight, true);
            var untouched = Host.AddFlashlight(Round, "Other", null);
            // A second flashlight 38 m away starts at interference 1. It must keep that level,
            // showing lights outside the range are left alone.
            untouched.flashlightInterferenceLevel = 1;
            untouched.transform.position = new Vector3(0f, 0f, -8f);
            Engine.Step(1.6f);

            At(flashlight, 10f);
            Assert.Equal(1, flashlight.flashlightInterferenceLevel);
            // Entering the flicker range plays one sound. The level is 1 for flicker, 2 for dead
            // and 0 when clear.
            Assert.Single(flashlight.flashlightAudio.Played);
            At(flashlight, 3f);
            Assert.Equal(2, flashlight.flashlightInterferenceLevel);
            At(flashlight, 20f);
            Assert.Equal(0, flashlight.flashlightInterferenceLevel);
            Assert.Equal(1, untouched.flashlightInterferenceLevel);

            // A dead one makes nothing flicker.
            Ai.KillEnemy();
            At(flashlight, 3f);
            Assert.Equal(0, flashlight.flashlightInterferenceLevel);
        }

        [Fact]
        public void HelmetLightsAndHeadlampsDimNearItAndComeBack()
        {
            var helmet = Round.Player.helmetLight;
            At(Round.Player, 10f);
            // The helmet light's full intensity is 2. It dims to between 0 and 2 at 10 m, goes off
            // at 5 m and is back to 2 at 30 m.
            Assert.InRange(helmet.intensity, 0f, 2f);
            At(Round.Player, 5f);
            Assert.Equal(0f, helmet.intensity);
            At(Round.Player, 30f);
            Assert.Equal(2f, helmet.intensity);

            var go = new GameObject("Headlamp");
            Round.Objects.Add(go);
            var headlamp = go.AddComponent<HeadlampItem>();
            headlamp.beam = go.AddComponent<Light>();
            headlamp.beam.intensity = 3f;
            Engine.Step(1.6f);
            // Over ten frames at 10 m the beam must stay between 0 and its set 3 and rise above
            // 0.3 at least once, so the dimming wavers rather than sinking to zero.
            var seen = new List<float>();
            for (int i = 0; i < 10; i++)
            {
                At(headlamp, 10f);
                seen.Add(headlamp.beam.intensity);
            }
            Assert.All(seen, v => Assert.InRange(v, 0f, 3f));
            Assert.True(seen.Max() > 0.3f, "the beam sank to nothing");
            At(headlamp, 3f);
            Assert.Equal(0f, headlamp.beam.intensity);
            At(headlamp, 30f);
            Assert.Equal(3f, headlamp.beam.intensity);
        }
    }
}
