/*
 * Reads a rule pack's generated-at stamp from its 32-byte header, given either bytes or a file
 * path. The path overload fills up to 32 bytes and defers to the span overload, which checks the
 * 8-byte magic and returns the little-endian ulong at offset 24, or null.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace SyveZa.Core;

public static class RulePackHeader
{
    public const int HeaderBytes = 32;

    private static ReadOnlySpan<byte> Magic => "NSRULES\u0001"u8;

    public static ulong? TryReadGeneratedAt(ReadOnlySpan<byte> head)
    {
        if (head.Length < HeaderBytes || !head[..8].SequenceEqual(Magic))
            return null;
        return BinaryPrimitives.ReadUInt64LittleEndian(head.Slice(24, 8));
    }

    public static ulong? TryReadGeneratedAt(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[HeaderBytes];
            var filled = 0;
            // Read can return short counts, so this loops until 32 bytes or end of file; a 20-byte
            // file stops at 20 and yields null.
            while (filled < HeaderBytes)
            {
                var n = fs.Read(head[filled..]);
                if (n == 0)
                    break;
                filled += n;
            }
            return TryReadGeneratedAt(head[..filled]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       ArgumentException or NotSupportedException or
                                       System.Security.SecurityException)
        {
            return null;
        }
    }
}
