// Stand-in for FishNet (the game's networking): the NetworkManager with its server and client managers, prefab
// collections, NetworkObject/NetworkBehaviour, SyncVar and broadcasts. Objects are not replicated; broadcasts are
// written with GenericWriter<T>, sent to each connected client over loopback TCP and handed to the host's own client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; internal set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.ServerManager.Started;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.ClientManager.Started;
    }
}

namespace FishNet.Broadcast { public interface IBroadcast { } }
namespace FishNet.Transporting { public enum Channel : byte { Reliable, Unreliable } }
namespace FishNet.Connection
{
    public sealed class NetworkConnection { }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Value is a plain property here. FishNet's SyncVar sends changes made on the server to
    /// clients.
    /// </summary>
    public sealed class SyncVar<T>
    {
        public SyncVar(T initialValue = default) { Value = initialValue; }
        public T Value { get; set; }
    }
}

namespace FishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField] bool _isSpawnable = true;
        public bool IsSpawnable => _isSpawnable;
        public bool IsSpawned { get; internal set; }
        public void SetIsSpawnable(bool value) => _isSpawnable = value;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsDeinitializing { get; internal set; }
    }
}

namespace FishNet.Serializing
{
    public sealed class Writer
    {
        internal readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public Writer() { writer = new BinaryWriter(stream); }
        public void WriteString(string value) { writer.Write(value != null); if (value != null) writer.Write(value); }
    }

    public sealed class Reader
    {
        readonly BinaryReader reader;
        public Reader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public string ReadStringAllocated() => reader.ReadBoolean() ? reader.ReadString() : null;
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write;
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read;
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects
    {
        public abstract int GetObjectCount();
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);
    }

    public sealed class SinglePrefabObjects : PrefabObjects
    {
        public List<NetworkObject> Prefabs { get; } = new List<NetworkObject>();
        public override int GetObjectCount() => Prefabs.Count;
        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (!checkForDuplicates || !Prefabs.Contains(networkObject)) Prefabs.Add(networkObject);
        }
    }
}

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        readonly Dictionary<ushort, PrefabObjects> prefabs = new Dictionary<ushort, PrefabObjects>();
        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }
        public NetworkManager() { ServerManager = new ServerManager(this); ClientManager = new ClientManager(); }

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (!prefabs.TryGetValue(spawnableCollectionId, out PrefabObjects found) && createIfMissing)
                prefabs[spawnableCollectionId] = found = Activator.CreateInstance<T>();
            return found as T;
        }

        void Awake() { if (InstanceFinder.NetworkManager == null) InstanceFinder.NetworkManager = this; }
        void Update() => ClientManager.Dispatch();
        void OnDestroy()
        {
            ServerManager.StopConnection(); ClientManager.StopConnection();
            if (InstanceFinder.NetworkManager == this) InstanceFinder.NetworkManager = null;
        }
    }

    // Frames on the wire: the broadcast's type name, then its written bytes.
    internal static class Wire
    {
        internal static void Send(Stream stream, string type, byte[] payload)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(type); writer.Write(payload.Length); writer.Write(payload); writer.Flush();
        }
        internal static (string, byte[]) Receive(BinaryReader reader)
        {
            string type = reader.ReadString();
            return (type, reader.ReadBytes(reader.ReadInt32()));
        }
    }
}

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        readonly NetworkManager manager;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        internal ServerManager(NetworkManager manager) { this.manager = manager; }
        public bool Started { get; private set; }

        // Starts the server; a port above zero also listens for clients on 127.0.0.1.
        public void StartConnection(ushort port = 0)
        {
            Started = true;
            if (port == 0) return;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try { while (true) { TcpClient client = listener.AcceptTcpClient(); lock (clients) clients.Add(client); } }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void StopConnection()
        {
            Started = false;
            listener?.Stop(); listener = null;
            lock (clients) { foreach (TcpClient client in clients) client.Close(); clients.Clear(); }
        }

        public int ClientCount { get { lock (clients) return clients.Count; } }

        /// <summary>
        /// This only marks the object as spawned and ignores ownerConnection. FishNet also spawns
        /// the object on clients and gives ownership to that connection.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject networkObject = go.GetComponent<NetworkObject>();
            if (networkObject == null || !networkObject.IsSpawnable) throw new InvalidOperationException(go.name + " is not a spawnable network object.");
            networkObject.IsSpawned = true;
        }

        public void Despawn(GameObject go)
        {
            foreach (NetworkBehaviour behaviour in go.GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.IsDeinitializing = true;
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// requireAuthenticated and channel are ignored, so every connected client gets the message
        /// over TCP. In FishNet, a true requireAuthenticated limits sending to authenticated
        /// clients, and the message goes through the transport on the given channel.
        /// </summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) return;
            var writer = new Writer();
            GenericWriter<T>.Write(writer, message);
            byte[] payload = writer.stream.ToArray();
            if (manager.ClientManager.Started && manager.ClientManager.Local) manager.ClientManager.Enqueue(typeof(T).FullName, payload);
            lock (clients)
                foreach (TcpClient client in clients.ToArray())
                    try { Wire.Send(client.GetStream(), typeof(T).FullName, payload); }
                    catch (Exception) { client.Close(); clients.Remove(client); }
        }
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        readonly ConcurrentQueue<(string, byte[])> arrived = new ConcurrentQueue<(string, byte[])>();
        readonly Dictionary<string, List<(Delegate handler, Action<byte[], Channel> invoke)>> handlers = new Dictionary<string, List<(Delegate, Action<byte[], Channel>)>>();
        TcpClient connection;
        public bool Started { get; private set; }
        internal bool Local { get; private set; }

        // Port zero joins this process's own server (the host's client); otherwise connects to 127.0.0.1:port.
        public void StartConnection(ushort port = 0)
        {
            Started = true; Local = port == 0;
            if (Local) return;
            connection = new TcpClient();
            connection.Connect(IPAddress.Loopback, port);
            var reader = new BinaryReader(connection.GetStream());
            new Thread(() =>
            {
                try { while (true) arrived.Enqueue(Wire.Receive(reader)); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void StopConnection() { Started = false; connection?.Close(); connection = null; }

        internal void Enqueue(string type, byte[] payload) => arrived.Enqueue((type, payload));

        public void RegisterBroadcast<T>(Action<T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            string key = typeof(T).FullName;
            if (!handlers.TryGetValue(key, out var list)) handlers[key] = list = new List<(Delegate, Action<byte[], Channel>)>();
            list.Add((handler, (payload, channel) => handler(GenericReader<T>.Read(new Reader(payload)), channel)));
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handlers.TryGetValue(typeof(T).FullName, out var list)) list.RemoveAll(h => h.handler.Equals(handler));
        }

        /// <summary>
        /// Handlers here always get Channel.Reliable. FishNet passes the channel the broadcast
        /// arrived on.
        /// </summary>
        internal void Dispatch()
        {
            while (arrived.TryDequeue(out var message))
                if (Started && handlers.TryGetValue(message.Item1, out var list))
                    foreach (var h in list.ToArray()) h.invoke(message.Item2, Channel.Reliable);
        }
    }
}
