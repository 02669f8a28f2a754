using System.Globalization;
using System.Text.RegularExpressions;

namespace SyveZa.Core;

/// <summary>
/// Extracts a Windows error code from a connector's failure detail, by
/// grammar only — no phrase catalog, so rewording the surrounding detail text
/// never breaks it. The detail carries "<c>win_err=&lt;winerror&gt;</c>".
/// Pure (no file I/O).
/// </summary>
public static partial class WinErrParser
{
    public static uint? Parse(string? detail)
    {
        if (string.IsNullOrEmpty(detail))
            return null;
        // Only the first standalone literal is examined. If it has no valid number, the result is
        // null even when a later win_err would parse. The lookbehind skips forms like
        // "x_win_err=5".
        var m = FirstWinErr().Match(detail);
        if (!m.Success)
            return null;
        // The ^ anchor requires the separator directly after the literal. "win_err=5 x" gives 5,
        // but "win_err= 5" and "win_err:5" give null.
        var numMatch = NumberAfter().Match(detail[(m.Index + m.Length)..]);
        // Ten digits can exceed uint.MaxValue (4294967295). In that case, such as 9999999999,
        // TryParse fails and the result is null rather than an exception.
        return numMatch.Success && uint.TryParse(
            numMatch.Groups[1].Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var v)
                ? v
                : null;
    }

    /// <summary>
    /// The first <c>win_err</c> literal not directly preceded by an ASCII
    /// letter, digit or underscore.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_])win_err", RegexOptions.CultureInvariant)]
    private static partial Regex FirstWinErr();

    /// <summary>After the matched literal: one space or <c>=</c>, then the captured
    /// number. <c>(?![0-9])</c> fences the capture against leftover digits (a
    /// <c>{1,10}</c> capture must not pass for a valid candidate on a longer
    /// digit run).</summary>
    [GeneratedRegex(@"^[ =]([0-9]{1,10})(?![0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex NumberAfter();
}
