/*
 * Kills stale host processes, optionally sparing one process id, and compares executable paths
 * after normalising them.
 */
namespace SyveZa.Core;

public interface IStaleHostKiller
{
    Task KillStaleAsync(int? spareProcessId, CancellationToken ct);

    /// <summary>
    /// Locale- and case-insensitive image-path equality after normalising both paths.
    /// </summary>
    static bool IsSameImagePath(string? candidate, string expected) =>
        !string.IsNullOrEmpty(candidate)
        && !string.IsNullOrEmpty(expected)
        && string.Equals(
            NormalizeImagePath(candidate),
            NormalizeImagePath(expected),
            StringComparison.OrdinalIgnoreCase);

    static string NormalizeImagePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var normalized = path.Trim().Replace('/', '\\');
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Drops the long-path prefix so prefixed and plain paths compare equal.
            normalized = normalized[4..];
        }

        var isUnc = normalized.StartsWith(@"\\", StringComparison.Ordinal);
        if (isUnc)
        {
            // The UNC leading pair is stripped here and restored on return, so the loop below
            // cannot merge it into one backslash.
            normalized = normalized[2..];
        }

        string collapsed = normalized;
        // One Replace pass is not enough: three backslashes in a row become two, then one.
        while (collapsed.Contains(@"\\", StringComparison.Ordinal))
        {
            collapsed = collapsed.Replace(@"\\", @"\", StringComparison.Ordinal);
        }

        // Drops trailing separators so paths with and without them match.
        collapsed = collapsed.TrimEnd('\\');
        return isUnc ? @"\\" + collapsed : collapsed;
    }
}
