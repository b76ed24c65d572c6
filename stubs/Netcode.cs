// Stand-in for Unity Netcode for GameObjects: network managers in one process, a host that
// clients connect to through a process-wide transport slot (so a client may run in another load
// context of this process, as a game on another machine would), named messages carried between
// them as bytes, spawned network objects and network behaviours. A client's game gets the host's
// spawned objects: its own in-scene objects of the same names, or copies of the registered network
// prefabs, with the host's ids. Only the members that the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        internal const string SpawnMessage = "Unity.Netcode.Spawn", DespawnMessage = "Unity.Netcode.Despawn";
        /// <summary>On a client, the host's spawns ("id|x|y|z|name") whose object this game does not have yet.</summary>
        readonly List<string> pending = new();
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
            foreach (var spawned in SpawnManager.SpawnedObjects.Values) inbox(0, SpawnMessage, Encoding.UTF8.GetBytes(spawned.Describe()));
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

        /// <summary>
        /// A message from a peer reaches the handler registered under its name; the host's spawns
        /// and despawns reach the game whose own manager this is.
        /// </summary>
        void Receive(ulong sender, string name, byte[] bytes)
        {
            if (!IsListening) return;
            if (name is SpawnMessage or DespawnMessage) { if (Singleton == this) Mirror(name, Encoding.UTF8.GetString(bytes)); return; }
            if (CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                using (var reader = new FastBufferReader(bytes, Allocator.Temp)) handler(sender, reader);
        }

        /// <summary>Sends the host's spawn or despawn to every client.</summary>
        internal void Announce(string name, string message)
        {
            foreach (var (id, peer) in peers.ToList()) if (id != LocalClientId) peer.inbox(LocalClientId, name, Encoding.UTF8.GetBytes(message));
        }

        void Mirror(string name, string message)
        {
            if (name == SpawnMessage) { pending.Add(message); Resolve(); return; }
            pending.RemoveAll(spawn => spawn.StartsWith(message + "|"));
            if (SpawnManager.SpawnedObjects.Remove(ulong.Parse(message), out var copy) && copy) Destroy(copy.gameObject);
        }

        void Update() { if (pending.Count > 0) Resolve(); }

        /// <summary>
        /// Spawns each pending object: a copy of the registered network prefab of its name at the
        /// host's position, else the unspawned in-scene object of its name once this game has it.
        /// </summary>
        void Resolve()
        {
            var prefabs = Prefabs().Where(p => p).ToList();
            var inScene = FindObjectsOfType<NetworkObject>();
            foreach (var spawn in pending.ToList())
            {
                var part = spawn.Split('|', 5);
                var prefab = prefabs.FirstOrDefault(p => p.name == part[4]);
                var copy = prefab ? Instantiate(prefab).GetComponent<NetworkObject>() : inScene.FirstOrDefault(o => !o.IsSpawned && o.gameObject.name == part[4]);
                if (!copy) continue;
                if (prefab) copy.transform.position = new Vector3(float.Parse(part[1], CultureInfo.InvariantCulture), float.Parse(part[2], CultureInfo.InvariantCulture), float.Parse(part[3], CultureInfo.InvariantCulture));
                copy.Mirror(ulong.Parse(part[0]));
                SpawnManager.SpawnedObjects[copy.NetworkObjectId] = copy;
                pending.Remove(spawn);
            }
        }

        /// <summary>The game's network prefabs: those registered through LethalLib and the game's items.</summary>
        static IEnumerable<GameObject> Prefabs() => LethalLib.Modules.NetworkPrefabs.Prefabs.Concat(
            StartOfRound.Instance ? StartOfRound.Instance.allItemsList.itemsList.Where(item => item).Select(item => item.spawnPrefab) : Enumerable.Empty<GameObject>());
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
        /// <summary>Gives the object an id, lists it with the host's spawned objects and spawns it on the clients.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var net = NetworkManager.Singleton;
            if (!net || !net.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            NetworkObjectId = NetworkManager.NextObjectId(); IsSpawned = true;
            net.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            net.Announce(NetworkManager.SpawnMessage, Describe());
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            IsSpawned = false;
            var net = NetworkManager.Singleton;
            net?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            if (net && net.IsServer) net.Announce(NetworkManager.DespawnMessage, NetworkObjectId.ToString());
            if (destroy) Destroy(gameObject);
        }
        /// <summary>The id, position and name (a prefab's, for a copy of it) that a client spawns this object by.</summary>
        internal string Describe()
        {
            var at = transform.position;
            return string.Join("|", NetworkObjectId, at.x.ToString("R", CultureInfo.InvariantCulture), at.y.ToString("R", CultureInfo.InvariantCulture),
                at.z.ToString("R", CultureInfo.InvariantCulture), gameObject.name.EndsWith("(Clone)") ? gameObject.name[..^7] : gameObject.name);
        }
        /// <summary>On a client, takes the host's id for this game's copy of the object.</summary>
        internal void Mirror(ulong id) { NetworkObjectId = id; IsSpawned = true; }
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
