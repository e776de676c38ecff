// Stand-in for Unity's web requests (not the real one): file:// and http:// fetched on a worker,
// the bytes handed to the download handler on the main thread in the frame loop. Audio clips are
// read from WAV (16-bit PCM) directly, MP3 through NLayer and OGG through NVorbis.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest req;
        internal UnityWebRequestAsyncOperation(UnityWebRequest r) => req = r;
        public override bool isDone => req.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unlike Unity's Result, this enum has no ProtocolError. An HTTP error status makes
        /// GetStreamAsync throw, so Pump reports it as ConnectionError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly ConcurrentQueue<byte[]> got = new ConcurrentQueue<byte[]>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task task;

        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url) => this.url = url;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            task = Task.Run(Fetch);
            Engine.Ticks += Pump;
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Fetch()
        {
            var uri = new Uri(url);
            using (var s = uri.IsFile ? File.OpenRead(uri.LocalPath) : await http.GetStreamAsync(uri))
            {
                var buf = new byte[16 * 1024];
                for (int n; (n = await s.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0;)
                {
                    var part = new byte[n];
                    Array.Copy(buf, part, n);
                    got.Enqueue(part);
                }
            }
        }

        void Pump()
        {
            while (got.TryDequeue(out var part)) downloadHandler?.Receive(part);
            if (!task.IsCompleted) return;
            Engine.Ticks -= Pump;
            if (task.Exception != null)
            {
                error = task.Exception.InnerException.Message;
                result = Result.ConnectionError;
            }
            else
            {
                error = downloadHandler?.Complete();
                result = error == null ? Result.Success : Result.DataProcessingError;
            }
            isDone = true;
        }

        public void Abort() => cancel.Cancel();

        public void Dispose()
        {
            cancel.Cancel();
            Engine.Ticks -= Pump;
        }
    }

    public class DownloadHandler
    {
        internal virtual void Receive(byte[] data) { }
        /// <summary>Returns an error text, or null.</summary>
        internal virtual string Complete() => null;
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] buffer;
        protected DownloadHandlerScript(byte[] preallocatedBuffer) => buffer = preallocatedBuffer;
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        internal override void Receive(byte[] data)
        {
            for (int at = 0; at < data.Length; at += buffer.Length)
            {
                int n = Math.Min(buffer.Length, data.Length - at);
                Array.Copy(data, at, buffer, 0, n);
                // Unity stops the download when ReceiveData returns false. This stub ignores the
                // returned value and keeps passing every chunk.
                ReceiveData(buffer, n);
            }
        }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream bytes = new MemoryStream();
        readonly AudioType type;
        /// <summary>
        /// This stub never reads compressed. In Unity it decides whether the downloaded clip stays
        /// compressed in memory.
        /// </summary>
        public bool compressed;
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string uri, AudioType audioType) => type = audioType;

        internal override void Receive(byte[] data) => bytes.Write(data, 0, data.Length);

        internal override string Complete()
        {
            bytes.Position = 0;
            try
            {
                // Every AudioType other than WAV and MPEG is decoded as Ogg Vorbis here, whereas
                // Unity picks the decoder from the type given.
                audioClip = type == AudioType.WAV ? Wav(new BinaryReader(bytes)) : type == AudioType.MPEG ? Mp3() : Ogg();
                return audioClip.samples > 0 ? null : "no audio in the file";
            }
            catch (Exception e) { return "not playable audio: " + e.Message; }
        }

        static AudioClip Wav(BinaryReader r)
        {
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
            r.ReadBytes(8);
            int channels = 0, rate = 0, bits = 0;
            while (true)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    var f = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(f, 2); rate = BitConverter.ToInt32(f, 4); bits = BitConverter.ToInt16(f, 14);
                    if (BitConverter.ToInt16(f, 0) != 1 || bits != 16) throw new InvalidDataException("not 16-bit PCM");
                }
                else if (id == "data" && channels > 0)
                {
                    var pcm = new float[size / 2];
                    for (int i = 0; i < pcm.Length; i++) pcm[i] = r.ReadInt16() / 32768f;
                    return AudioClip.Of(pcm, channels, rate);
                }
                else r.ReadBytes(size + (size & 1));
            }
        }

        AudioClip Mp3()
        {
            using (var m = new NLayer.MpegFile(bytes)) return Read(m.ReadSamples, m.Channels, m.SampleRate);
        }

        AudioClip Ogg()
        {
            using (var v = new NVorbis.VorbisReader(bytes, false)) return Read(v.ReadSamples, v.Channels, v.SampleRate);
        }

        static AudioClip Read(Func<float[], int, int, int> read, int channels, int rate)
        {
            var all = new List<float>();
            var buf = new float[4096 * channels];
            for (int n; (n = read(buf, 0, buf.Length)) > 0;) all.AddRange(new ArraySegment<float>(buf, 0, n));
            return AudioClip.Of(all.ToArray(), channels, rate);
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
