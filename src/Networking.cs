/*
 * Keeps host and clients in agreement about each enemy and the lamps it affects, using named
 * messages over Netcode's custom messaging. When registering, the host answers config requests and
 * receives bump reports, while a client installs handlers for config, lamp, look, grab and drain
 * messages and then asks the host for its settings. The host-side senders Lamp, Grab and Drain
 * broadcast to every connected client except the server, then apply the same change locally, so
 * the host never needs its own broadcast. The static radius and rule fields are the shared values
 * gameplay reads.
 */
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Lamplighter
{
    /// <summary>
    /// Host-authoritative multiplayer. The host owns everything an enemy does; clients render
    /// the copies handed to Netcode. Lamp, look, grab and drain events are broadcast by the host
    /// to every client.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// These names are the routing keys on both ends, so host and client must use identical
        /// strings. Each one must also be listed in All so that Unregister removes it.
        /// </summary>
        private const string MsgConfigRequest = "SelriTix.Lamplighter.ConfigRequest";
        private const string MsgConfig = "SelriTix.Lamplighter.Config";
        private const string MsgLamp = "SelriTix.Lamplighter.Lamp";
        private const string MsgLook = "SelriTix.Lamplighter.Look";
        private const string MsgGrab = "SelriTix.Lamplighter.Grab";
        private const string MsgDrain = "SelriTix.Lamplighter.Drain";
        private const string MsgBump = "SelriTix.Lamplighter.Bump";

        /// <summary>
        /// IsHost is true on any listening server, including a host that also plays; Online only
        /// needs the manager to be listening.
        /// </summary>
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public static bool Online => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

        /// <summary>
        /// Every message name, used by Unregister. A client registers five of these and the host
        /// two, so the loop also tries names this side never registered.
        /// </summary>
        private static readonly string[] All =
        {
            MsgConfigRequest, MsgConfig, MsgLamp, MsgLook, MsgGrab, MsgDrain, MsgBump,
        };

        /// <summary>
        /// Effective values used by gameplay. They start as these defaults, are replaced by
        /// UseOwnSettings on the host, and are overwritten by OnConfig on a client once the host's
        /// reply arrives.
        /// </summary>
        internal static float FlickerRadius = 14f;
        internal static float DeadRadius = 6f;
        internal static bool BreakerRelights = true;
        internal static bool GrabKills = true;

        /// <summary>Until the host's settings arrive (or when we are the host), use our own config.</summary>
        internal static void UseOwnSettings()
        {
            FlickerRadius = Plugin.FlickerRadius.Value;
            DeadRadius = Plugin.DeadRadius.Value;
            BreakerRelights = Plugin.BreakerRelights.Value;
            GrabKills = Plugin.GrabKills.Value;
        }

        /// <summary>
        /// Stops a second registration while a session stays up. Unregister clears it, so the next
        /// StartOfRound.Start registers again.
        /// </summary>
        private static bool _registered;

        public static void Register()
        {
            var manager = NetworkManager.Singleton;
            // Nothing is registered until the manager is listening, so a call made before a
            // session starts does nothing and must be repeated later.
            if (_registered || manager == null || manager.CustomMessagingManager == null || !manager.IsListening)
            {
                return;
            }
            var messaging = manager.CustomMessagingManager;

            if (manager.IsServer)
            {
                UseOwnSettings();

                messaging.RegisterNamedMessageHandler(MsgConfigRequest, (sender, r) =>
                {
                    SendConfig(sender);
                });
                messaging.RegisterNamedMessageHandler(MsgBump, (sender, r) =>
                {
                    r.ReadValueSafe(out ulong id);
                    // The sender is the bumping client's id; an id that matches no live enemy is
                    // ignored.
                    Find(id)?.HostBumped(sender);
                });
            }
            else
            {
                messaging.RegisterNamedMessageHandler(MsgConfig, OnConfig);
                messaging.RegisterNamedMessageHandler(MsgLamp, OnLamp);
                messaging.RegisterNamedMessageHandler(MsgLook, OnLook);
                messaging.RegisterNamedMessageHandler(MsgGrab, OnGrab);
                messaging.RegisterNamedMessageHandler(MsgDrain, OnDrain);
                // The request goes to the server's client id; the handler for the reply is
                // registered first so the answer cannot arrive unhandled.
                Send(MsgConfigRequest, NetworkManager.ServerClientId, null);
            }

            _registered = true;
        }

        public static void Unregister()
        {
            var messaging = NetworkManager.Singleton?.CustomMessagingManager;
            if (messaging != null)
            {
                foreach (var name in All)
                {
                    // Each name is tried on its own and any exception is swallowed, so one failing
                    // name cannot leave the rest registered.
                    try { messaging.UnregisterNamedMessageHandler(name); }
                    catch (System.Exception) { }
                }
            }
            _registered = false;
        }

        internal static LamplighterAI Find(ulong netId)
        {
            // Linear scan over the live enemies. It returns null for unknown or destroyed ids, and
            // every caller absorbs that with ?.
            return LamplighterAI.All.FirstOrDefault(a => a != null && a.NetworkObjectId == netId);
        }

        // --- Handshake -------------------------------------------------------

        private static void SendConfig(ulong to)
        {
            // The host's own config values and the lamps already drunk.
            var lamps = Lamps.DrunkPositions();
            // Write order must mirror OnConfig exactly: two floats, two bools, the lamp count,
            // then each position. The starting size is 64 bytes plus 12 per Vector3 (three
            // floats), so 10 dark lamps start at 184 bytes; the writer can grow up to 65536.
            Send(MsgConfig, to, w =>
            {
                w.WriteValueSafe(Plugin.FlickerRadius.Value);
                w.WriteValueSafe(Plugin.DeadRadius.Value);
                w.WriteValueSafe(Plugin.BreakerRelights.Value);
                w.WriteValueSafe(Plugin.GrabKills.Value);
                w.WriteValueSafe(lamps.Count);
                foreach (var p in lamps)
                {
                    w.WriteValueSafe(p);
                }
            }, 64 + lamps.Count * 12);
        }

        private static void OnConfig(ulong sender, FastBufferReader r)
        {
            // Reads straight into the shared fields, replacing whatever the defaults put there.
            r.ReadValueSafe(out FlickerRadius);
            r.ReadValueSafe(out DeadRadius);
            r.ReadValueSafe(out BreakerRelights);
            r.ReadValueSafe(out GrabKills);
            r.ReadValueSafe(out int count);
            for (var i = 0; i < count; i++)
            {
                r.ReadValueSafe(out Vector3 p);
                // Lamps already dark on the host are drunk here, so a client joining late sees the
                // same dark lamps.
                Lamps.Drink(p);
            }
            Plugin.Log.LogInfo(
                $"Lamplighter: host settings (flicker {FlickerRadius} m, dead {DeadRadius} m, " +
                $"breaker relights {BreakerRelights}, grab kills {GrabKills}, {count} lamps already dark).");
        }

        // --- Lamp events -----------------------------------------------------

        internal static void Lamp(Vector3 pos, bool drunk)
        {
            // Reliable and sequenced, so clients see drinks and flickers in the host's order. The
            // host applies its own copy right after queuing the message.
            ToClients(MsgLamp, w =>
            {
                w.WriteValueSafe(drunk);
                w.WriteValueSafe(pos);
            }, 32, NetworkDelivery.ReliableSequenced);
            ApplyLamp(pos, drunk);
        }

        private static void OnLamp(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out bool drunk);
            r.ReadValueSafe(out Vector3 pos);
            ApplyLamp(pos, drunk);
        }

        private static void ApplyLamp(Vector3 pos, bool drunk)
        {
            // A drunk lamp goes through Lamps.Drink and any other event only flickers. Either way
            // every non-null enemy is told, on host and client alike.
            if (drunk)
            {
                Lamps.Drink(pos);
            }
            else
            {
                Lamps.Flicker(pos);
            }
            foreach (var ai in LamplighterAI.All)
            {
                if (ai != null)
                {
                    ai.OnLampEvent(pos, drunk);
                }
            }
        }

        // --- Enemy events ----------------------------------------------------

        internal static void Look(ulong enemy, byte mode, Vector3 target)
        {
            // Sent unreliably, so an update may be dropped and the next one replaces it. Unlike
            // Lamp and Grab, the host does not apply this itself.
            ToClients(MsgLook, w =>
            {
                w.WriteValueSafe(enemy);
                w.WriteValueSafe(mode);
                w.WriteValueSafe(target);
            }, 32, NetworkDelivery.UnreliableSequenced);
        }

        private static void OnLook(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong enemy);
            r.ReadValueSafe(out byte mode);
            r.ReadValueSafe(out Vector3 target);
            Find(enemy)?.SetLook(mode, target);
        }

        internal static void Grab(ulong enemy, int playerIndex)
        {
            ToClients(MsgGrab, w =>
            {
                w.WriteValueSafe(enemy);
                w.WriteValueSafe(playerIndex);
            }, 32, NetworkDelivery.ReliableSequenced);
            // The host runs OnGrab too, after queuing the client message, so every machine handles
            // the same player index.
            Find(enemy)?.OnGrab(playerIndex);
        }

        private static void OnGrab(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong enemy);
            r.ReadValueSafe(out int playerIndex);
            Find(enemy)?.OnGrab(playerIndex);
        }

        /// <summary>Reports a bump on the enemy to the host.</summary>
        internal static void Bump(ulong enemy)
        {
            // On the host the bump is handled directly with the server's own client id as sender,
            // matching what the MsgBump handler would pass.
            if (IsHost)
            {
                // A bump on the host goes straight to HostBumped with the server's id, skipping
                // the network round trip.
                Find(enemy)?.HostBumped(NetworkManager.ServerClientId);
                return;
            }
            // Only the enemy id is sent; the host learns which client bumped from the message's
            // sender.
            Send(MsgBump, NetworkManager.ServerClientId, w => w.WriteValueSafe(enemy));
        }

        /// <summary>Drains a held item's light here and on every client.</summary>
        internal static void Drain(ulong itemNetId)
        {
            ToClients(MsgDrain, w => w.WriteValueSafe(itemNetId), 16,
                NetworkDelivery.ReliableSequenced);
            // The local drain follows the broadcast, the same pattern as Lamp and Grab.
            LightSources.Drain(itemNetId);
        }

        private static void OnDrain(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            LightSources.Drain(id);
        }

        // --- Sending ---------------------------------------------------------

        private static void ToClients(string name, System.Action<FastBufferWriter> write, int size,
            NetworkDelivery delivery)
        {
            var manager = NetworkManager.Singleton;
            // Only the server broadcasts. On a client this returns without sending anything.
            if (manager == null || !manager.IsServer || manager.CustomMessagingManager == null)
            {
                return;
            }
            // The server's own id is excluded because callers apply the change locally. With no
            // remote clients, no buffer is allocated at all.
            var targets = manager.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
            if (targets.Count == 0)
            {
                return; // nobody to hear it
            }
            // The Temp buffer is disposed by using when the method ends. Size is the starting
            // capacity and 65536 is the cap it may grow to.
            using var writer = new FastBufferWriter(size, Allocator.Temp, 65536);
            write(writer);
            manager.CustomMessagingManager.SendNamedMessage(name, targets, writer, delivery);
        }

        /// <summary>
        /// Point-to-point reliable send, used for the config handshake and for bumps. Write may be
        /// null, which gives an empty payload, as the config request uses.
        /// </summary>
        private static void Send(string name, ulong to, System.Action<FastBufferWriter> write, int size = 16)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null)
            {
                return;
            }
            using var writer = new FastBufferWriter(size, Allocator.Temp, 65536);
            write?.Invoke(writer);
            manager.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    [HarmonyPatch]
    internal static class NetPatches
    {
        /// <summary>
        /// Postfix, so Register runs after StartOfRound.Start has finished. Register's own checks
        /// still decide whether anything is installed.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStart()
        {
            Net.Register();
        }

        /// <summary>
        /// Prefix, so handlers and lamp state are dropped before StartOfRound tears down, leaving a
        /// clean slate for the next Register.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        [HarmonyPrefix]
        private static void StartOfRoundDestroy()
        {
            Net.Unregister();
            Lamps.Clear();
        }
    }
}
