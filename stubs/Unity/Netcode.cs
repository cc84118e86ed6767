// Stand-in for Unity Netcode for GameObjects and Unity.Collections: a NetworkManager that is host
// or client, named messages carried by byte buffers, and network objects/behaviours. There is no
// transport: a message sent by the host is delivered locally to the handlers on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream stream;
        /// <summary>
        /// The allocator and maxSize are ignored and the stream grows without limit, unlike
        /// Netcode, where a maxSize of -1 fixes the capacity at size and writing past it throws
        /// OverflowException.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { stream = new MemoryStream(Math.Max(size, 0)); }
        public int Length => (int)stream.Length;
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            MemoryMarshal.Write(bytes, ref Unsafe(value));
            stream.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// oneByteChars is ignored and the text goes out as UTF-8 behind an int byte count, unlike
        /// Netcode, which writes a uint character count and then two bytes per character unless
        /// oneByteChars is set.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
            WriteValueSafe(b.Length);
            stream.Write(b, 0, b.Length);
        }
        public byte[] ToArray() => stream.ToArray();
        /// <summary>
        /// Does nothing here, while a Netcode writer or reader holds native memory that must be
        /// disposed.
        /// </summary>
        public void Dispose() { }
        private static ref T Unsafe<T>(in T v) where T : unmanaged { var copy = new T[] { v }; return ref copy[0]; }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] data;
        private int position;
        public FastBufferReader(byte[] data) { this.data = data; position = 0; }
        public int Length => data.Length;
        public int Position => position;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(data, position, size));
            position += size;
        }
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int n);
            if (n < 0 || position + n > data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = System.Text.Encoding.UTF8.GetString(data, position, n);
            position += n;
        }
        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;
        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager network;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager network) { this.network = network; }

        /// <summary>Every named message sent, for the host to watch: (name, receiver, bytes).</summary>
        public static event Action<string, ulong, byte[]> Sent;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored, and no bytes leave this machine: only a message addressed
        /// to the local client id reaches a handler.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = writer.ToArray();
            Sent?.Invoke(name, clientId, bytes);
            if (clientId == network.LocalClientId) Deliver(name, network.LocalClientId, bytes);
        }

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(name, id, writer, delivery);
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (!network.IsServer) throw new InvalidOperationException("Only the server can send to all clients.");
            SendNamedMessage(name, network.ConnectedClientsIds, writer, delivery);
        }

        /// <summary>Hands a message that came from <paramref name="senderClientId"/> to its handler.</summary>
        public void Deliver(string name, ulong senderClientId, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) h(senderClientId, new FastBufferReader(bytes));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        private readonly List<ulong> clients = new List<ulong>();

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient => IsClient && IsListening;
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public List<GameObject> NetworkPrefabs { get; } = new List<GameObject>();
        public void AddNetworkPrefab(GameObject prefab) { if (!NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab); }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            clients.Clear();
            clients.Add(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>
        /// Takes the client id as an argument, unlike Netcode's parameterless StartClient, where
        /// the server assigns the id.
        /// </summary>
        public bool StartClient(ulong localClientId)
        {
            IsClient = IsListening = true;
            IsServer = false;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>The host's side of a remote client connecting or leaving.</summary>
        public void ConnectClient(ulong id) { if (!clients.Contains(id)) clients.Add(id); OnClientConnectedCallback?.Invoke(id); }
        public void DisconnectClient(ulong id) { if (clients.Remove(id)) OnClientDisconnectCallback?.Invoke(id); }

        /// <summary>
        /// Everything is cleared at once and no disconnect callbacks run, so ShutdownInProgress is
        /// never seen as true; in Netcode the shutdown finishes on a later update.
        /// </summary>
        public void Shutdown()
        {
            ShutdownInProgress = true;
            IsServer = IsClient = IsListening = false;
            clients.Clear();
            ShutdownInProgress = false;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public uint GlobalObjectIdHash;
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }
        public bool DontDestroyWithOwner { get; set; }
        public bool SynchronizeTransform { get; set; } = true;
        public bool SceneMigrationSynchronization { get; set; }
        public bool SpawnWithObservers { get; set; } = true;
        public bool AutoObjectParentSync { get; set; } = true;
        /// <summary>
        /// No server check is made, unlike Netcode, which throws when a client calls Spawn; ids
        /// come from one counter shared by every NetworkObject.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) { NetworkObjectId = nextId++; IsSpawned = true; }
        public void Despawn(bool destroy = true) { IsSpawned = false; if (destroy) Destroy(gameObject); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        /// <summary>
        /// Settable here, while in Netcode IsOwner is read-only and follows from comparing
        /// OwnerClientId with the local client id.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour { }
    public class NetworkAnimator : NetworkBehaviour { public Animator Animator { get; set; } }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour { }
}
