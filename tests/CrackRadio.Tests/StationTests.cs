/*
 * Tests station listing, playback along a station's timeline, station numbering and per-track
 * loudness on the shared world, plus one run of the example host in its own process on a fresh
 * folder. Playback tests poll game time with Game.Until until the playhead is inside a known
 * track, then compare the radio's AudioSource with it. Tests that change plugin settings or
 * station lists put them back in finally, because every test shares the one world.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CrackRadio.Tests
{
    public class StationTests
    {
        readonly World world = Game.World;
        string Log => Game.Log.ToString();
        /// <summary>
        /// For example, at a game time of 7.2 s the playhead is 2.2, which falls inside a.wav.
        /// </summary>
        double Playhead => GameTime.Now % 5; // Rock: a.wav for 3 s, then b.wav for 2 s

        [Fact]
        public void PluginStartsFromTheExampleHost()
        {
            var dir = Game.NewDir();
            Game.Wav(Path.Combine(dir, "CustomRadio", "01 - Rock", "a.wav"), 1, 0.5, 1);
            Game.Wav(Path.Combine(dir, "CustomRadio", "02 - Jazz", "a.wav"), 1, 0.5, 1);
            var output = Game.RunHost(dir, "status\nquit\n");
            // The four vanilla stations come first, so two custom folders give 6 in total and the
            // custom numbers start at 4.
            Assert.Contains("CRACK Custom Radio 0.1.0 loaded, 2 custom station(s), 6 total", output);
            Assert.Contains("stations: 0 Radio_Country, 1 Radio_Jazz, 2 Radio_Rock, 3 Radio_Talk, 4 Rock, 5 Jazz\n", output);
            Assert.True(File.Exists(Path.Combine(dir, "CustomRadio", "README.txt")));
        }

        [Fact]
        public void StationPlaysItsTracksAsOneTimeline()
        {
            // Empty has no audio and does not appear. Talk still appears because its a.wav loads
            // while the broken b.mp3 is skipped.
            Assert.Contains("stations: 0 Radio_Country, 1 Radio_Jazz, 2 Radio_Rock, 3 Radio_Talk, 4 Rock, 5 Talk, 6 Live\n", world.Status());
            // Rock's 3 s plus 2 s is 5 s, which is 0.083 min and is shown rounded as 0.1 min.
            Assert.Contains("Station 'Rock': 2/2 tracks, 0.1 min", Log);
            Assert.Contains("Skipped '" + Path.Combine(Game.Dir, "CustomRadio", "02 - Talk", "b.mp3") + "'", Log);
            Assert.DoesNotContain("station limit", Log);
            world.Do("on");
            world.Do("station 4");
            var source = world.Radio.Source;
            Game.Until(() => Playhead > 0.5 && Playhead < 2);
            Assert.Equal("a", source.clip.name);
            // The source's time should follow the station's timeline within 0.2 s.
            Assert.Equal(Playhead, source.time, 0.2);
            Game.Until(() => Playhead > 3.5 && Playhead < 4.5);
            Assert.Equal("b", source.clip.name);
            // In b.wav the time is offset by a.wav's 3 s, so a playhead of 4.0 expects a source
            // time of 1.0.
            Assert.Equal(Playhead - 3, source.time, 0.2);
        }

        [Fact]
        public void StationNumbersReachEveryStation()
        {
            Assert.Equal("station 6", world.Do("station 6"));
            // A number past the last station (6) is clamped to 6, and next then wraps from 6 back
            // to 0.
            Assert.Equal("station 6", world.Do("station 7"));
            Assert.Equal("station 0", world.Do("next"));
            world.Radio.Networkstation = 9;
            world.Radio.OnStartServer();
            // A synced station out of range is reset to 0 when the server starts.
            Assert.Equal(0, world.Radio.Networkstation);
            var four = world.Radio.Stations.Take(4).ToArray();
            var own = Stations.Custom.ToList();
            Plugin.IncludeVanilla.Value = false;
            try
            {
                // With vanilla stations excluded, Build keeps only the custom stations.
                Assert.Equal(new[] { "Rock", "Talk", "Live" }, Stations.Build(four).Select(s => s.nameKey));
                Stations.Custom.Clear();
                // With no custom stations left, Build still returns the four vanilla ones, so the
                // radio never ends up with an empty list.
                Assert.Equal(four, Stations.Build(four));
                Assert.Equal(4, Stations.Count);
            }
            finally
            {
                Plugin.IncludeVanilla.Value = true;
                Stations.Custom.AddRange(own);
            }
        }

        [Fact]
        public void EachTrackPlaysAtItsLevelledVolume()
        {
            world.Do("on");
            world.Do("station 4");
            Plugin.Volume.Value = 0.5f;
            try
            {
                foreach (var (file, from, channels) in new[] { ("a.wav", 0.5, 1), ("b.wav", 3.5, 2) })
                {
                    Game.Until(() => Playhead > from && Playhead < from + 1);
                    Assert.True(Loudness.Cached(Path.Combine(Game.Rock, file), out var db));
                    // The expected volume is the vanilla volume, times the gain for the track's
                    // measured level and channel count, times the plugin volume setting of 0.5.
                    Assert.Equal(Loudness.VanillaVolume * Loudness.Gain(db, channels) * 0.5f, world.Radio.Source.volume, 0.001);
                }
            }
            finally { Plugin.Volume.Value = 1; }
        }

        [Fact]
        public void MeasureLeavesOutQuietPartsAndTheCacheFollowsTheFile()
        {
            var file = Path.Combine(Game.Dir, "measured.bin");
            File.WriteAllText(file, "x");
            AudioClip Clip(float lead, int leadSamples, int samples)
            {
                var clip = AudioClip.Create("m", samples, 1, 1000, false);
                clip.SetData(Enumerable.Range(0, samples).Select(i => (i < leadSamples ? lead : 0.1f) * (i % 2 * 2 - 1)).ToArray(), 0);
                return clip;
            }
            // The first half is ±0.01 (-40 dB) and the second half is ±0.1 (-20 dB). A result of
            // -20 shows that the quiet lead is left out.
            Assert.Equal(-20, Loudness.Measure(file, Clip(0.01f, 4000, 8000)), 0.1);
            // A clip holding only silence still measures a finite -15.3.
            Assert.Equal(-15.3, Loudness.Measure(file, Clip(0, 0, 300)), 0.1);

            var cache = Path.Combine(Game.Dir, "BepInEx", "cache", "CrackRadio.loudness.txt");
            // Cache lines are a dB value, a tab and a key. The last line belongs to the file just
            // measured.
            var key = File.ReadLines(cache).Last().Split('\t', 2)[1];
            var edited = Path.Combine(Game.Dir, "edited.txt");
            // The edited cache mixes a valid line, a line with no tab and an unparsable dB for the
            // same key. A result of -9.5 shows the bad lines are skipped and do not override the
            // good one.
            File.WriteAllLines(edited, new[] { "-9.50\t" + key, "no tab", "loud\t" + key });
            try
            {
                Loudness.LoadCache(edited);
                Assert.True(Loudness.Cached(file, out var db));
                Assert.Equal(-9.5f, db);
                File.AppendAllText(file, "changed");
                // Changing the file's contents means its cache key no longer matches, so Cached
                // misses.
                Assert.False(Loudness.Cached(file, out _));
            }
            finally { Loudness.LoadCache(cache); }
        }
    }
}
