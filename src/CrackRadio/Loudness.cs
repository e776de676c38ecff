/*
 * Measures how loud an audio file is and turns that into a playback gain, keeping results on disk
 * so each file is measured only once. LoadCache has to run first, because it sets the file that
 * Measure appends to. Cached and Measure store their results under the same key, so a file's size,
 * write time and path decide whether it gets measured again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CrackRadio
{
    static class Loudness
    {
        internal const float VanillaVolume = 0.7f;

        const float TargetDb = -15.3f, MinGain = 0.25f, MaxGain = 2f;

        /// <summary>
        /// Binds AudioClip.GetData(float[], int) as an open-instance delegate, so GetData(clip,
        /// buffer, at) reads from sample frame at, and a false result ends the scan.
        /// </summary>
        static readonly Func<AudioClip, float[], int, bool> GetData =
            (Func<AudioClip, float[], int, bool>)Delegate.CreateDelegate(typeof(Func<AudioClip, float[], int, bool>),
                typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) }));
        static readonly Dictionary<string, float> cache = new Dictionary<string, float>();
        static string cachePath;

        static string Key(string file)
        {
            FileInfo info = new FileInfo(file);
            // The key changes when the file is resized or rewritten, so an edited file misses the
            // cache and is measured again.
            return string.Format("{0}\t{1}\t{2}", info.Length, info.LastWriteTimeUtc.Ticks, info.FullName);
        }

        internal static void LoadCache(string path)
        {
            cachePath = path; Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // The key itself contains tabs, so only the first tab splits the line, and
                // unparsable lines are skipped; with duplicate keys, the later line wins.
                int tab = line.IndexOf('\t'); float db;
                if (tab > 0 && float.TryParse(line.Substring(0, tab), NumberStyles.Float, CultureInfo.InvariantCulture, out db))
                    cache[line.Substring(tab + 1)] = db;
            }
        }

        internal static bool Cached(string file, out float db) { return cache.TryGetValue(Key(file), out db); }

        /* Mean power of each 400ms frame of the clip's data, then the average of the frames louder than a tenth of the overall mean, so quiet lead-ins and fade-outs do not pull it down. The result is cached and appended to the cache file. */
        internal static float Measure(string file, AudioClip clip)
        {
            // At 44100 Hz a window is 17640 frames, and a final window shorter than that is not
            // read.
            int channels = clip.channels, window = Mathf.Max(1, clip.frequency * 2 / 5);
            float[] buffer = new float[window * channels];
            List<double> power = new List<double>();
            for (int at = 0; at + window <= clip.samples; at += window)
            {
                if (!GetData(clip, buffer, at)) break;
                double meanSquare = 0;
                for (int i = 0; i < window; i++)
                {
                    float mono = 0; for (int c = 0; c < channels; c++) mono += buffer[i * channels + c]; mono /= channels;
                    meanSquare += mono * mono;
                }
                if (meanSquare / window > 1e-7) power.Add(meanSquare / window); // anything quieter is a lead-in or gap
            }
            // A floor of 0 makes Avg a plain mean of the frames.
            double all = power.Count > 0 ? Avg(power, 0) : 0, head = Avg(power, all * 0.1);
            // With no frames kept, db equals TargetDb, which gives a gain of 1.
            float db = head > 0 ? (float)(10 * Math.Log10(head)) : TargetDb;
            string key = Key(file); cache[key] = db;
            try { File.AppendAllText(cachePath, db.ToString("0.00", CultureInfo.InvariantCulture) + "\t" + key + "\n"); }
            catch (Exception e) { Plugin.Log.LogWarning("Loudness cache not saved: " + e.Message); }
            return db;
        }

        static double Avg(List<double> xs, double floor)
        {
            double sum = 0; int n = 0; foreach (double x in xs) if (x > floor) { sum += x; n++; }
            return n > 0 ? sum / n : 0;
        }

        internal static float Gain(float db, int channels) /* gains are linear: 2x is +6dB, 4x is +12dB */
        {
            // For example, -21.3 dB gives 10^0.3 ≈ 2.0, which is capped at 2, and a stereo clip
            // then gets 1.
            return Mathf.Clamp(Mathf.Pow(10, (TargetDb - db) / 20), MinGain, MaxGain) * (channels > 1 ? 0.5f : 1); // stereo clips are halved
        }
    }
}
