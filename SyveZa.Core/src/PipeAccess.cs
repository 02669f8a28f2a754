/*
 * Decides whether a requested access mask is covered by a granted one. Generic read and write bits
 * are first expanded into their file-specific rights, then every needed bit must be granted.
 */
namespace SyveZa.Core;

public static class PipeAccess
{
    private const uint GenericRead = 0x8000_0000;
    private const uint GenericWrite = 0x4000_0000;
    private const uint FileGenericRead = 0x0012_0089;
    private const uint FileGenericWrite = 0x0012_0116;

    public static bool FitsGrant(uint requested, uint granted)
    {
        var needed = requested & 0x3FFF_FFFF;
        if ((requested & GenericRead) != 0)
        {
            needed |= FileGenericRead;
        }

        if ((requested & GenericWrite) != 0)
        {
            needed |= FileGenericWrite;
        }

        return (needed & ~granted) == 0;
    }
}
