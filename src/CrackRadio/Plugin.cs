/*
 * Adds custom stations to the game's radio. Each sub-folder of the configured folder becomes a
 * station: local audio files, or an internet stream when the folder holds only a link file. Awake
 * binds the config, scans the folders, patches Radio and starts a persistent hidden object whose
 * Loader coroutine loads the clips and their loudness gains. Every radio's station array is the
 * four vanilla stations (when Offset is 4) followed by Stations.Custom. Custom holds the player's
 * own stations, or a list matched to the host's names, so station indexes agree across players. A
 * file station's Tick maps the shared game time onto its looping tracks, so every listener is at
 * the same point in the same song.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CrackMods.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CrackRadio
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.pelvitra.crack.radio";
        public const string Name = "CRACK Custom Radio";
        public const string Version = "0.1.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> IncludeVanilla;
        internal static ConfigEntry<float> Volume, ShelfOffset;

        /// <summary>
        /// Scan runs before PatchAll so the Radio Awake postfix already finds the custom stations.
        /// The loudness cache is loaded before Loader starts measuring tracks.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            IncludeVanilla = Config.Bind("Radio", "IncludeVanilla", true,
                "Keep the game's 4 stations ahead of your own. Set it the same for everyone so station numbers line up.");
            var folder = Config.Bind("Radio", "Folder", "CustomRadio",
                "Station folders live here (relative to the CRACK folder, or a full path). One sub-folder per station; its MP3 / OGG / WAV files play in name order.");

            Volume = Config.Bind("Radio", "Volume", 1f, "Multiplier of the game's radio volume for custom and stream stations.");
            ShelfOffset = Config.Bind("Cart", "ShelfOffset", 0f, "Metres added to the radio's height on the golf cart's shelf.");

            ModHandshake.Install(Guid);
            Net.Init();
            Loudness.LoadCache(Path.Combine(Paths.CachePath, "CrackRadio.loudness.txt"));
            Stations.Scan(Path.Combine(Paths.GameRootPath, folder.Value));
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // HideAndDontSave together with DontDestroyOnLoad keeps the loader and relay alive
            // across scene changes.
            var go = new GameObject("CrackRadio_Loader");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Stations.Loader>();
            go.AddComponent<Relay>();
            Log.LogInfo(Name + " " + Version + " loaded, " + Stations.Custom.Count + " custom station(s), " + Stations.Count + " total");
        }
    }

    // A station keeps its own clock: resynced on every tune-in, so playback is continuous.
    internal sealed class Station
    {
        public readonly string Name;
        public readonly string[] Files;
        /// <summary>
        /// Loader.Load appends to Tracks and Gains together, so index n of one matches index n of
        /// the other. A skipped file adds to neither.
        /// </summary>
        public readonly List<AudioClip> Tracks = new List<AudioClip>();
        public readonly List<float> Gains = new List<float>();
        public string Url;
        public StreamFeed Feed;
        public readonly RadioStation Slot;
        public bool Ready;
        /// <summary>
        /// _starts[i] is the second at which track i begins within one loop, and _total is the loop
        /// length.
        /// </summary>
        double[] _starts;
        double _total;

        public Station(string name, string[] files)
        {
            Name = name;
            Files = files;
            Slot = new RadioStation { nameKey = name, volume = 1f };
        }

        /// <summary>
        /// E.g. track lengths 180 and 240 give starts {0, 180} and a 420 s loop. A station with no
        /// playable tracks stays not Ready, so Tick returns 0.
        /// </summary>
        public void Finish()
        {
            _starts = new double[Tracks.Count];
            for (int i = 0; i < Tracks.Count; i++)
            {
                _starts[i] = _total;
                _total += Tracks[i].length;
            }
            Ready = _total > 0;
        }

        /// <summary>
        /// The loop position is the game time modulo the loop length. E.g. now 1020 with a 420 s
        /// loop gives playhead 180, which is an exact hit on track 1, so the result is 0 s into it.
        /// As a side effect the slot's clip and clamped volume are set for that track.
        /// </summary>
        public double Tick(double now)
        {
            if (!Ready) return 0;
            double playhead = now - Math.Floor(now / _total) * _total;
            int n = Array.BinarySearch(_starts, playhead);
            // When there is no exact hit, ~n is the first start above the playhead, and one less
            // is the track that contains it.
            if (n < 0) n = ~n - 1;
            n = Mathf.Clamp(n, 0, Tracks.Count - 1);
            Slot.clip = Tracks[n];
            Slot.volume = Mathf.Clamp01(Loudness.VanillaVolume * Gains[n] * Plugin.Volume.Value);
            return Math.Max(0, playhead - _starts[n]);
        }
    }

    internal static class Stations
    {
        // Custom is the list in use: the player's own stations (Own), or the host's once joined.
        internal static readonly List<Station> Custom = new List<Station>();
        /// <summary>
        /// Own is filled once by Scan and keeps its stations for the whole session. Custom is
        /// cleared and refilled by Use.
        /// </summary>
        static readonly List<Station> Own = new List<Station>();
        /// <summary>
        /// Null means no host list is in use. Otherwise the host's vanilla choice overrides the
        /// local IncludeVanilla setting.
        /// </summary>
        static bool? hostVanilla;
        /// <summary>
        /// Only file stations from Scan are mapped here. Streams and silent placeholders are not,
        /// so Of returns null for them and Radio's own logic handles them.
        /// </summary>
        static readonly Dictionary<RadioStation, Station> bySlot = new Dictionary<RadioStation, Station>();
        static readonly string[] audioExts = { ".mp3", ".ogg", ".wav" }, linkExts = { ".url", ".m3u", ".pls" };

        /// <summary>
        /// ?? binds before ?:, so the host's choice decides when it is set. Otherwise vanilla
        /// stations are kept if configured or if no custom station exists, so the radio is never
        /// left empty.
        /// </summary>
        internal static int Offset => hostVanilla ?? (Plugin.IncludeVanilla.Value || Custom.Count == 0) ? 4 : 0;
        internal static int Count => Math.Max(1, Offset + Custom.Count);

        internal static Station Of(RadioStation slot) => slot != null && bySlot.TryGetValue(slot, out var s) ? s : null;

        /// <summary>
        /// The order here defines the station indexes: vanilla 0–3 when kept, then Custom in order.
        /// </summary>
        internal static RadioStation[] Build(RadioStation[] vanilla)
        {
            var list = Offset > 0 ? vanilla.ToList() : new List<RadioStation>();
            list.AddRange(Custom.Select(s => s.Slot));
            return list.ToArray();
        }

        /// <summary>
        /// A leading number, an optional separator and spaces are stripped, and every "*" is
        /// removed. E.g. "01 - Rock*" gives "Rock".
        /// </summary>
        static string DisplayName(string folder)
        {
            return System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(folder), @"^\d+\s*[-_.]?\s*", "")
                .Replace("*", "").Trim();
        }

        internal static void Scan(string root)
        {
            Directory.CreateDirectory(root);
            string readme = Path.Combine(root, "README.txt");
            if (!File.Exists(readme))
                File.WriteAllText(readme,
                    "Make one folder here per radio station and put MP3, OGG or WAV files in it.\r\n" +
                    "Stations are ordered by folder name, songs by file name. A leading number such as\r\n" +
                    "\"01 - \" is left off the radio's display. Everyone in the lobby should have the same\r\n" +
                    "folders and files, or you will hear different music.\r\n" +
                    "A folder holding a .url, .m3u or .pls file with an http(s) link instead of audio files plays that internet radio stream.\r\n");
            // Audio files take precedence. A stream URL is only looked for when the folder has
            // none, and it is the first http(s) link found in any .url, .m3u or .pls file. Folders
            // with neither, or whose name strips to nothing (e.g. "01"), are skipped.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var files = Directory.GetFiles(dir)
                    .Where(f => audioExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
                string name = DisplayName(dir);
                string url = files.Length > 0 ? null : Directory.GetFiles(dir).Where(f => linkExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Select(f => System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f), @"https?://[^\s""'<>]+").Value).FirstOrDefault(u => u.Length > 0);
                if ((files.Length == 0 && url == null) || name.Length == 0) continue;
                var s = new Station(name, files) { Url = url };
                if (url != null) s.Feed = new StreamFeed(s.Slot);
                else bySlot[s.Slot] = s;
                Own.Add(s);
            }
            Custom.AddRange(Own);
        }

        /// <summary>
        /// Names and stream flags are sent in Custom order, which gives the receivers the same
        /// station indexes.
        /// </summary>
        internal static ListMsg HostList() => new ListMsg
        {
            Vanilla = Offset > 0,
            Names = Custom.Select(s => s.Name).ToArray(),
            Streams = Custom.Select(s => s.Feed != null).ToArray(),
        };

        // Lines the stations up with the host's: the player's own station of that name and kind, else a silent one.
        internal static void UseHost(ListMsg m)
        {
            var list = new List<Station>();
            for (int i = 0; i < m.Names.Length; i++)
            {
                // The !list.Contains check lets two host stations with the same name claim
                // different local ones. A name with no local match gets a station with no files,
                // which stays silent.
                var s = Own.FirstOrDefault(o => o.Name == m.Names[i] && (o.Feed != null) == m.Streams[i] && !list.Contains(o)) ?? new Station(m.Names[i], new string[0]);
                // A match must already be of the same kind, so this only gives a placeholder for a
                // host stream its own feed.
                if (m.Streams[i] && s.Feed == null) s.Feed = new StreamFeed(s.Slot);
                list.Add(s);
            }
            hostVanilla = m.Vanilla;
            Use(list);
            Plugin.Log.LogInfo("Using the host's " + Count + " station(s): " + string.Join(", ", m.Names));
        }

        /// <summary>
        /// Does nothing unless a host list is in use, so repeated calls are harmless.
        /// </summary>
        internal static void UseLocal()
        {
            if (hostVanilla == null) return;
            hostVanilla = null;
            Use(Own);
        }

        static void Use(List<Station> list)
        {
            // Only feeds of host-only placeholders are destroyed. The player's own stations keep
            // theirs for a later UseLocal.
            foreach (var s in Custom) if (!list.Contains(s) && !Own.Contains(s)) s.Feed?.Destroy();
            Custom.Clear();
            Custom.AddRange(list);
            // Radios that already exist are rebuilt so they pick up the new list at once.
            foreach (var radio in UnityEngine.Object.FindObjectsByType<Radio>(FindObjectsSortMode.None)) RadioPatches.Rebuild(radio);
        }

        internal sealed class Loader : MonoBehaviour
        {
            /// <summary>
            /// Files load one at a time in name order, and only for Own stations. Streams are
            /// skipped, and placeholders made by UseHost are never loaded.
            /// </summary>
            IEnumerator Start()
            {
                foreach (var s in Own)
                {
                    if (s.Feed != null) continue;
                    foreach (var f in s.Files) yield return Load(s, f);
                    s.Finish();
                    var minutes = s.Tracks.Sum(t => t.length) / 60f;
                    Plugin.Log.LogInfo($"Station '{s.Name}': {s.Tracks.Count}/{s.Files.Length} tracks, {minutes:0.0} min");
                }
            }

            static IEnumerator Load(Station s, string file)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                AudioType type = ext == ".mp3" ? AudioType.MPEG : ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
                // AbsoluteUri turns the local path into a file URI, which the web request needs.
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
                {
                    var h = (DownloadHandlerAudioClip)req.downloadHandler;
                    // MP3 and OGG clips stay compressed in memory; WAV is decoded.
                    h.compressed = type != AudioType.WAV;
                    yield return req.SendWebRequest();
                    var clip = req.result == UnityWebRequest.Result.Success ? h.audioClip : null;
                    // Failed or zero-length files are logged and skipped, so Finish only sees
                    // playable tracks.
                    if (clip == null || clip.length <= 0)
                    {
                        Plugin.Log.LogWarning($"Skipped '{file}': {req.error ?? "not playable audio"}");
                        yield break;
                    }
                    clip.name = Path.GetFileNameWithoutExtension(file);
                    s.Tracks.Add(clip);
                    float db;
                    // A cached value for the file spares a new measurement.
                    if (!Loudness.Cached(file, out db)) db = Loudness.Measure(file, clip);
                    s.Gains.Add(Loudness.Gain(db, clip.channels));
                }
            }
        }
    }

    [HarmonyPatch(typeof(Radio))]
    static class RadioPatches
    {
        /// <summary>
        /// This is the upper clamp that StationLimit puts into ApplyState in place of its hardcoded
        /// 3.
        /// </summary>
        internal static int MaxIndex = 63;
        static readonly Dictionary<Radio, RadioStation[]> vanilla = new Dictionary<Radio, RadioStation[]>();

        [HarmonyPostfix, HarmonyPatch("Awake")]
        static void Awake(Radio __instance)
        {
            // The original array is stored before it is replaced, so Rebuild recombines the
            // vanilla slots with the new list instead of stacking onto an extended array.
            vanilla[__instance] = StationsRef(__instance);
            StationsRef(__instance) = Stations.Build(StationsRef(__instance));
        }

        internal static void Rebuild(Radio radio)
        {
            if (vanilla.TryGetValue(radio, out var four)) StationsRef(radio) = Stations.Build(four);
        }

        [HarmonyPostfix, HarmonyPatch("OnStartServer")]
        static void OnStartServer(Radio __instance)
        {
            // A station index left over from a larger list falls back to 0.
            if (__instance.Networkstation >= Stations.Count) __instance.Networkstation = 0;
        }

        /// <summary>
        /// Maps any station index onto the four physical buttons, e.g. station 6 lights button 2.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("AnimateButtons")]
        static void AnimateButtons(ref int index) => index %= 4;

        /// <summary>
        /// File stations take their playhead from their own clock; streams, vanilla stations and
        /// placeholders run the original.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("StationPlayhead")]
        static bool StationPlayhead(Radio __instance, int index, ref double __result)
        {
            var s = Stations.Of(StationsRef(__instance)[index]);
            if (s == null) return true;
            __result = s.Tick(GameTime.Now);
            return false;
        }

        /// <summary>
        /// Ticking every custom station before each Radio update keeps the slot clips on the
        /// current track.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("Update")]
        static void Update()
        {
            double now = GameTime.Now;
            foreach (var s in Stations.Custom) s.Tick(now);
        }

        /// <summary>
        /// When a file station's track has moved on while it plays, the source still holds the old
        /// clip, so the radio cuts over. This is skipped while the radio is stopped, pending,
        /// retuning or its index is out of range.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("Update")]
        static void UpdatePost(Radio __instance)
        {
            int p = PlayingStationRef(__instance);
            var slots = StationsRef(__instance);
            if (!PlayingRef(__instance) || PendingRef(__instance) || RetuningRef(__instance) || p < 0 || p >= slots.Length) return;
            var source = SourceRef(__instance);
            var clip = Stations.Of(slots[p]) != null ? slots[p].clip : null;
            if (clip != null && source != null && source.clip != clip) CutToStation(__instance, true);
        }

        /// <summary>
        /// Accessors for Radio's private fields and CutToStation, looked up by name.
        /// </summary>
        static readonly AccessTools.FieldRef<Radio, RadioStation[]> StationsRef = AccessTools.FieldRefAccess<Radio, RadioStation[]>("stations");
        static readonly AccessTools.FieldRef<Radio, AudioSource> SourceRef = AccessTools.FieldRefAccess<Radio, AudioSource>("source");
        static readonly AccessTools.FieldRef<Radio, bool> PlayingRef = AccessTools.FieldRefAccess<Radio, bool>("playing");
        static readonly AccessTools.FieldRef<Radio, int> PlayingStationRef = AccessTools.FieldRefAccess<Radio, int>("playingStation");
        static readonly AccessTools.FieldRef<Radio, bool> PendingRef = AccessTools.FieldRefAccess<Radio, bool>("_playPending");
        static readonly AccessTools.FieldRef<Radio, bool> RetuningRef = AccessTools.FieldRefAccess<Radio, bool>("_retuning");
        static readonly Action<Radio, bool> CutToStation = AccessTools.MethodDelegate<Action<Radio, bool>>(AccessTools.Method(typeof(Radio), "CutToStation"));
    }

    // These methods hardcode four stations; the limit is swapped for the real station count,
    // and ApplyState's clamp for RadioPatches.MaxIndex.
    [HarmonyPatch]
    static class StationLimit
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return new[] { "OnUseStart", "UserCode_CmdSetStation__Int32", "ApplyState" }
                .Select(n => AccessTools.Method(typeof(Radio), n));
        }

        /// <summary>
        /// OnUseStart and CmdSetStation get their ldc.i4.4 replaced by a call to the Stations.Count
        /// getter. ApplyState gets its ldc.i4.3 replaced by a load of MaxIndex. MoveLabelsFrom
        /// keeps any branch aimed at the old constant landing on its replacement. The count is
        /// checked at run time, so it follows a later switch to the host's list.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            bool clamp = original.Name == "ApplyState";
            var find = clamp ? OpCodes.Ldc_I4_3 : OpCodes.Ldc_I4_4;
            var swap = clamp ? (MemberInfo)AccessTools.Field(typeof(RadioPatches), nameof(RadioPatches.MaxIndex)) : AccessTools.PropertyGetter(typeof(Stations), nameof(Stations.Count));
            int hits = 0;
            foreach (var inst in code)
            {
                if (inst.opcode != find) { yield return inst; continue; }
                hits++;
                yield return new CodeInstruction(clamp ? OpCodes.Ldsfld : OpCodes.Call, swap).MoveLabelsFrom(inst);
            }
            // Every match is replaced, but any count other than one is logged.
            if (hits != 1) Plugin.Log.LogWarning($"Radio.{original.Name}: expected 1 station limit, patched {hits}");
        }
    }
}
