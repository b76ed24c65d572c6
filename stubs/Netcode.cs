// Stand-in for Unity Netcode for GameObjects: network managers in one process, a host that
// clients connect to through a process-wide transport slot (so a client may run in another load
// context of this process, as a game on another machine would), named messages carried between
// them as bytes, spawned network objects and network behaviours. Only the members that the mod
// calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

// How a client reaches the listening host: it hands over its inbox and how to drop it, and gets
// its id, the host's inbox and how to leave.
using Connect = System.Func<System.Action<ulong, string, byte[]>, System.Action, (ulong, System.Action<ulong, string, byte[]>, System.Action)>;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime { public double Time; public NetworkTime(double time) { Time = time; } }

    public sealed class NetworkClient { public ulong ClientId; }

    public sealed class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new(); }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        static ulong nextObjectId = 1;
        /// <summary>The transport: each peer's message inbox (sender, name, bytes) and how to drop it, by client id.</summary>
        internal readonly Dictionary<ulong, (Action<ulong, string, byte[]> inbox, Action drop)> peers = new();
        const string Transport = "Unity.Netcode.ListeningHost";
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkTime ServerTime => new(Time.unscaledTimeAsDouble);
        public event Action<ulong> OnClientDisconnectCallback;

        void Awake() { if (!Singleton) Singleton = this; }
        void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            IsServer = IsListening = true; LocalClientId = 0;
            CustomMessagingManager = new CustomMessagingManager(this); SpawnManager = new NetworkSpawnManager();
            ConnectedClients[0] = new NetworkClient { ClientId = 0 };
            peers[0] = (Receive, null);
            AppDomain.CurrentDomain.SetData(Transport, (Connect)Accept);
            return true;
        }

        /// <summary>A client connects: the host gives it the next client id, its own inbox and a way to leave.</summary>
        (ulong, Action<ulong, string, byte[]>, Action) Accept(Action<ulong, string, byte[]> inbox, Action drop)
        {
            ulong id = ConnectedClients.Keys.Max() + 1;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            peers[id] = (inbox, drop);
            return (id, Receive, () => { if (peers.Remove(id)) { ConnectedClients.Remove(id); OnClientDisconnectCallback?.Invoke(id); } });
        }

        /// <summary>Joins the host that is listening in this process.</summary>
        public bool StartClient()
        {
            if (AppDomain.CurrentDomain.GetData(Transport) is not Connect connect) return false;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this); SpawnManager = new NetworkSpawnManager();
            var (id, host, leave) = connect(Receive, Shutdown);
            LocalClientId = id;
            peers[0] = (host, leave);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            IsListening = false;
            foreach (var (id, peer) in peers.ToList()) if (id != LocalClientId) peer.drop?.Invoke();
            peers.Clear();
        }

        /// <summary>A message from a peer reaches the handler registered under its name.</summary>
        void Receive(ulong sender, string name, byte[] bytes)
        {
            if (IsListening && CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                using (var reader = new FastBufferReader(bytes, Allocator.Temp)) handler(sender, reader);
        }
        internal static ulong NextObjectId() => nextObjectId++;
    }

    /// <summary>Named message handlers; a sent message reaches the peer's handler at once, as a copy of the bytes.</summary>
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager owner;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (owner.peers.TryGetValue(clientId, out var peer)) peer.inbox(owner.LocalClientId, name, writer.ToArray());
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream = new();
        readonly int capacity;
        public FastBufferWriter(int size, Allocator allocator) { capacity = size; }
        /// <summary>A string as its UTF-16 length and code units.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var bytes = Encoding.Unicode.GetBytes(s);
            if (stream.Length + bytes.Length + 4 > capacity) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(BitConverter.GetBytes(s.Length)); stream.Write(bytes);
        }
        public byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] data; int position;
        public FastBufferReader(byte[] data, Allocator allocator) { this.data = data; }
        public int Length => data.Length;
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            if (position + 4 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int count = BitConverter.ToInt32(data, position); position += 4;
            if (count < 0 || position + count * 2 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.Unicode.GetString(data, position, count * 2); position += count * 2;
        }
        public void Dispose() { }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }
        /// <summary>Gives the object an id and lists it with the host's spawned objects.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var net = NetworkManager.Singleton;
            if (!net || !net.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            NetworkObjectId = NetworkManager.NextObjectId(); IsSpawned = true;
            net.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        public NetworkObjectReference(NetworkObject o) { NetworkObjectId = o.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
        public bool TryGet(out NetworkObject o, NetworkManager manager = null)
        {
            o = null;
            var net = manager ?? NetworkManager.Singleton;
            return net && net.SpawnManager != null && net.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out o) && o;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The stage of an RPC on this object: "Execute" while the receiving side runs it.</summary>
        internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.Execute;
        internal enum __RpcExecStage { None, Send, Execute }
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned => NetworkObject is { IsSpawned: true };
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject && NetworkObject.OwnerClientId == NetworkManager?.LocalClientId;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
    }
}
