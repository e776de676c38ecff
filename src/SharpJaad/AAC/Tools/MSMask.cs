/*
 * The four values 0 to 3 of MSMask; 3 is reserved.
 */
namespace SharpJaad.AAC.Tools
{
    public enum MSMask
    {
        TYPE_ALL_0    = 0,
        TYPE_USED     = 1,
        TYPE_ALL_1    = 2,
        TYPE_RESERVED = 3
    }
}
