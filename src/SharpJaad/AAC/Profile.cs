/*
 * AAC profiles by numeric id; numbers without a member are not listed, and -1 means unknown.
 */
namespace SharpJaad.AAC
{
    public enum Profile
    {
        UNKNOWN = -1,
        AAC_MAIN = 1,
        AAC_LC,
        AAC_SSR,
        AAC_LTP,
        AAC_SBR,
        AAC_SCALABLE,
        TWIN_VQ,
        AAC_LD = 11,
        ER_AAC_LC = 17,
        ER_AAC_SSR,
        ER_AAC_LTP,
        ER_AAC_SCALABLE,
        ER_TWIN_VQ,
        ER_BSAC,
        ER_AAC_LD
    }
}
