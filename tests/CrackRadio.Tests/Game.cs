using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

// The plugin and the game are loaded once a process: the tests share one world and take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrackRadio.Tests
{
    /// <summary>
    /// The example host's world over a game folder with stations Rock (a quiet mono track of 3 s, a
    /// loud stereo one of 2 s), Talk (a track and a broken MP3), Empty (no audio) and Live (a link to
    /// a stream served here).
    /// </summary>
    static class Game
    {
        public static readonly string Dir = NewDir();
        public static readonly string Rock = Path.Combine(Dir, "CustomRadio", "01 - Rock");
        public static readonly byte[] Aac = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "tone.aac"));
        public static readonly StringWriter Log = new StringWriter();
        public static readonly int Port = FreePort();
        public static readonly World World;

        static Game()
        {
            Environment.SetEnvironmentVariable("CRACKRADIO_PORT", Port.ToString());
            Wav(Path.Combine(Rock, "a.wav"), 1, 0.2, 3);
            Wav(Path.Combine(Rock, "b.wav"), 2, 0.9, 2);
            Wav(Path.Combine(Dir, "CustomRadio", "02 - Talk", "a.wav"), 1, 0.5, 2);
            File.WriteAllText(Path.Combine(Dir, "CustomRadio", "02 - Talk", "b.mp3"), "not audio");
            Directory.CreateDirectory(Path.Combine(Dir, "CustomRadio", "03 - Empty"));
            File.WriteAllText(Path.Combine(Dir, "CustomRadio", "03 - Empty", "notes.txt"), "no audio");
            Directory.CreateDirectory(Path.Combine(Dir, "CustomRadio", "04 - Live"));
            File.WriteAllText(Path.Combine(Dir, "CustomRadio", "04 - Live", "live.m3u"), $"#EXTM3U\nhttp://127.0.0.1:{Serve(s => s.Write(Aac))}/live.aac\n");
            Console.SetOut(TextWriter.Synchronized(Log));
            World = new World(Dir);
        }

        public static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crackradio-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Becomes the host, once.</summary>
        public static void Host()
        {
            if (!NetworkServer.active) World.Do("host");
        }

        public static void Until(Func<bool> done, double seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do { Assert.True(DateTime.UtcNow < end, "timed out"); World.Wait(0.05); } while (!done());
        }

        public static double LastLevel(string status) => double.Parse(Regex.Match(status, @"level (\S+) dB", RegexOptions.RightToLeft).Groups[1].Value);

        /// <summary>A 440 Hz sine of 16-bit PCM at 8 kHz.</summary>
        public static void Wav(string path, int channels, double amp, double seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int rate = 8000, n = (int)(seconds * rate) * channels;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write("data"u8); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(amp * 32767 * Math.Sin(i / channels * 2 * Math.PI * 440 / rate)));
        }

        /// <summary>Runs the example host in its own process on the game folder; this world's frames go on meanwhile.</summary>
        public static string RunHost(string dir, string input)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" \"{dir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["CRACKRADIO_PORT"] = Port.ToString();
            using var p = Process.Start(start);
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            Until(() => p.HasExited, 60);
            return output.Result;
        }

        /// <summary>Answers every HTTP request on 127.0.0.1 with what write sends, then closes.</summary>
        public static int Serve(Action<Stream> write)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var s = client.GetStream();
                        _ = s.Read(new byte[4096]);
                        s.Write("HTTP/1.0 200 OK\r\nContent-Type: audio/aac\r\n\r\n"u8);
                        write(s);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
