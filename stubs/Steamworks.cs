// Stand-in for Steam's lobby service (not the real Steamworks.NET): lobby ids and lobby data kept in memory.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public bool IsValid() => m_SteamID != 0;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        static ulong last = 109775240000000000;
        static readonly Dictionary<ulong, Dictionary<string, string>> lobbies = new Dictionary<ulong, Dictionary<string, string>>();

        /// <summary>
        /// The id comes back at once; in Steamworks.NET CreateLobby takes a lobby type and a member
        /// limit, and the id arrives later in a LobbyCreated_t callback.
        /// </summary>
        public static CSteamID CreateLobby()
        {
            lobbies[++last] = new Dictionary<string, string>();
            return new CSteamID(last);
        }

        public static bool IsLobby(CSteamID lobby) => lobbies.ContainsKey(lobby.m_SteamID);

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            if (!lobbies.TryGetValue(lobby.m_SteamID, out var data)) return false;
            data[key] = value;
            return true;
        }

        /// <summary>Empty text for a key that isn't set.</summary>
        public static string GetLobbyData(CSteamID lobby, string key) =>
            lobbies.TryGetValue(lobby.m_SteamID, out var data) && data.TryGetValue(key, out var v) ? v : "";
    }
}
