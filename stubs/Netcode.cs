// Stand-in for Netcode for GameObjects (Unity.Netcode, Unity.Collections). Managers in one process are peers:
// a host and the clients that joined it pass named messages to each other's handlers, with Singleton set to
// the receiving manager for the call. Spawned objects live in one table that all peers share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static readonly List<NetworkManager> Peers = new();
        private readonly List<ulong> _clients = new();
        private NetworkManager _host;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        /// <summary>
        /// In Netcode, IsHost also needs a local client, so a dedicated server has IsServer true
        /// and IsHost false; this stub has no server-only mode.
        /// </summary>
        public bool IsHost => IsServer;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => (_host ?? this)._clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        public void SetSingleton() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            _clients.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            Peers.Add(this);
            return true;
        }

        public bool StartClient()
        {
            // Joins at once and fails when no host is listening; in Netcode, StartClient only
            // begins connecting, and the client id arrives once the server accepts.
            _host = Peers.FirstOrDefault(p => p.IsServer && p.IsListening);
            if (_host == null) return false;
            IsListening = true;
            LocalClientId = _host._clients.Max() + 1;
            _host._clients.Add(LocalClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            Peers.Add(this);
            return true;
        }

        public void Shutdown()
        {
            if (_host != null) _host._clients.Remove(LocalClientId);
            foreach (var p in Peers.Where(p => p._host == this)) p.IsListening = false;
            IsListening = IsServer = false;
            _clients.Clear();
            Peers.Remove(this);
        }

        internal NetworkManager Peer(ulong clientId)
        {
            var host = _host ?? this;
            return Peers.FirstOrDefault(p => (p == host || p._host == host) && p.IsListening && p.LocalClientId == clientId);
        }
    }

    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        /// <summary>Stand-in only: the name of each message this manager handled, in order.</summary>
        public readonly List<string> Received = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            var target = _owner.Peer(clientId);
            if (target == null || !target.CustomMessagingManager._handlers.TryGetValue(name, out var handler)) return;
            var previous = NetworkManager.Singleton;
            target.SetSingleton();
            target.CustomMessagingManager.Received.Add(name);
            // The handler runs during the send call, inside the sender's frame; Netcode queues
            // named messages and handles them later on the receiving side.
            try { handler(_owner.LocalClientId, new FastBufferReader(writer.ToArray())); }
            finally { previous?.SetSingleton(); }
        }

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds.ToList()) SendNamedMessage(name, id, writer, delivery);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(size);
            _writer = new BinaryWriter(_stream);
            _maxSize = Math.Max(size, maxSize);
        }

        private void Check(int bytes)
        {
            if (_stream.Length + bytes > _maxSize) throw new OverflowException("Writing past the end of the buffer");
        }

        public void WriteValueSafe(bool value) { Check(1); _writer.Write(value); }
        public void WriteValueSafe(byte value) { Check(1); _writer.Write(value); }
        public void WriteValueSafe(int value) { Check(4); _writer.Write(value); }
        public void WriteValueSafe(ulong value) { Check(8); _writer.Write(value); }
        public void WriteValueSafe(float value) { Check(4); _writer.Write(value); }
        public void WriteValueSafe(in Vector3 value) { Check(12); _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z); }
        public byte[] ToArray() => _stream.ToArray();
        /// <summary>
        /// Empty here; in Netcode, Dispose frees the writer's native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly BinaryReader _reader;
        internal FastBufferReader(byte[] data) { _reader = new BinaryReader(new MemoryStream(data)); }

        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();
        public void ReadValueSafe(out byte value) => value = _reader.ReadByte();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = _reader.ReadSingle();
        public void ReadValueSafe(out Vector3 value) => value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }

    public sealed class NetworkSpawnManager
    {
        internal static readonly Dictionary<ulong, NetworkObject> Shared = new();
        public Dictionary<ulong, NetworkObject> SpawnedObjects => Shared;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong _nextId = 1;
        public ulong NetworkObjectId { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            // In this stub any peer can spawn, and every peer sees the object through the shared
            // table; Netcode allows Spawn only on the server and copies the object to clients over
            // the network.
            NetworkObjectId = _nextId++;
            NetworkSpawnManager.Shared[NetworkObjectId] = this;
        }

        private void OnDestroy() => NetworkSpawnManager.Shared.Remove(NetworkObjectId);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<NetworkObject>() is { } o) return o;
                return null;
            }
        }
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>The server owns every object.</summary>
        public bool IsOwner => IsServer;
        public virtual void OnDestroy() { }
    }
}
