/*
 * Constants for the Ps tools: envelope and allpass-link counts, a 1 << 12 IPD mask, a decay slope
 * and √2.
 */
namespace SharpJaad.AAC.Ps
{
    public static class PSConstants
    {
        public const int  MAX_PS_ENVELOPES = 5;
        public const int  NO_ALLPASS_LINKS = 3;
        public const int  NEGATE_IPD_MASK  = (1 << 12);
        public const float DECAY_SLOPE     = 0.05f;
        public const float COEF_SQRT2 = (float)1.4142135623730951;
    }
}
