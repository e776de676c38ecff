// Small working replacement for Mirror, the networking library (not the real one): messages
// written and read through Writer<T>/Reader<T>, host mode with its local connection, and a joining
// player over TCP on this machine. Each message is framed as its length, its type name, its fields;
// handlers run on the main thread in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() => w = new BinaryWriter(stream, Encoding.UTF8);
        public void WriteBool(bool value) => w.Write(value);
        public void WriteByte(byte value) => w.Write(value);
        public void WriteInt(int value) => w.Write(value);
        public void WriteDouble(double value) => w.Write(value);
        public void WriteString(string value) => w.Write(value);
        public void WriteBytesAndSize(byte[] buffer) { w.Write(buffer.Length); w.Write(buffer); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] bytes) => r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
        public bool ReadBool() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public int ReadInt() => r.ReadInt32();
        public double ReadDouble() => r.ReadDouble();
        public string ReadString() => r.ReadString();
        public byte[] ReadBytesAndSize() => r.ReadBytes(r.ReadInt32());
    }

    /// <summary>
    /// A plain list here: changes stay local and are never sent to clients, unlike Mirror's
    /// SyncList, which replicates each change made on the server.
    /// </summary>
    public class SyncList<T> : List<T> { }

    public class NetworkIdentity : Component
    {
        static uint last;
        public uint netId { get; private set; }
        /// <summary>
        /// Every identity gets its netId and a place in spawned as soon as it wakes; in Mirror the
        /// id stays 0 and the object is absent from spawned until the server spawns it.
        /// </summary>
        void Awake() { netId = ++last; NetworkServer.spawned[netId] = this; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
        public virtual void OnStartServer() { }
    }

    /// <summary>Seconds since this process started; a joined player takes the host's.</summary>
    public static class NetworkTime
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double offset;
        public static double time => clock.Elapsed.TotalSeconds + offset;
    }

    static class Wire
    {
        static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        static bool hooked;

        /// <summary>Queues work for the main thread.</summary>
        internal static void Post(Action a)
        {
            if (!hooked) { hooked = true; Engine.Ticks += () => { while (inbox.TryDequeue(out var x)) x(); }; }
            inbox.Enqueue(a);
        }

        internal static byte[] Pack<T>(string name, T msg)
        {
            var w = new NetworkWriter();
            w.WriteString(name);
            Writer<T>.write?.Invoke(w, msg);
            return w.ToArray();
        }

        internal static void Send(Stream s, byte[] payload)
        {
            lock (s) { s.Write(BitConverter.GetBytes(payload.Length), 0, 4); s.Write(payload, 0, payload.Length); }
        }

        /// <summary>Reads frames on a worker until the connection closes, then calls closed.</summary>
        internal static void Listen(Stream s, Action<byte[]> frame, Action closed)
        {
            new Thread(() =>
            {
                var r = new BinaryReader(s);
                try { while (true) frame(r.ReadBytes(r.ReadInt32())); }
                catch (Exception) { Post(closed); }
            }) { IsBackground = true }.Start();
        }
    }

    public class NetworkConnectionToClient
    {
        internal Stream stream;
        public int connectionId { get; internal set; }
        public bool isReady { get; internal set; }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            var bytes = Wire.Pack(typeof(T).FullName, message);
            if (stream == null) NetworkClient.Dispatch(bytes);
            else try { Wire.Send(stream, bytes); } catch (IOException) { }
        }
    }

    public static class NetworkServer
    {
        static TcpListener listener;
        public static bool active { get; private set; }
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>Starts the server on 127.0.0.1:port and starts every networked object on it.</summary>
        public static void Listen(int port)
        {
            // Mirror's Listen takes a connection limit and leaves the port to the transport, and
            // there OnStartServer runs as the server spawns each object rather than on every
            // behaviour at once.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;
            new Thread(Accept) { IsBackground = true }.Start();
            foreach (var b in UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None)) b.OnStartServer();
        }

        static void Accept()
        {
            for (int id = 1; ; id++)
            {
                var s = listener.AcceptTcpClient().GetStream();
                var conn = new NetworkConnectionToClient { connectionId = id, stream = s };
                var w = new NetworkWriter();
                w.WriteString("time");
                w.WriteDouble(NetworkTime.time);
                Wire.Send(s, w.ToArray());
                Wire.Post(() => connections[conn.connectionId] = conn);
                Wire.Listen(s, f => { if (new NetworkReader(f).ReadString() == "ready") Wire.Post(() => conn.isReady = true); },
                    () => connections.Remove(conn.connectionId));
            }
        }

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            foreach (var conn in new List<NetworkConnectionToClient>(connections.Values)) conn.Send(message);
        }
    }

    public static class NetworkClient
    {
        static readonly Dictionary<string, Action<NetworkReader>> handlers = new Dictionary<string, Action<NetworkReader>>();
        public static bool active { get; private set; }

        public static void ReplaceHandler<T>(Action<T> handler) where T : struct, NetworkMessage =>
            handlers[typeof(T).FullName] = r => handler(Reader<T>.read(r));

        /// <summary>The host's own player, on the server's local connection.</summary>
        public static void ConnectHost()
        {
            NetworkServer.localConnection = NetworkServer.connections[0] = new NetworkConnectionToClient { isReady = true };
            active = true;
        }

        /// <summary>Joins a host on this machine; says it is ready at once.</summary>
        public static void Connect(string address, int port)
        {
            // Blocks until TCP connects and throws if nothing is listening; Mirror's Connect takes
            // only an address, leaves the port to the transport and reports a failed attempt as a
            // disconnect instead of throwing.
            var s = new TcpClient(address, port).GetStream();
            active = true;
            Wire.Listen(s, f =>
            {
                var r = new NetworkReader(f);
                if (r.ReadString() == "time") NetworkTime.offset += r.ReadDouble() - NetworkTime.time;
                else Wire.Post(() => Dispatch(f));
            }, () => active = false);
            Wire.Send(s, Wire.Pack<object>("ready", null));
        }

        internal static void Dispatch(byte[] bytes)
        {
            var r = new NetworkReader(bytes);
            if (handlers.TryGetValue(r.ReadString(), out var h)) h(r);
        }
    }
}
