/*
 * Registers Mirror serializers for the station-list and chunk messages, and on every Tick follows
 * whether the client and server are active. When the client becomes active it installs handlers.
 * While no client is active, local stations are used. The server sends the host's station list
 * once to each ready remote connection, keeping their ids in a set that is pruned as connections
 * go and cleared when the server stops. Each received chunk is routed to the feed of the custom
 * station it names.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace CrackRadio
{
    internal static class Net
    {
        /// <summary>
        /// The last seen active states, so Tick acts only when one changes.
        /// </summary>
        private static bool _server, _client;

        /// <summary>Registers the message serializers.</summary>
        public static void Init()
        {
            Writer<ListMsg>.write = (w, m) =>
            {
                w.WriteBool(m.Vanilla);
                // The count comes first, then one name and stream flag per entry, the order the
                // reader expects; Streams needs at least Names.Length entries.
                w.WriteInt(m.Names.Length);
                for (int i = 0; i < m.Names.Length; i++) { w.WriteString(m.Names[i]); w.WriteBool(m.Streams[i]); }
            };
            Reader<ListMsg>.read = r =>
            {
                var m = new ListMsg { Vanilla = r.ReadBool() };
                // For example, a count of -5 yields empty arrays, and a count above MaxIndex reads
                // only MaxIndex pairs.
                var n = Mathf.Clamp(r.ReadInt(), 0, RadioPatches.MaxIndex); // do not size an array from the packet unchecked
                m.Names = new string[n]; m.Streams = new bool[n];
                for (int i = 0; i < n; i++) { m.Names[i] = r.ReadString(); m.Streams[i] = r.ReadBool(); }
                return m;
            };

            Writer<ChunkMsg>.write = (w, m) =>
            {
                w.WriteByte(m.Station);
                w.WriteDouble(m.Air);
                // The length prefix written here is what ReadBytesAndSize reads back.
                w.WriteBytesAndSize(m.Data);
            };
            Reader<ChunkMsg>.read = r => new ChunkMsg
            {
                Station = r.ReadByte(),
                Air = r.ReadDouble(),
                Data = r.ReadBytesAndSize(),
            };
        }

        /// <summary>
        /// Ids of the connections that have already been sent the station list.
        /// </summary>
        private static readonly HashSet<int> listed = new HashSet<int>();

        /// <summary>
        /// Follows the client and server state; on the server, sends the station list once to each ready remote connection.
        /// </summary>
        public static void Tick()
        {
            if (NetworkClient.active != _client)
            {
                _client = NetworkClient.active;
                // Handlers are installed again each time the client becomes active, so a restarted
                // client still gets both messages.
                if (_client) { NetworkClient.ReplaceHandler<ListMsg>(OnList); NetworkClient.ReplaceHandler<ChunkMsg>(OnChunk); }
            }
            if (!_client) Stations.UseLocal();

            if (NetworkServer.active != _server)
            {
                _server = NetworkServer.active;
                // Clearing lets a new server session send the list to every connection again.
                if (!_server) listed.Clear();
            }
            if (!_server) return;

            // Ids of closed connections are dropped, so a reused id receives the list again.
            listed.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));

            // The host's own connection is skipped, and Add returns false for an id already sent
            // to, so each connection gets the list once.
            foreach (var conn in NetworkServer.connections.Values)
                if (conn != null && conn != NetworkServer.localConnection && conn.isReady && listed.Add(conn.connectionId))
                    conn.Send(Stations.HostList());
        }

        public static void Broadcast(ChunkMsg m) => NetworkServer.SendToAll(m);

        /// <summary>
        /// A host keeps its own list and ignores this message.
        /// </summary>
        private static void OnList(ListMsg m) { if (!NetworkServer.active) Stations.UseHost(m); }

        private static void OnChunk(ChunkMsg m)
        {
            // A chunk can name a slot the client does not have.
            var feed = m.Station < Stations.Custom.Count ? Stations.Custom[m.Station].Feed : null;
            // A slot with no feed gives null, and its chunk is ignored.
            feed?.Push(m.Air, m.Data);
        }
    }
}
