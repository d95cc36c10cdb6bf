/*
 * Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which this machine lacks; not a
 * rebuild of it. A NetworkManager starts as host or client over one plain TCP connection per
 * client on this machine; named messages are carried as length-prefixed frames, and everything
 * received is handled on the main thread in the manager's Update, once per frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkClient
    {
        public ulong ClientId { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable here; in Netcode for GameObjects, IsOwner and IsSpawned are read-only and
        /// follow the object's NetworkObject.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsSpawned { get; set; }
    }

    /// <summary>
    /// Keeps its value on this machine only; Unity's NetworkVariable sends the server's writes on
    /// to clients.
    /// </summary>
    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) { Value = value; }
        public T Value { get; set; }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }

        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        private TcpListener listener;
        private Link server;
        private ulong nextClientId = 1;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        /// <summary>The port the host listens on, once started.</summary>
        public int Port { get; private set; }

        /// <summary>Starts as host; with a port, clients can connect on address:port (0 picks a free port).</summary>
        public void StartHost(string address = null, int? port = null)
        {
            // Takes an address and port and returns nothing; Unity's StartHost takes no arguments,
            // returns whether it started and gets its port from the transport.
            Begin(true, 0);
            ConnectedClients[0] = new NetworkClient();
            if (port.HasValue)
            {
                listener = new TcpListener(IPAddress.Parse(address ?? "127.0.0.1"), port.Value);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(Accept) { IsBackground = true }.Start();
            }
            OnClientConnectedCallback?.Invoke(0);
        }

        /// <summary>Connects to a host; IsConnectedClient turns true when the host's welcome arrives.</summary>
        public void StartClient(string address, int port)
        {
            // Connects at once over TCP; Unity's StartClient takes no arguments, returns a bool
            // and takes the address from its transport.
            var socket = new TcpClient();
            socket.Connect(address, port);
            Begin(false, 0);
            server = new Link(socket);
            new Thread(() => Read(server, ServerClientId)) { IsBackground = true }.Start();
        }

        public void Shutdown()
        {
            listener?.Stop();
            server?.Close();
            foreach (var link in links.Values.ToArray()) link.Close();
            links.Clear();
            ConnectedClients.Clear();
            IsListening = IsServer = IsConnectedClient = false;
            if (Singleton == this) Singleton = null;
        }

        private void Begin(bool host, ulong id)
        {
            IsListening = true;
            IsServer = host;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton ??= this;
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }

        private void OnDestroy() => Shutdown();

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var link = new Link(listener.AcceptTcpClient());
                    inbox.Enqueue(() => Admit(link));
                }
            }
            catch (Exception) { }
        }

        private void Admit(Link link)
        {
            if (!IsListening) { link.Close(); return; }
            var id = nextClientId++;
            links[id] = link;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            link.Send(writer => { writer.Write((byte)1); writer.Write(id); });
            new Thread(() => Read(link, id)) { IsBackground = true }.Start();
            OnClientConnectedCallback?.Invoke(id);
        }

        /// <summary>Frames: 1 = welcome with the client's id, 2 = named message (name, payload).</summary>
        private void Read(Link link, ulong peer)
        {
            try
            {
                var reader = new BinaryReader(link.Stream, Encoding.UTF8);
                while (true)
                {
                    var length = reader.ReadInt32();
                    var frame = new BinaryReader(new MemoryStream(reader.ReadBytes(length)), Encoding.UTF8);
                    var kind = frame.ReadByte();
                    if (kind == 1)
                    {
                        var id = frame.ReadUInt64();
                        inbox.Enqueue(() => { LocalClientId = id; IsConnectedClient = true; OnClientConnectedCallback?.Invoke(id); });
                    }
                    else if (kind == 2)
                    {
                        var name = frame.ReadString();
                        var payload = frame.ReadBytes(length);
                        inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, peer, payload));
                    }
                }
            }
            catch (Exception) { }
            inbox.Enqueue(() => Lost(peer));
        }

        private void Lost(ulong peer)
        {
            if (!IsListening) return;
            if (!IsServer) { Shutdown(); OnClientDisconnectCallback?.Invoke(LocalClientId); return; }
            if (!links.Remove(peer, out var link)) return;
            link.Close();
            ConnectedClients.Remove(peer);
            OnClientDisconnectCallback?.Invoke(peer);
        }

        internal void Transmit(string name, ulong recipient, byte[] payload)
        {
            if (recipient == LocalClientId) { inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, LocalClientId, payload)); return; }
            var link = IsServer ? (links.TryGetValue(recipient, out var client) ? client : null) : (recipient == ServerClientId ? server : null);
            link?.Send(writer => { writer.Write((byte)2); writer.Write(name); writer.Write(payload); });
        }

        private sealed class Link
        {
            private readonly TcpClient socket;
            internal Link(TcpClient socket) { this.socket = socket; socket.NoDelay = true; Stream = socket.GetStream(); }
            internal NetworkStream Stream { get; }

            internal void Send(Action<BinaryWriter> write)
            {
                var body = new MemoryStream();
                using (var writer = new BinaryWriter(body, Encoding.UTF8, true)) write(writer);
                var frame = BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray();
                try { lock (this) Stream.Write(frame, 0, frame.Length); }
                catch (Exception) { Close(); }
            }

            internal void Close() => socket.Close();
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored, so every message goes in order over the one TCP
        /// stream; Unity honors the unreliable delivery modes.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            owner.Transmit(name, clientId, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> bytes;
        private readonly int maxSize;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed list; Unity's writer allocates
        /// native memory that Dispose frees, while Dispose here does nothing.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            bytes = new List<byte>(size);
            this.maxSize = maxSize < size ? size : maxSize;
        }

        public int Length => bytes.Count;

        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            WriteBytesSafe(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1)).ToArray());

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            var count = size < 0 ? value.Length : size;
            if (bytes.Count + count > maxSize) throw new OverflowException("Writing past the end of the buffer.");
            bytes.AddRange(value.Skip(offset).Take(count));
        }

        public byte[] ToArray() => bytes.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] data) { this.data = data; }

        public int Length => data.Length;

        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var size = Unsafe.SizeOf<T>();
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer.");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }

        public void ReadBytes(ref byte[] value, int size, int offset = 0)
        {
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer.");
            Array.Copy(data, position, value, offset, size);
            position += size;
        }
    }
}
