using System.Collections.Generic;
using System.Linq;
using Lamplighter.Example;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    public class LampTests : RoundTest
    {
        private List<Animator> Lamps => Round.RoundManager.allPoweredLightsAnimators;

        [Fact]
        public void FeedsOnTheNearestLitLampsUpToTheCap()
        {
            // A lamp out over the void, nearer than any other, that it can't reach.
            var outOfReach = Host.AddLamp(Round, new Vector3(16f, 3.5f, 26f));
            Round.RoundManager.RefreshLightsList();
            using var interval = With(Plugin.DrinkInterval, 0f);
            using var cap = With(Plugin.MaxDarkFraction, 0.5f);
            var ai = Spawn(new Vector3(9f, 0f, 26f));
            var ember = ai.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Ember").material;
            float dim = ember.GetColor("_EmissiveColor").r;

            Assert.True(RunUntil(() => Lamps[2].GetBool("Flicker"), 10f));
            Assert.Equal(0, global::Lamplighter.Lamps.DrunkCount);
            Assert.True(Played(ai.creatureVoice, "drink"));
            Assert.True(RunUntil(() => global::Lamplighter.Lamps.DrunkCount == 1, 3f));
            Assert.False(Lamps[2].GetBool("on"));

            // Switched back on by something else, it goes dark again.
            Lamps[2].SetBool("on", true);
            Host.Run(1f);
            Assert.False(Lamps[2].GetBool("on"));
            Assert.True(ember.GetColor("_EmissiveColor").r > dim);

            // 3 of 6 dark reaches the 0.5 cap, and it only roams from then on.
            Host.Run(40f);
            Assert.Equal(3, global::Lamplighter.Lamps.DrunkCount);
            Assert.True(outOfReach.GetBool("on"));
            Assert.True(ai.currentSearch.inProgress);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheBreakerRelightsDrunkLampsOnlyWhenSetTo(bool relights)
        {
            using var setting = With(Plugin.BreakerRelights, relights);
            Spawn(new Vector3(0f, 0f, 19f));
            Assert.True(RunUntil(() => global::Lamplighter.Lamps.DrunkCount == 1, 10f));
            var drunk = Lamps[1];

            Round.RoundManager.TurnOnAllLights(false);
            Host.Run(0.5f);
            Round.RoundManager.TurnOnAllLights(true);
            Host.Run(1f);
            Assert.Equal(relights, drunk.GetBool("on"));
            Assert.Equal(relights ? 0 : 1, global::Lamplighter.Lamps.DrunkCount);

            // A rebuilt lights list forgets the drunk lamps.
            Round.RoundManager.RefreshLightsList();
            Assert.Equal(0, global::Lamplighter.Lamps.DrunkCount);
        }

        [Fact]
        public void LampRules()
        {
            // Nearest lit lamp: within range only, skipping the skip set.
            var from = new Vector3(0f, 0f, 14f);
            Assert.Same(Lamps[0], global::Lamplighter.Lamps.NearestLit(from, 80f, null));
            Assert.Same(Lamps[1], global::Lamplighter.Lamps.NearestLit(from, 80f, new HashSet<Animator> { Lamps[0] }));
            Assert.Null(global::Lamplighter.Lamps.NearestLit(from, 3f, null));

            // A drink at a point with no lamp: a warning, nothing drunk.
            global::Lamplighter.Lamps.Drink(new Vector3(5f, 3.5f, 14f));
            Assert.Equal(0, global::Lamplighter.Lamps.DrunkCount);
            Assert.Contains("[Warning:Lamplighter] Lamplighter: no lamp at (5.00, 3.50, 14.00) to put out.", Log);

            // With no lamps, the facility counts as wholly dark.
            Round.RoundManager.allPoweredLightsAnimators.Clear();
            Assert.Equal(1f, global::Lamplighter.Lamps.DarkFraction);
        }
    }
}
