/*
 * ListMsg carries the station list. Relay's Update drives everything each frame: it ticks Net, and
 * once a second it scans all radios to find the custom stations that switched-on radios are tuned
 * to, setting each feed's Listening to match. It then ticks every feed, and on the server keeps
 * one StreamSource per wanted station that has a URL. When the server is not active, all sources
 * are stopped and discarded.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;

namespace CrackRadio
{
    /// <summary>
    /// Names and Streams are parallel arrays indexed by station.
    /// </summary>
    public struct ListMsg : NetworkMessage
    {
        public bool    Vanilla;
        public string[] Names;
        public bool[]  Streams;
    }

    internal sealed class Relay : MonoBehaviour
    {
        private float _scanAt;
        private readonly Dictionary<int, StreamSource> _sources = new Dictionary<int, StreamSource>();
        private readonly HashSet<int> _wanted = new HashSet<int>();

        private void Update()
        {
            Net.Tick();

            // Once a second, find which custom stations a switched-on radio is tuned to.
            if (Time.unscaledTime >= _scanAt)
            {
                // Unscaled time keeps the scan at once a second whatever the time scale.
                _scanAt = Time.unscaledTime + 1f;
                _wanted.Clear();
                foreach (var radio in FindObjectsByType<Radio>(FindObjectsSortMode.None))
                {
                    // For example, station 7 with an Offset of 5 is slot 2; negative or
                    // out-of-range slots are skipped.
                    var slot = radio.Networkstation - Stations.Offset;
                    if (radio.NetworkisOn && slot >= 0 && slot < Stations.Custom.Count && Stations.Custom[slot].Feed != null)
                        _wanted.Add(slot);
                }
                for (int i = 0; i < Stations.Custom.Count; i++)
                    if (Stations.Custom[i].Feed != null) Stations.Custom[i].Feed.Listening = _wanted.Contains(i);
            }

            foreach (var s in Stations.Custom) s.Feed?.Tick();

            if (!NetworkServer.active)
            {
                foreach (var source in _sources.Values) source.Stop();
                _sources.Clear();
                return;
            }

            foreach (var i in _wanted)
            {
                var url = Stations.Custom[i].Url;
                // A source, once created, stays in the dictionary; when it is no longer wanted, it
                // receives false in Tick.
                if (url != null && !_sources.ContainsKey(i)) _sources[i] = new StreamSource(i, url);
            }

            foreach (var pair in _sources) pair.Value.Tick(_wanted.Contains(pair.Key));
        }
    }
}
