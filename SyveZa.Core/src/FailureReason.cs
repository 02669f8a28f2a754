using System;
using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// Detail-text shortening for display. Pure, single-entry.
/// </summary>
public static class FailureReason
{
    /// <summary>
    /// Maximum number of text elements <see cref="Truncate"/> keeps before
    /// it tries to cut at a word boundary instead.
    /// </summary>
    public const int MaxTextElements = 200;

    /// <summary>
    /// Shortens <paramref name="detail"/> to at most <see cref="MaxTextElements"/>
    /// text elements for display (counted with
    /// <see cref="StringInfo.GetNextTextElementLength"/>). When the plain cut
    /// would land inside a word, it backs off to the last whitespace before the
    /// cut, trims the whitespace run there and cuts at its start instead, unless
    /// that would leave nothing. Returns the original reference when no
    /// shortening occurs, and an empty string for null or empty input.
    /// </summary>
    public static string Truncate(string detail)
    {
        if (string.IsNullOrEmpty(detail))
            return string.Empty;

        // cut counts UTF-16 chars, not text elements, so it always lands on an element boundary.
        // For example, 200 surrogate-pair emoji give cut = 400.
        var cut = 0;
        for (var n = 0; n < MaxTextElements && cut < detail.Length; n++)
            cut += StringInfo.GetNextTextElementLength(detail, cut);

        // Input of 200 or fewer text elements comes back as the same reference.
        if (cut >= detail.Length)
            return detail;

        // cut is at least 1 here, because the input is non-empty and at least one element was
        // consumed, and cut is below Length. Both indexes are therefore valid. The cut only moves
        // when it splits a word on both sides.
        if (!char.IsWhiteSpace(detail[cut - 1]) && !char.IsWhiteSpace(detail[cut]))
        {
            var lastSpace = LastWhiteSpaceBefore(detail, cut);
            var boundary = TrimWhiteSpaceEnd(detail, lastSpace);
            // With no whitespace, lastSpace is -1, and TrimWhiteSpaceEnd returns -1 unchanged.
            // With only leading whitespace, boundary is 0. In both cases the hard element cut
            // stays.
            if (boundary > 0)
                cut = boundary;
        }

        return detail.Substring(0, cut);
    }

    /// <summary>Highest whitespace index strictly less than <paramref name="end"/>,
    /// or -1.</summary>
    private static int LastWhiteSpaceBefore(string s, int end)
    {
        for (var i = end - 1; i >= 0; i--)
        {
            if (char.IsWhiteSpace(s[i]))
                return i;
        }
        return -1;
    }

    /// <summary>Moves <paramref name="cut"/> back over any whitespace directly
    /// before it.</summary>
    private static int TrimWhiteSpaceEnd(string s, int cut)
    {
        while (cut > 0 && char.IsWhiteSpace(s[cut - 1]))
            cut--;
        return cut;
    }
}
