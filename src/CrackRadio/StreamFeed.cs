/*
 * Plays one custom station on clients. Chunks of AAC frames with air times are queued by Push and
 * decoded on a background worker into mono PCM. On the main thread, Tick writes that PCM into a
 * looping 40-second AudioClip at the sample position matching its air time on the game clock. Tick
 * also logs decode and lateness counts every 30 s and fills the clip with filtered noise up to one
 * second ahead wherever no audio has arrived. Two lock-guarded queues and an AutoResetEvent link
 * Push, the worker and Tick.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SharpJaad.AAC;
using UnityEngine;

namespace CrackRadio
{
    internal sealed class StreamFeed
    {
        private readonly RadioStation _slot;

        /// <summary>
        /// Air is in game seconds and Rate in samples per second.
        /// </summary>
        private struct Decoded { public double Air; public float[] Pcm; public int Rate; }

        private const int RingSeconds = 40;
        private AudioClip _ring;
        private int _rate, _frameSamples = 2048;
        /// <summary>
        /// _written is an absolute sample position on the game clock, and modulo the ring length
        /// gives the clip index; audio is laid down up to it.
        /// </summary>
        private long _written;

        public bool Listening;

        private Decoder _decoder;
        private readonly SampleBuffer _out = new SampleBuffer();
        /// <summary>
        /// Starting at -1 makes the first frame build a decoder.
        /// </summary>
        private int _config = -1;
        /// <summary>
        /// _level is a running mean square of decoded audio; _gain is the gain reached at the end
        /// of the last chunk.
        /// </summary>
        private float _level, _gain = 1f;
        /// <summary>
        /// The mean square that levelling aims for; Decode scales by the square root of TargetMs /
        /// _level.
        /// </summary>
        private static readonly float TargetMs = Mathf.Pow(10f, -1.53f);

        private float _hiss;
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// _failed is incremented on the worker and read with Interlocked; _late is touched only on
        /// the main thread.
        /// </summary>
        private int _failed, _late;
        private float _reportAt;

        private Thread _worker;
        private readonly Queue<KeyValuePair<double, byte[]>> _todo = new Queue<KeyValuePair<double, byte[]>>();
        private readonly Queue<Decoded> _done = new Queue<Decoded>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Volatile so the worker loop sees Destroy.
        /// </summary>
        private volatile bool _alive = true;

        public StreamFeed(RadioStation slot) { _slot = slot; _out.SetBigEndian(false); MakeRing(44100); }
        /// <summary>
        /// For example, GameTime.Now of 10.5 at 44100 Hz gives sample 463050.
        /// </summary>
        private long Now => (long)(GameTime.Now * _rate);

        private void MakeRing(int rate)
        {
            if (_ring != null) UnityEngine.Object.Destroy(_ring);
            _rate = rate;
            // A mono clip of rate × 40 samples, assigned to the station so its playback uses this
            // ring.
            _ring = AudioClip.Create(_slot.nameKey, rate * RingSeconds, 1, rate, false);
            _slot.clip = _ring;
            // Reset to 0; the next Tick moves it up to Now.
            _written = 0;
        }

        /// <summary>
        /// Setting _wake releases the worker from WaitOne so it sees _alive is false and exits.
        /// </summary>
        public void Destroy() { _alive = false; _wake.Set(); if (_ring != null) UnityEngine.Object.Destroy(_ring); }

        public void Tick()
        {
            _slot.volume = Mathf.Clamp01(Loudness.VanillaVolume * Plugin.Volume.Value);

            // Decoding runs on the worker; placing into the clip happens here on the main thread.
            while (true) { Decoded d; lock (_done) { if (_done.Count == 0) break; d = _done.Dequeue(); } Place(d); }

            if (Time.unscaledTime >= _reportAt)
            {
                _reportAt = Time.unscaledTime + 30f;
                // Exchange reads and zeroes the worker-side counter in one step.
                int f = Interlocked.Exchange(ref _failed, 0), l = _late;
                if (f + l > 0) Plugin.Log.LogWarning($"Stream '{_slot.nameKey}': {f} frame(s) failed to decode, {l} chunk(s) arrived too late, in the last 30 s");
                _late = 0;
            }

            var now = Now;
            if (_written < now) _written = now;

            // When less than a quarter second is laid ahead, noise is written up to one second
            // ahead: at 44100 Hz with now and _written both 1000, that is 44100 samples.
            if (_written < now + _rate / 4)
                Write(_written, Static((int)(now + _rate - _written)));

            // _written moves past the noise, so a later chunk that lands in this second overwrites
            // it without adding more noise before itself.
            if (_written < now + _rate) _written = now + _rate;
        }

        public void Push(double air, byte[] data)
        {
            // Chunks for stations nobody hears are dropped, and the worker starts on the first
            // heard chunk.
            if (!Listening) return;
            if (_worker == null)
            {
                _worker = new Thread(Work) { IsBackground = true, Name = "CrackRadio " + _slot.nameKey };
                _worker.Start();
            }
            lock (_todo) _todo.Enqueue(new KeyValuePair<double, byte[]>(air, data));
            _wake.Set();
        }

        private void Work()
        {
            while (_alive)
            {
                _wake.WaitOne();
                while (_alive)
                {
                    KeyValuePair<double, byte[]> p;
                    lock (_todo) { if (_todo.Count == 0) break; p = _todo.Dequeue(); }
                    try
                    {
                        var pcm = Decode(p.Value, out var rate);
                        // Empty results are not queued, so Place never receives an empty chunk.
                        if (pcm.Length == 0) continue;
                        lock (_done) _done.Enqueue(new Decoded { Air = p.Key, Pcm = pcm, Rate = rate });
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Stream decode failed: {e.Message}"); }
                }
            }
        }

        /// <summary>
        /// Writes a decoded chunk into the ring at its air time; the part already behind playback is dropped.
        /// </summary>
        private void Place(Decoded d)
        {
            var pcm = d.Pcm;
            // A new sample rate rebuilds the ring, discarding what was written.
            if (d.Rate != _rate) MakeRing(d.Rate);

            var at  = (long)Math.Round(d.Air * _rate);
            // Samples landing within a tenth of a second of playback count as late. For example,
            // at 44100 Hz with Now at 100000 and at 102000, now is 104410 and 2410 samples are
            // skipped.
            var now = Now + _rate / 10;
            int skip = (int)Math.Max(0L, Math.Min(pcm.Length, now - at));
            if (skip > 0) _late++;
            // A chunk that is wholly late is discarded.
            if (skip >= pcm.Length) return;

            // A gap before the chunk is filled with static, capped at half the ring.
            if (at > _written)
                Write(_written, Static((int)Math.Min(at - _written, _rate * RingSeconds / 2)));

            Write(at + skip, pcm, skip);
            // A chunk placed behind _written does not move it backward.
            _written = Math.Max(_written, at + pcm.Length);
        }

        /// <summary>
        /// Writes into the looping clip, in two calls where the write crosses its end.
        /// </summary>
        private void Write(long at, float[] pcm, int from = 0)
        {
            var ring = _rate * RingSeconds;
            var n    = pcm.Length - from;
            if (n <= 0) return;
            
            // A write longer than the ring keeps only its last ring-length of samples.
            if (n > ring) { from += n - ring; at += n - ring; n = ring; }
            
            // For example, at 1764100 in a ring of 1764000 gives index 100.
            var i = (int)(at % ring);
            var a = Math.Min(n, ring - i);
            SetData(_ring, Slice(pcm, from, a), i);
            // The remainder wraps to the start of the clip.
            if (a < n) SetData(_ring, Slice(pcm, from + a, n - a), 0);
        }

        private static float[] Slice(float[] src, int from, int n)
        {
            // The source array is passed through uncopied when the whole of it is wanted.
            if (from == 0 && n == src.Length) return src;
            var o = new float[n];
            Array.Copy(src, from, o, 0, n);
            return o;
        }

        /// <summary>Filtered noise for the gaps between arrivals.</summary>
        private float[] Static(int n)
        {
            var o = new float[Math.Max(0, n)];
            // A one-pole low-pass: each sample moves _hiss 35% of the way toward a new uniform
            // value in [-1, 1) before scaling. _hiss persists across calls, so the noise stays
            // continuous.
            for (int i = 0; i < o.Length; i++) { _hiss += ((float)_rng.NextDouble() * 2 - 1 - _hiss) * 0.35f; o[i] = _hiss * 0.025f; }
            return o;
        }

        /// <summary>Parse and decode one chunk of frames, levelled toward a target loudness. Runs on the worker thread.</summary>
        private float[] Decode(byte[] b, out int rate)
        {
            // The current rate is kept if no frame decodes.
            rate = _rate;
            var list = new List<float>(b.Length * 24);
            double sum = 0;

            for (int pos = 0; pos < b.Length;)
            {
                var flen = Adts.Frame(b, pos, b.Length);
                // Parsing stops at the first bytes that are not a complete frame; the rest of the
                // chunk is ignored.
                if (flen <= 0) break;

                var cfg = Adts.Config(b, pos);
                // The decoder is rebuilt whenever a frame's config differs, fed the config as high
                // byte then low byte.
                if (cfg != _config || _decoder == null) { _decoder = new Decoder(new byte[] { (byte)(cfg >> 8), (byte)cfg }); _config = cfg; }

                var skip = Adts.Header(b, pos);
                var at = list.Count;
                var es = new byte[flen - skip];
                Array.Copy(b, pos + skip, es, 0, es.Length);

                try
                {
                    _decoder.DecodeFrame(es, _out);
                    // Output is 16-bit little-endian, per SetBigEndian(false) in the constructor;
                    // channels are averaged to mono. For example, 8192 bytes in stereo give 2048
                    // samples.
                    var o = _out.Data; int ch = Math.Max(1, _out.Channels), frames = o.Length / 2 / ch;
                    rate = _out.SampleRate;
                    for (int i = 0; i < frames; i++)
                    {
                        float s = 0;
                        for (int c = 0; c < ch; c++) s += (short)(o[(i * ch + c) * 2] | (o[(i * ch + c) * 2 + 1] << 8));
                        list.Add(s / ch / 32768f);
                    }
                    _frameSamples = frames;
                }
                catch (AACException) { Interlocked.Increment(ref _failed); for (int i = 0; i < _frameSamples; i++) list.Add(0); }

                for (int i = at; i < list.Count; i++) sum += list[i] * list[i];
                pos += flen;
            }

            var pcm = list.ToArray();
            if (pcm.Length == 0) return pcm;

            double ms = sum / pcm.Length;
            // Chunks with a mean square at or below 1e-6 leave _level unchanged; otherwise it
            // moves toward the chunk's mean square by the chunk length over 20 seconds, so a
            // 1-second chunk moves it 1/20 of the way.
            if (ms > 1e-6) _level = _level <= 0 ? (float)ms : _level + ((float)ms - _level) * Mathf.Min(1, pcm.Length / (20f * rate));

            // The gain is held between 0.25 and 6.
            float target = _level > 0 ? Mathf.Clamp(Mathf.Sqrt(TargetMs / _level), 0.25f, 6f) : 1f;
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = Mathf.Clamp(pcm[i] * Mathf.Lerp(_gain, target, (float)i / pcm.Length), -1f, 1f);
            _gain = target;
            return pcm;
        }

        // Bound once to AudioClip.SetData(float[], int).
        private static readonly Func<AudioClip, float[], int, bool> SetData =
            (Func<AudioClip, float[], int, bool>)Delegate.CreateDelegate(typeof(Func<AudioClip, float[], int, bool>),
                typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) }));
    }
}
