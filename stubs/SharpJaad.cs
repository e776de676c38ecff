// Stand-in for SharpJaad's AAC decoder (Decoder, SampleBuffer, AACException): a small working
// replacement that hands each raw AAC frame to Debian's libfaad2 (libfaad.so.2).
using System;
using System.Runtime.InteropServices;

namespace SharpJaad.AAC
{
    public class AACException : Exception
    {
        public AACException(string message) : base(message) { }
    }

    /// <summary>Interleaved 16-bit samples of the last decoded frame.</summary>
    public class SampleBuffer
    {
        bool bigEndian = true;
        public byte[] Data { get; private set; } = new byte[0];
        public int Channels { get; private set; }
        public int SampleRate { get; private set; }
        public void SetBigEndian(bool bigEndian) => this.bigEndian = bigEndian;

        internal void Fill(IntPtr pcm, int samples, int channels, int rate)
        {
            var d = new byte[samples * 2];
            if (samples > 0) Marshal.Copy(pcm, d, 0, d.Length);
            if (bigEndian == BitConverter.IsLittleEndian)
                for (int i = 0; i < d.Length; i += 2) { var b = d[i]; d[i] = d[i + 1]; d[i + 1] = b; }
            Data = d; Channels = channels; SampleRate = rate;
        }
    }

    public class Decoder
    {
        const string Faad = "libfaad.so.2";
        [DllImport(Faad)] static extern IntPtr NeAACDecOpen();
        [DllImport(Faad)] static extern sbyte NeAACDecInit2(IntPtr h, byte[] config, UIntPtr size, out UIntPtr rate, out byte channels);
        [DllImport(Faad)] static extern IntPtr NeAACDecDecode(IntPtr h, out FrameInfo info, byte[] buffer, UIntPtr size);
        [DllImport(Faad)] static extern IntPtr NeAACDecGetErrorMessage(byte code);
        [DllImport(Faad)] static extern void NeAACDecClose(IntPtr h);

        /// <summary>NeAACDecFrameInfo of neaacdec.h; unsigned long is pointer-sized on Linux.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FrameInfo
        {
            public UIntPtr bytesconsumed, samples;
            public byte channels, error;
            public UIntPtr samplerate;
            public byte sbr, object_type, header_type, front, side, back, lfe;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] channel_position;
            public byte ps;
        }

        readonly IntPtr handle;

        /// <summary>Takes the AAC decoder specific config (AudioSpecificConfig).</summary>
        public Decoder(byte[] config)
        {
            handle = NeAACDecOpen();
            if (NeAACDecInit2(handle, config, (UIntPtr)config.Length, out _, out _) < 0)
                throw new AACException("unsupported decoder config");
        }

        ~Decoder() => NeAACDecClose(handle);

        public void DecodeFrame(byte[] frame, SampleBuffer buffer)
        {
            var pcm = NeAACDecDecode(handle, out var info, frame, (UIntPtr)frame.Length);
            if (info.error != 0 || (pcm == IntPtr.Zero && info.samples != UIntPtr.Zero))
                throw new AACException(Marshal.PtrToStringAnsi(NeAACDecGetErrorMessage(info.error)));
            buffer.Fill(pcm, (int)info.samples, info.channels, (int)info.samplerate);
        }
    }
}
