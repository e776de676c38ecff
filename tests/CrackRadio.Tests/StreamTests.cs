/*
 * Integration tests for the radio streaming path: relaying a stream into a station's ring clip,
 * syncing the host's station list to a joining player, pacing a stream source, ADTS frame parsing,
 * and placing received chunks on the game clock. All tests share the static Game.World and
 * Game.Log, drive the game with text commands, and poll the log or sampled audio level with
 * Game.Until rather than fixed sleeps. An audio level above -25 counts as sound and below -60 as
 * silence.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mirror;
using Xunit;

namespace CrackRadio.Tests
{
    public class StreamTests
    {
        readonly World world = Game.World;
        /// <summary>
        /// Rebuilds the whole log text on every read, so polling loops always see the latest lines.
        /// </summary>
        string Log => Game.Log.ToString();

        [Fact]
        public void StreamIsRelayedIntoTheRing()
        {
            Game.Host();
            world.Do("on");
            world.Do("station 6");
            // Waiting for the connect line first makes the 4-second wait measure decoded audio,
            // not connection time.
            Game.Until(() => Log.Contains("/live.aac connecting"));
            world.Wait(4);
            var status = world.Status();
            Assert.Contains("playing: station 6 'Live', clip 'Live'", status);
            Assert.True(Game.LastLevel(status) > -25, status);
            Assert.DoesNotContain("decode failed", Log);
        }

        [Fact]
        public void JoinedPlayerTakesTheHostsStations()
        {
            Game.Host();
            world.Do("on");
            world.Do("station 6");
            var dir = Game.NewDir();
            Game.Wav(Path.Combine(dir, "CustomRadio", "Talk", "a.wav"), 1, 0.5, 1);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The joining player's own config disables vanilla stations, so before joining it
            // lists only its custom Talk station.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.pelvitra.crack.radio.cfg"), "[Radio]\nIncludeVanilla = false\n");
            var output = Game.RunHost(dir, "status\njoin\nwait 1\non\nstation 6\nwait 5\nstatus\nquit\n");
            Assert.Contains("stations: 0 Talk\n", output);
            // After joining, the list is the host's: four vanilla entries, then its custom
            // stations, with the stream station at index 6.
            Assert.Contains("stations: 0 Radio_Country, 1 Radio_Jazz, 2 Radio_Rock, 3 Radio_Talk, 4 Rock, 5 Talk, 6 Live\n", output);
            Assert.True(Game.LastLevel(output) > -25, output);
        }

        [Fact]
        public void HostListRules()
        {
            var own = Stations.Custom.ToArray();
            try
            {
                // Vanilla is false, so Offset is 0. Names found locally reuse the local station
                // objects, "Gone" gets an entry with no feed, and Rock, flagged as a stream, gets
                // a feed.
                Stations.UseHost(new ListMsg { Vanilla = false, Names = new[] { "Talk", "Gone", "Live", "Rock" }, Streams = new[] { false, false, true, true } });
                Assert.Equal(new[] { "Talk", "Gone", "Live", "Rock" }, world.Radio.Stations.Select(s => s.nameKey));
                Assert.Equal(0, Stations.Offset);
                Assert.Same(own[1], Stations.Custom[0]);
                Assert.Null(Stations.Custom[1].Feed);
                Assert.Same(own[2], Stations.Custom[2]);
                Assert.NotNull(Stations.Custom[3].Feed);
            }
            finally { Stations.UseLocal(); }
            Assert.Equal(own, Stations.Custom);
            Assert.Equal(7, world.Radio.Stations.Length);

            // Hand-built list message claiming 1000 names; the reader must cap the count at
            // RadioPatches.MaxIndex.
            var w = new NetworkWriter();
            w.WriteBool(true);
            w.WriteInt(1000);
            for (int i = 0; i < 1000; i++) { w.WriteString("x"); w.WriteBool(false); }
            Assert.Equal(RadioPatches.MaxIndex, Reader<ListMsg>.read(new NetworkReader(w.ToArray())).Names.Length);
        }

        [Fact]
        public void SourceResyncsWhenDryAndDropsFramesTooFarAhead()
        {
            Game.Host();
            int second = 0;
            // Sums the lengths of the first 44 ADTS frames, so second is the byte offset just past
            // them.
            for (int n = 0, i = 0; n < 44; n++) second = i += Adts.Frame(Game.Aac, i, Game.Aac.Length);
            var sent = Game.Serve(s =>
            {
                s.Write(Game.Aac, 0, second);
                // The pause lets the source run dry and resync; the eight whole copies that follow
                // push it too far ahead, so frames are dropped.
                Thread.Sleep(3000);
                for (int i = 0; i < 8; i++) s.Write(Game.Aac);
            });
            var chunks = new List<(double At, ChunkMsg Msg)>();
            NetworkClient.ReplaceHandler<ChunkMsg>(m => { if (m.Station == 9) chunks.Add((GameTime.Now, m)); });
            var source = new StreamSource(9, $"http://127.0.0.1:{sent}/dry.aac");
            try { Game.Until(() => { source.Tick(true); return Log.Contains($":{sent}/dry.aac dropped"); }); }
            finally
            {
                source.Stop();
                // Puts back the private Net.OnChunk handler that the capture above replaced.
                NetworkClient.ReplaceHandler((Action<ChunkMsg>)typeof(Net).GetMethod("OnChunk", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(Action<ChunkMsg>)));
            }
            Assert.Contains($":{sent}/dry.aac ran dry", Log);
            // Chunks are scheduled at most 17 to 18 seconds ahead of the game clock.
            Assert.InRange(chunks.Max(c => c.Msg.Air - c.At), 17, 18);
        }

        [Fact]
        public void AdtsFraming()
        {
            var aac = Game.Aac;
            int len = Adts.Frame(aac, 0, aac.Length);
            Assert.True(len > 7);
            Assert.Equal(-1, Adts.Frame(aac, 0, len - 1));
            // Fewer bytes than a header also gives -1.
            Assert.Equal(-1, Adts.Frame(aac, 0, 3));
            var junk = new byte[] { 1, 0xFF, 0 }.Concat(aac).ToArray();
            // A lone 0xFF followed by 0 is not taken as a frame start; that yields 0, not -1.
            Assert.Equal(0, Adts.Frame(junk, 1, junk.Length));
            Assert.Equal(len, Adts.Frame(junk, 3, junk.Length));
            Assert.Equal(7, Adts.Header(aac, 0));
            aac = (byte[])aac.Clone();
            // Clearing ADTS protection_absent means a CRC follows, so the header grows from 7 to 9
            // bytes.
            aac[1] &= 0xFE;
            Assert.Equal(9, Adts.Header(aac, 0));
        }

        [Fact]
        public void FeedPlacesChunksOnTheGameClock()
        {
            var slot = new RadioStation { nameKey = "test" };
            var feed = new StreamFeed(slot) { Listening = true };
            // The slot's clip is a 40-second ring, so times are taken modulo 40.
            double Level(double at) => World.Level(slot.clip, (float)(at % 40));
            feed.Tick();
            // wrap is 0.5 s before the ring's next end; for example, now = 83 gives 119.5. It
            // moves one ring later if that is under 5 s away.
            double now = GameTime.Now, wrap = (Math.Floor(now / 40) + 1) * 40 - 0.5;
            if (wrap < now + 5) wrap += 40;
            // This chunk starts 1 s in the past, so its late start is discarded.
            feed.Push(now - 1, Game.Aac);
            feed.Push(wrap, Game.Aac);
            Game.Until(() => { feed.Tick(); return Level(wrap + 1) > -25; });
            Assert.True(Level(now - 0.5) < -60);   // the late part was dropped
            Assert.True(Level(now + 2) > -25);
            Assert.InRange(Level(now + 3.6), -60, -30);   // static in the gap
            Assert.True(Level(wrap + 0.4) > -25);  // both sides of the ring's end
            feed.Destroy();
        }
    }
}
