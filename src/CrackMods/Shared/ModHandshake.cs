/*
 * Keeps players whose sets of CRACK mods differ out of each other's lobbies, and names each mod
 * that differs. LocalToken sorts the loaded plugins whose GUID has the shared prefix and joins
 * their versions into one token. Only one plugin acts on the lobby events: the one with the first
 * prefixed GUID, matched against the GUID that Install stored. That plugin writes its token into
 * the Steam lobby data when a lobby is created or refreshed. Before a join it compares the host's
 * token with its own, fails the join on a mismatch and stores a reason, which then replaces the
 * next generic join-failed message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace CrackMods.Shared
{
    // Refuses to join a lobby when its host runs a different set of CrackMods, saying exactly
    // which one. Every CRACK mod's GUID starts with the prefix below; each plugin may expose an
    // HandshakeExtra static property, mixed into its version.
    internal static class ModHandshake
    {
        internal const string GuidPrefix = "com.pelvitra.crack.";
        const string LobbyKey = "cmods";
        static string _ownGuid;
        static string _pendingReason;

        /// <summary>
        /// Sorting by GUID makes two machines with the same mods build the same token, whatever
        /// order the mods loaded in. Each entry is the GUID minus the prefix, "=", then the
        /// version, plus "+extra" when the plugin's type has a static HandshakeExtra getter, e.g.
        /// "radio=0.1.0".
        /// </summary>
        internal static string LocalToken()
        {
            var parts = new List<string>();
            foreach (var kv in Chainloader.PluginInfos.OrderBy(k => k.Key))
            {
                if (!kv.Key.StartsWith(GuidPrefix)) continue;
                var s = kv.Key.Substring(GuidPrefix.Length) + "=" + kv.Value.Metadata.Version;
                var instance = kv.Value.Instance;
                var prop = instance != null ? AccessTools.Property(instance.GetType(), "HandshakeExtra") : null;
                if (prop != null && prop.GetGetMethod() != null && prop.GetGetMethod().IsStatic)
                    s += "+" + prop.GetValue(null, null);
                parts.Add(s);
            }
            return string.Join(";", parts);
        }

        /// <summary>
        /// Several mods carry this class, so only the holder of the first sorted prefixed GUID
        /// answers. If Install has not run, _ownGuid is null and this is false whenever any
        /// prefixed plugin is loaded.
        /// </summary>
        static bool IsLeader(string ownGuid)
        {
            var first = Chainloader.PluginInfos.Keys.Where(k => k.StartsWith(GuidPrefix)).OrderBy(k => k).FirstOrDefault();
            return first == null || first == ownGuid;
        }

        internal static void Install(string ownGuid)
        {
            _ownGuid = ownGuid;
        }

        static void Publish(SteamLobby lobby)
        {
            if (!IsLeader(_ownGuid) || lobby == null || !lobby.currentLobbyID.IsValid()) return;
            string token = LocalToken();
            SteamMatchmaking.SetLobbyData(lobby.currentLobbyID, LobbyKey, token);
            Debug.Log("[CrackMods] lobby mods: " + token);
        }

        /// <summary>
        /// Pieces without "=" are dropped, then every name missing on one side or holding a
        /// different value is listed in sorted order. E.g. host "" and local "radio=0.1.0" give
        /// "radio: host doesn't have it, you 0.1.0".
        /// </summary>
        internal static string Describe(string host, string local)
        {
            Dictionary<string, string> Parse(string token) =>
                (token ?? "").Split(';').Where(pair => pair.Contains("="))
                    .ToDictionary(pair => pair.Substring(0, pair.IndexOf('=')), pair => pair.Substring(pair.IndexOf('=') + 1));
            var theirs = Parse(host);
            var ours = Parse(local);
            var problems = new List<string>();
            foreach (var name in theirs.Keys.Union(ours.Keys).OrderBy(k => k))
            {
                theirs.TryGetValue(name, out string h);
                ours.TryGetValue(name, out string o);
                if (h != o)
                    problems.Add(name + ": host " + (h ?? "doesn't have it") + ", you " + (o ?? "don't have it"));
            }
            return "CrackMods don't match the host. " + string.Join(". ", problems);
        }

        /// <summary>
        /// Publishing again on refresh keeps the token in the lobby data after the game rewrites
        /// that data.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobby), "OnLobbyCreated")]
        static class PublishPatch
        {
            static void Postfix(SteamLobby __instance)
            {
                Publish(__instance);
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "RefreshModdedLobbyData")]
        static class RefreshPatch
        {
            static void Postfix(SteamLobby __instance)
            {
                Publish(__instance);
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "HostIsInLobby")]
        static class JoinCheckPatch
        {
            /// <summary>
            /// Returning false skips the original and reports the host as absent, so the join
            /// fails; equal tokens let the original run.
            /// </summary>
            static bool Prefix(CSteamID lobby, ref bool __result)
            {
                if (!IsLeader(_ownGuid)) return true;
                string host = SteamMatchmaking.GetLobbyData(lobby, LobbyKey);
                string local = LocalToken();
                if (host == local) return true;
                _pendingReason = Describe(host, local);
                Debug.LogWarning("[CrackMods] refusing to join: " + _pendingReason);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(SteamLobby), "FailConnect")]
        static class FailMessagePatch
        {
            /// <summary>
            /// Only the generic join-failed key is replaced, and the reason is cleared after one
            /// use, so later failures show the normal message.
            /// </summary>
            static void Prefix(ref string messageKey)
            {
                if (_pendingReason == null || messageKey != "Error_JoinFailed") return;
                messageKey = _pendingReason;
                _pendingReason = null;
            }
        }
    }
}
