using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace CrackRadio
{
    /// <summary>
    /// Fetched on the server and relayed to clients as timed chunks.
    /// </summary>
    internal sealed class StreamSource
    {
        private const double Lead = 2.0;            // game seconds of audio queued on clients ahead of playback
        /// <summary>
        /// When less than this is queued ahead of playback, the next frame resyncs to Lead.
        /// </summary>
        private const double MinLead = 0.5;
        private const double MaxLead = 18.0;        // frames further ahead than this are dropped
        /// <summary>
        /// Target chunk length in seconds. At 44100 Hz, 11 frames of about 23.2 ms make one chunk
        /// of about 0.255 s.
        /// </summary>
        private const double Batch = 0.25;
        private const float Linger = 15f;           // keep fetching this long after the last listener leaves
        private const float Stall = 10f;            // reconnect after this long with no data

        private readonly byte _index;
        private readonly string _url;

        private UnityWebRequest _req;
        private Pipe _pipe;

        private byte[] _buf = new byte[64 * 1024];
        private int _have;
        private double _next;            // game time at which the next frame plays
        private readonly List<byte> _batch = new List<byte>();
        private double _batchAir, _batchLen;
        private bool _anchored;          // set once the first frame is scheduled
        private float _wantedAt, _retryAt;
        private float _backoff = 2f;
        private float _dataAt;

        public StreamSource(int index, string url) { _index = (byte)index; _url = url; }

        public void Tick(bool wanted)
        {
            var now = Time.unscaledTime;
            if (wanted) _wantedAt = now;

            // Sources are never removed, only stopped, so a later Tick with wanted set starts them
            // again.
            if (!wanted && now - _wantedAt > Linger)
            {
                Stop();
                return;
            }

            if (_req == null)
            {
                if (wanted && now >= _retryAt) Start();
                return;
            }

            Drain();

            // isDone means the server ended or failed the stream. _dataAt moves only when Drain
            // receives bytes.
            if (_req.isDone || now - _dataAt > Stall)
            {
                Plugin.Log.LogWarning($"Stream {_url} dropped ({_req.error ?? "ended"}), retrying in {_backoff:0}s");
                Stop();
                _retryAt = now + _backoff;
                // The backoff runs 2, 4, 8, 16, then 30 s, and Drain resets it to 2 on the first
                // data.
                _backoff = Mathf.Min(_backoff * 2f, 30f);
            }
        }

        private void Start()
        {
            _pipe = new Pipe();
            _req = new UnityWebRequest(_url) { downloadHandler = _pipe };
            _req.SendWebRequest();
            _dataAt = Time.unscaledTime;
            // A new connection drops any partial frame left from the old one and re-anchors on its
            // first frame.
            _have = 0;
            _anchored = false;
            Plugin.Log.LogInfo($"Stream {_url} connecting");
        }

        public void Stop()
        {
            if (_req == null) return;
            _req.Abort();
            _req.Dispose();
            _req = null;
            _pipe = null;
            _batch.Clear();
            _batchLen = 0;
        }

        /// <summary>Splits the received bytes into ADTS frames and schedules each.</summary>
        private void Drain()
        {
            if (_pipe.Got.Count == 0) return;
            _dataAt = Time.unscaledTime;
            _backoff = 2f;

            foreach (var part in _pipe.Got)
            {
                if (_have + part.Length > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _have + part.Length));
                Array.Copy(part, 0, _buf, _have, part.Length);
                _have += part.Length;
            }
            _pipe.Got.Clear();

            var i = 0;
            while (i < _have)
            {
                var len = Adts.Frame(_buf, i, _have);
                if (len < 0) break;                 // incomplete, wait for the rest
                // Advancing one byte at a time finds the next sync word after garbage or a cut.
                if (len == 0) { i++; continue; }    // not a frame boundary; resync

                Schedule(i, len);
                i += len;
            }

            // The incomplete tail moves to the front, so the next parts append after it.
            Array.Copy(_buf, i, _buf, 0, _have - i);
            _have -= i;
        }

        /// <summary>
        /// Gives each frame its air time on the game clock and batches frames into chunks of about <see cref="Batch"/>
        /// seconds. When the queue ahead of playback runs low, it resyncs <see cref="Lead"/> seconds ahead.
        /// </summary>
        private void Schedule(int i, int len)
        {
            var now = GameTime.Now;
            if (!_anchored || _next < now + MinLead)
            {
                if (_anchored) Plugin.Log.LogWarning($"Stream {_url} ran dry ({_next - now:0.00}s buffered); resyncing");
                // The pending batch goes out first with its old air time, since the batch must
                // stay contiguous.
                Flush();
                _next = now + Lead;
                _anchored = true;
            }
            // _next does not advance here, so frames are dropped until the game clock catches up.
            if (_next > now + MaxLead) return;      // too far ahead; dropped

            // A chunk carries only the air time of its first frame. Later frames follow it without
            // gaps.
            if (_batch.Count == 0) _batchAir = _next;
            for (int k = 0; k < len; k++) _batch.Add(_buf[i + k]);

            var dur = Adts.Seconds(_buf, i);
            _next += dur;
            _batchLen += dur;

            if (_batchLen >= Batch) Flush();
        }

        private void Flush()
        {
            if (_batch.Count == 0) return;
            Net.Broadcast(new ChunkMsg { Station = _index, Air = _batchAir, Data = _batch.ToArray() });
            _batch.Clear();
            _batchLen = 0;
        }

        /// <summary>Collects received bytes for <see cref="Drain"/>.</summary>
        private sealed class Pipe : DownloadHandlerScript
        {
            public readonly List<byte[]> Got = new List<byte[]>();

            /// <summary>
            /// Unity hands the data through this 16 KB buffer and reuses it between calls.
            /// </summary>
            public Pipe() : base(new byte[16 * 1024]) { }

            protected override bool ReceiveData(byte[] data, int length)
            {
                // This copies because the incoming buffer is overwritten on the next receive.
                var copy = new byte[length];
                Array.Copy(data, copy, length);
                Got.Add(copy);
                return true;
            }
        }
    }
}
