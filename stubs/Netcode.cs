// Stand-in for Unity.Netcode and Unity.Collections: buffers that really write and read values,
// a NetworkManager a host sets up, and a CustomMessagingManager that keeps its named handlers
// and every message sent, so a host can hand a message to a peer's handler as a transport would.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream data;
        /// <summary>
        /// The stream grows as needed and maxSize is ignored, unlike Netcode's writer, which throws
        /// OverflowException when a WriteValueSafe goes past its capacity (which is size when
        /// maxSize is left at -1).
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { data = new MemoryStream(size); }
        BinaryWriter W => new BinaryWriter(data, System.Text.Encoding.UTF8, true);
        public void WriteValueSafe(in int v) => W.Write(v);
        public void WriteValueSafe(in float v) => W.Write(v);
        public void WriteValueSafe(in ulong v) => W.Write(v);
        public void WriteValueSafe(in Vector3 v) { var w = W; w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public byte[] ToArray() => data.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly BinaryReader r;
        public FastBufferReader(byte[] bytes, Collections.Allocator allocator) { r = new BinaryReader(new MemoryStream(bytes)); }
        /// <summary>
        /// Reading past the end throws EndOfStreamException from BinaryReader here, where Netcode's
        /// reader throws OverflowException.
        /// </summary>
        public void ReadValueSafe(out int v) => v = r.ReadInt32();
        public void ReadValueSafe(out float v) => v = r.ReadSingle();
        public void ReadValueSafe(out ulong v) => v = r.ReadUInt64();
        public void ReadValueSafe(out Vector3 v) => v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        public readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>Every message sent: its name, the client it goes to, and its bytes.</summary>
        public readonly List<(string name, ulong to, byte[] bytes)> Sent = new List<(string, ulong, byte[])>();
        readonly NetworkManager owner;
        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => Handlers[name] = handler;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter w, NetworkDelivery d = NetworkDelivery.ReliableSequenced)
            => Sent.Add((name, clientId, w.ToArray()));

        public void SendNamedMessageToAll(string name, FastBufferWriter w, NetworkDelivery d = NetworkDelivery.ReliableSequenced)
        {
            foreach (var c in owner.ConnectedClientsIds)
                if (c != owner.LocalClientId) SendNamedMessage(name, c, w, d);
        }

        /// <summary>Hands bytes to this peer's handler, as the transport does on arrival.</summary>
        public void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (Handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(bytes, Collections.Allocator.Temp));
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public struct NetworkTime
    {
        public double Time;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsListening, IsServer, IsHost;
        public ulong LocalClientId;
        public List<ulong> ConnectedClientsIds = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager;
        public NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        public NetworkTime ServerTime => new NetworkTime { Time = UnityEngine.Time.time };

        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        public ulong NetworkObjectId;

        /// <summary>Gives the object its id and lists it with the spawn manager.</summary>
        public void Spawn()
        {
            // This runs whether or not a server is listening, and with no Singleton the object
            // only gets an id. Netcode's Spawn throws NotListeningException when the manager is
            // not listening.
            NetworkObjectId = nextId++;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }
}
