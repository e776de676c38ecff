/*
 * Named AAC Huffman codebook numbers: the zero, first pair, escape, noise and intensity codebooks.
 */
namespace SharpJaad.AAC.Huffman
{
    public static class HCB
    {
        public const int ZERO_HCB       = 0,
                         FIRST_PAIR_HCB = 5,
                         ESCAPE_HCB     = 11,
                         NOISE_HCB      = 13,
                         INTENSITY_HCB2 = 14,
                         INTENSITY_HCB  = 15;
    }
}
