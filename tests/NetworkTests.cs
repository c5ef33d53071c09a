/*
 * Runs a host and a client NetworkManager in one process and checks the plugin's custom messages
 * between them. A joining client takes the host's settings and dark lamps, and the host's events
 * are replayed on the client. A client's bump makes the host grab. An ended round ignores messages
 * until the next round starts. The peer that acts is the one whose manager is Singleton, so tests
 * switch back to Round.Network before driving the host.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Lamplighter.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Lamplighter.Tests
{
    /// <summary>A host and a client in one process, as the stand-in's peers.</summary>
    public class NetworkTests : RoundTest
    {
        /// <summary>
        /// Custom message names are this prefix plus the event name, as the Received lists show.
        /// </summary>
        private const string Prefix = "SelriTix.Lamplighter.";
        private NetworkManager _client;
        private PlayerControllerB _clientPlayer;

        /// <summary>A second player's machine joins; there its plugin has registered nothing yet, and its round
        /// starts. Leaves the client's manager as Singleton.</summary>
        private void Join()
        {
            _clientPlayer = Host.AddPlayer(Round, "Guest", 1, new Vector3(3f, 0f, 0f));
            Round.StartOfRound.allPlayerScripts = new[] { Round.Player, _clientPlayer };
            _client = new GameObject("Client").AddComponent<NetworkManager>();
            Round.Objects.Add(_client.gameObject);
            Assert.True(_client.StartClient());
            _client.SetSingleton();
            // Net.Unregister leaves the client with nothing registered. Calling StartOfRound's
            // Start then runs the round start that the first test expects to bring in the host's
            // state.
            Net.Unregister();
            RoundStarts(Round.StartOfRound);
        }

        /// <summary>
        /// Start is private, so it is found and called by reflection.
        /// </summary>
        private static void RoundStarts(StartOfRound round) =>
            typeof(StartOfRound).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(round, null);

        /// <summary>
        /// Counts how often one named clip was played on the source.
        /// </summary>
        private static int Count(AudioSource source, string word) => source.Played.Count(c => c.name == "Lamplighter_" + word);

        [Fact]
        public void AJoiningClientTakesTheHostsSettingsAndDarkLamps()
        {
            var lamps = Round.RoundManager.allPoweredLightsAnimators;
            Net.Lamp(Lamps.Pos(lamps[0]), true);
            // Lamp 1 stays lit because the host never darkened it.
            Net.Lamp(Lamps.Pos(lamps[3]), true);
            // The client's copies are still lit, and its own settings differ.
            lamps[0].SetBool("on", true);
            lamps[3].SetBool("on", true);
            Net.FlickerRadius = 1f; Net.DeadRadius = 0.5f; Net.BreakerRelights = false; Net.GrabKills = false;

            Join();
            Assert.Equal((14f, 6f, true, true), (Net.FlickerRadius, Net.DeadRadius, Net.BreakerRelights, Net.GrabKills));
            Assert.False(lamps[0].GetBool("on") || lamps[3].GetBool("on"));
            Assert.True(lamps[1].GetBool("on"));
            Assert.Contains("host settings (flicker 14 m, dead 6 m, breaker relights True, grab kills True, 2 lamps already dark)", Log);
        }

        [Fact]
        public void TheHostsEventsReachTheClient()
        {
            Join();
            Round.Network.SetSingleton();
            var ai = Spawn(new Vector3(0f, 0f, 19f));
            // Both peers run in one process, so each replayed event shows twice. This holds for
            // the drink and kill sounds and for the log line, which Split counts as pieces minus
            // one.
            Assert.True(RunUntil(() => Lamps.DrunkCount == 1, 10f));
            Assert.Equal(2, Count(ai.creatureVoice, "drink"));  // once on the host, once from the client's message

            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => Round.Flashlight.insertedBattery.empty, 12f));
            Host.Run(1f);
            Assert.Equal(2, Count(ai.creatureVoice, "kill"));
            Assert.Equal(2, Log.Split("drank the light of Flashlight").Length - 1);
            var received = _client.CustomMessagingManager.Received;
            // Every event type the host sent must have reached the client.
            foreach (var name in new[] { "Config", "Lamp", "Look", "Grab", "Drain" }) Assert.Contains(Prefix + name, received);
        }

        [Fact]
        public void AClientsBumpReachesTheHostWhichGrabs()
        {
            Join();
            Round.Network.SetSingleton();
            var ai = Spawn(new Vector3(3f, 0f, 8f));
            Host.Run(1f);
            // It is drawn to the host player's light when the guest walks into it.
            Host.Switch(Round.Flashlight, true);
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == LamplighterAI.Drawn, 5f));
            // The client now acts, with the guest as its local player. The guest is moved 0.3 m
            // from the creature, and one 0.05 s step lets its collision send a Bump that the host
            // turns into a grab.
            _client.SetSingleton();
            GameNetworkManager.Instance.localPlayerController = _clientPlayer;
            _clientPlayer.transform.position = ai.transform.position + Vector3.right * 0.3f;
            Engine.Step(0.05f);
            Assert.Contains(Prefix + "Bump", Round.Network.CustomMessagingManager.Received);
            Assert.Equal(LamplighterAI.Grab, ai.currentBehaviourStateIndex);
            // Back on the host, the grab kills the guest within 1 s, spares the host player and
            // leaves the host's flashlight undrained.
            Round.Network.SetSingleton();
            Host.Run(1f);
            Assert.True(_clientPlayer.isPlayerDead);
            Assert.False(Round.Player.isPlayerDead);
            Host.Run(0.5f);
            Assert.False(Round.Flashlight.insertedBattery.empty);
        }

        [Fact]
        public void AnEndedRoundUnregistersAndTheNextRegistersAgain()
        {
            Join();
            Round.Network.SetSingleton();
            var ai = Spawn(new Vector3(3f, 0f, 8f));
            Net.Lamp(Lamps.Pos(Round.RoundManager.allPoweredLightsAnimators[0]), true);
            var players = Round.StartOfRound.allPlayerScripts;

            // Destroying StartOfRound ends the round: the drunk-lamp count is cleared and a bump
            // is no longer handled.
            Object.Destroy(Round.StartOfRound.gameObject);
            Assert.Equal(0, Lamps.DrunkCount);
            Bump(ai);
            Assert.NotEqual(LamplighterAI.Grab, ai.currentBehaviourStateIndex);

            // A new StartOfRound with the same players starts on the next step, after which a bump
            // grabs again.
            var next = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.Objects.Add(next.gameObject);
            next.allPlayerScripts = players;
            Engine.Step(0.05f);
            Bump(ai);
            Assert.Equal(LamplighterAI.Grab, ai.currentBehaviourStateIndex);
        }

        /// <summary>The client reports a bump, as its collision does.</summary>
        private void Bump(LamplighterAI ai)
        {
            // The guest is put on the creature and the client's manager is made Singleton just for
            // the send. The host's manager is then restored so the rest of the test drives the
            // host.
            _clientPlayer.transform.position = ai.transform.position;
            _client.SetSingleton();
            Net.Bump(ai.NetworkObjectId);
            Round.Network.SetSingleton();
        }
    }
}
