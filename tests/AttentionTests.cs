/*
 * Checks how LightSources rates a light as seen from an eye. Score weighs each kind of light and
 * scales that weight by distance, a nearby lit lamp, walls and where the beam points. Best picks
 * the light to chase and favours the one already chased. Each test builds lights on the shared
 * round's player or floor and reads the scores back, so the asserted numbers are the expected
 * behaviour.
 */
using Headlamp;
using Lamplighter.Example;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    /// <summary>How bright each light looks from an eye 10 m ahead of the player (0.5 for weight 1, before the
    /// beam's bonus).</summary>
    public class AttentionTests : RoundTest
    {
        /// <summary>
        /// Ahead of a player at the origin facing +z, at eye height, so a flashlight held at rest
        /// points its beam straight at it.
        /// </summary>
        private static readonly Vector3 Eye = new(0f, 1.35f, 10f);

        private static float Score(GrabbableObject g, Vector3? eye = null) => LightSources.Score(g, eye ?? Eye, out _, out _);

        /// <summary>
        /// Makes an item of type T that the round's player holds and uses. It hangs under the
        /// player's camera so it turns with the view, and it goes into Round.Objects like every
        /// object these tests create.
        /// </summary>
        private T Held<T>(string name) where T : GrabbableObject
        {
            var go = new GameObject(name);
            go.transform.SetParent(Round.Player.gameplayCamera.transform, false);
            Round.Objects.Add(go);
            var item = go.AddComponent<T>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            item.isHeld = true;
            item.playerHeldBy = Round.Player;
            item.isBeingUsed = true;
            return item;
        }

        [Fact]
        public void EachKindOfLightHasItsWeight()
        {
            var flashlight = Round.Flashlight;
            Host.Switch(flashlight, true);
            Assert.Equal(0.75f, Score(flashlight), 3);  // its beam points at the eye
            // Turned 180 degrees, the beam faces away and only the bare weight is left: 0.5 × 1.
            Round.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Assert.Equal(0.5f, Score(flashlight), 3);
            // The item name alone sets the weight. A Pro-flashlight scores 0.8, which is weight
            // 1.6, and a Laser pointer scores 0.25, which is weight 0.5.
            flashlight.itemProperties.itemName = "Pro-flashlight";
            Assert.Equal(0.8f, Score(flashlight), 3);
            flashlight.itemProperties.itemName = "Laser pointer";
            Assert.Equal(0.25f, Score(flashlight), 3);
            flashlight.itemProperties.itemName = "Flashlight";
            flashlight.isPocketed = true;
            Round.Player.transform.rotation = Quaternion.identity;
            Assert.Equal(0.25f, Score(flashlight), 3);  // half, and no beam to point
            flashlight.insertedBattery.charge = 0f;
            Assert.Equal(0f, Score(flashlight));

            var headlamp = Held<HeadlampItem>("Headlamp");
            headlamp.beam = headlamp.gameObject.AddComponent<Light>();
            // Turned away so the beam adds nothing, a headlamp weighs 1.2 (0.6 = 0.5 × 1.2). With
            // TargetHeadlamp off it scores nothing.
            Round.Player.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Assert.Equal(0.6f, Score(headlamp), 3);
            using (With(Plugin.TargetHeadlamp, false)) Assert.Equal(0f, Score(headlamp));

            var apparatus = Held<LungProp>("Apparatus");
            Assert.Equal(0f, Score(apparatus));  // docked
            apparatus.isLungDocked = false;
            // Undocked, the apparatus weighs 50 (25 = 0.5 × 50), far above any hand light.
            Assert.Equal(25f, Score(apparatus), 3);
            using (With(Plugin.TargetApparatus, false)) Assert.Equal(0f, Score(apparatus));

            var lantern = Held<GrabbableObject>("Lantern");
            // A plain item that isn't in use scores nothing until a Light is added to it; that
            // light gives it weight 1.
            lantern.isBeingUsed = false;
            Assert.Equal(0f, Score(lantern));
            lantern.gameObject.AddComponent<Light>().range = 6f;
            Assert.Equal(0.5f, Score(lantern), 3);
        }

        [Fact]
        public void DistanceLampsAndWallsChangeHowBrightItLooks()
        {
            Host.Switch(Round.Flashlight, true);
            var apparatus = Held<LungProp>("Apparatus");
            apparatus.isLungDocked = false;
            // Turned sideways so the beam misses the eye, the flashlight scores 0.2 at 20 m and
            // nothing at 41 m.
            Round.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Assert.Equal(0.2f, Score(Round.Flashlight, new Vector3(0f, 1.35f, 20f)), 3);
            Assert.Equal(0f, Score(Round.Flashlight, new Vector3(0f, 1.35f, 41f)));

            // Beside a lit lamp a light is halved, but not the apparatus.
            Round.Player.transform.position = new Vector3(0f, 0f, 14f);
            // The eye stays 10 m ahead of the moved player, so only the lamp beside it halves the
            // flashlight's 0.5 to 0.25.
            var eye = new Vector3(0f, 1.35f, 24f);
            Assert.Equal(0.25f, Score(Round.Flashlight, eye), 3);
            Assert.Equal(25f, Score(apparatus, eye), 3);
            Round.Player.transform.position = Vector3.zero;

            // Behind a wall it counts only while its beam lands where the eye can see.
            Wall(new Vector3(-0.5f, 2f, 5f), new Vector3(5f, 4f, 0.5f));
            Assert.Equal(0f, Score(Round.Flashlight));
            // This wall, x 6 to 7 around z 0, catches the beam along +x. The line from its face at
            // x 6 to the eye crosses z 5 at x 3, clear of the first wall, so the lit spot is seen
            // and 0.5 returns.
            Wall(new Vector3(6.5f, 2f, 0f), new Vector3(1f, 4f, 4f));
            Assert.Equal(0.5f, Score(Round.Flashlight), 3);
        }

        [Fact]
        public void OnlyLiveHoldersInsideAndDroppedLightsWhenSetCount()
        {
            var flashlight = Round.Flashlight;
            Host.Switch(flashlight, true);
            // A held light counts only while its holder is player-controlled, alive and inside the
            // factory. Each flag is restored before the next one is tried.
            Round.Player.isPlayerControlled = false;
            Assert.Equal(0f, Score(flashlight));
            Round.Player.isPlayerControlled = true;
            Round.Player.isPlayerDead = true;
            Assert.Equal(0f, Score(flashlight));
            Round.Player.isPlayerDead = false;
            Round.Player.isInsideFactory = false;
            Assert.Equal(0f, Score(flashlight));
            Round.Player.isInsideFactory = true;

            flashlight.playerHeldBy = null;
            Assert.Equal(0f, Score(flashlight));  // held by nobody
            // Once it is no longer flagged held it is a dropped light. It scores only while
            // TargetDroppedLights is on and the light lies in the factory.
            flashlight.isHeld = false;
            Assert.True(Score(flashlight) > 0f);
            using (With(Plugin.TargetDroppedLights, false)) Assert.Equal(0f, Score(flashlight));
            flashlight.isInFactory = false;
            Assert.Equal(0f, Score(flashlight));
        }

        [Fact]
        public void TheChasedLightIsKeptUnlessAnotherIsHalfAgainAsBright()
        {
            var chased = Dropped(new Vector3(0f, 1.35f, -1f), 180f);      // 11 m: 0.45
            var brighter = Dropped(new Vector3(0.5f, 1.35f, 0f), 180f);   // 10 m: 0.5
            Engine.Step(1.6f);
            Assert.Same(brighter, LightSources.Best(Eye, null, out _).Item);
            // With nothing chased, the highest score wins. With one chased, 0.5 is under 0.45 ×
            // 1.5 = 0.675, so the chased light is kept and its own score is returned.
            Assert.Same(chased, LightSources.Best(Eye, chased, out float score).Item);
            Assert.Equal(0.4525f, score, 3);
            brighter.transform.rotation = Quaternion.identity;       // pointed at the eye: 0.75
            // Facing the eye, the other light scores 0.75, which passes 0.675, so Best switches to
            // it.
            Assert.Same(brighter, LightSources.Best(Eye, chased, out _).Item);
        }

        /// <summary>
        /// A lit flashlight lying unheld at the given spot, turned by yaw degrees; yaw 180 points
        /// its beam away from the eye.
        /// </summary>
        private FlashlightItem Dropped(Vector3 at, float yaw)
        {
            var item = Host.AddFlashlight(Round, "Flashlight", null);
            item.transform.position = at;
            item.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Host.Switch(item, true);
            return item;
        }

        /// <summary>
        /// Adds a box collider of that centre and size as a wall that blocks sight.
        /// </summary>
        private void Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall");
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            Round.Objects.Add(wall);
        }
    }
}
