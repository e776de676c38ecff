namespace CrackRadio
{
    public struct ChunkMsg : Mirror.NetworkMessage
    {
        public byte   Station;
        public double Air;
        public byte[] Data;
    }

    /// <summary>
    /// Reads ADTS frame headers of an AAC stream.
    /// </summary>
    internal static class Adts
    {
        private static readonly int[] Rates =
        { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

        /// <summary>Total byte length if a complete frame begins at <paramref name="i"/>; zero if no plausible frame; negative if incomplete.</summary>
        public static int Frame(byte[] b, int i, int end)
        {
            // Needs all seven header bytes; fewer is incomplete. Checks the 12-bit sync with the
            // layer bits zero, and rejects sample-rate indexes 13 to 15, which have no table entry.
            if (i + 7 > end) return -1;
            if (b[i] != 0xFF || (b[i + 1] & 0xF6) != 0xF0 || ((b[i + 2] >> 2) & 0xF) >= Rates.Length)
                return 0;

            var len = ((b[i + 3] & 3) << 11) | (b[i + 4] << 3) | (b[i + 5] >> 5);
            // A length below the header size would leave a negative payload for Decode.
            if (len < Header(b, i)) return 0;
            return i + len > end ? -1 : len;
        }

        /// <summary>7, or 9 with CRC.</summary>
        public static int Header(byte[] b, int i)           => (b[i + 1] & 1) == 1 ? 7 : 9;
        /// <summary>
        /// Each raw block holds 1024 samples, times the block count; at 44100 Hz one block lasts
        /// about 0.0232 s.
        /// </summary>
        public static double Seconds(byte[] b, int i)       => (double)1024 * ((b[i + 6] & 3) + 1) / Rates[(b[i + 2] >> 2) & 0xF];

        /// <summary>
        /// Two-byte AAC decoder specific config built from the same frame header.
        /// </summary>
        public static int Config(byte[] b, int i)
        {
            // The object type is the profile plus one. Example: LC at 44100 Hz in stereo gives
            // (2<<11)|(4<<7)|(2<<3) = 0x1210.
            return (((b[i + 2] >> 6) + 1) << 11)
                 | (((b[i + 2] >> 2) & 0xF) << 7)
                 | (((((b[i + 2] & 1) << 2) | (b[i + 3] >> 6)) & 0xF) << 3);
        }
    }
}
