using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// A price text split around its single number: the text before it, the number in units of
/// its last decimal place, the count of decimal places, and the text after it.
/// </summary>
internal readonly record struct ApproxParsed(string Head, long Units, int Decimals, string Tail);

/// <summary>
/// Arithmetic on display price texts that carry exactly one number. The text around the number
/// is kept as it is, so the result reads like the input.
/// </summary>
public static class ApproxPriceText
{
    internal const int MaxDecimals = 6;

    private static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';

    /// <summary>
    /// Splits the text around its one number; null when it has none, more than one, or too
    /// many decimal places.
    /// </summary>
    internal static ApproxParsed? Parse(string s)
    {
        ArgumentNullException.ThrowIfNull(s);

        var start = 0;
        while (start < s.Length && !IsAsciiDigit(s[start])) start++;
        if (start == s.Length) return null;

        var head = s[..start];
        var end = start;
        while (end < s.Length && IsAsciiDigit(s[end])) end++;
        var whole = s[start..end];
        var fraction = "";
        // A fraction exists only when a dot is followed by a digit. "$12.50/mo" gives Head "$",
        // Units 1250, Decimals 2, Tail "/mo".
        if (end + 1 < s.Length && s[end] == '.' && IsAsciiDigit(s[end + 1]))
        {
            var fractionEnd = end + 1;
            while (fractionEnd < s.Length && IsAsciiDigit(s[fractionEnd])) fractionEnd++;
            fraction = s[(end + 1)..fractionEnd];
            end = fractionEnd;
        }
        var tail = s[end..];

        // A second number anywhere makes the text ambiguous.
        if (tail.Any(IsAsciiDigit)) return null;
        // A dot touching the number outside that form, as in "$.5" or "5.", leaves the value
        // unclear, so it is rejected.
        if (head.EndsWith('.') || tail.StartsWith('.')) return null;
        // This catches numeric characters the ASCII scan skipped, such as other scripts' digits or
        // "½".
        if ((head + tail).Any(char.IsNumber)) return null;
        // This caps the scale at 10^6 so Render's scale stays small.
        if (fraction.Length > MaxDecimals) return null;
        // Digits only. Whole and fraction together past long.MaxValue give null. Leading zeros in
        // the whole part are not kept when rendered.
        if (!long.TryParse(whole + fraction, NumberStyles.None, CultureInfo.InvariantCulture, out var units))
            return null;

        return new ApproxParsed(head, units, fraction.Length, tail);
    }

    /// <summary>Writes <paramref name="units"/> back into the shape of <paramref name="p"/>.</summary>
    internal static string Render(ApproxParsed p, long units)
    {
        if (p.Decimals <= 0)
            return p.Head + units.ToString(CultureInfo.InvariantCulture) + p.Tail;

        long scale = 1;
        for (var i = 0; i < p.Decimals; i++) scale *= 10;

        // Padding restores the fraction's leading zeros: 1205 units at 2 decimals gives "12" + "."
        // + "05".
        var fraction = (units % scale).ToString(CultureInfo.InvariantCulture);
        var padding = new string('0', p.Decimals - fraction.Length);
        return p.Head + (units / scale).ToString(CultureInfo.InvariantCulture)
            + "." + padding + fraction + p.Tail;
    }

    /// <summary>
    /// The price scaled by <paramref name="minor"/> / <paramref name="baseMinor"/>, rounded up;
    /// null when the text holds no positive price or the result is out of range.
    /// </summary>
    public static string? Scaled(string text, int minor, int baseMinor)
    {
        // A non-positive baseMinor is refused before it can divide. A zero price has nothing to
        // scale.
        if (baseMinor <= 0 || Parse(text) is not { } p || p.Units <= 0)
            return null;

        // Rounds up in the price's last place: "$10.00" (1000 units) scaled by 1/3 gives 334,
        // "$3.34".
        var scaled = Math.Ceiling((double)p.Units * minor / baseMinor);
        // A negative minor makes this negative. 9e18 stays under long.MaxValue, so the cast cannot
        // overflow, and infinity is caught here too.
        if (double.IsNaN(scaled) || scaled < 0 || scaled >= 9e18)
            return null;

        return Render(p, (long)scaled);
    }

    /// <summary>
    /// The difference between the struck-through price and the price to pay, in the shape of
    /// the latter; null when the two are not comparable or nothing is saved.
    /// </summary>
    public static string? Saving(string struck, string pay, string prefix)
    {
        if (Parse(struck) is not { } was || Parse(pay) is not { } now)
            return null;

        // Heads must match after the prefix is stripped and blanks trimmed. Tails are not
        // compared. Equal decimal counts keep units on one scale, so "$20" against "$15.00" is
        // refused.
        if (!string.Equals(Bare(was.Head, prefix), Bare(now.Head, prefix), StringComparison.Ordinal)
            || was.Decimals != now.Decimals
            || was.Units <= now.Units)
        {
            return null;
        }

        return Render(now, was.Units - now.Units);
    }

    /// <summary>
    /// The text without <paramref name="prefix"/> and without leading or trailing blanks.
    /// </summary>
    public static string Bare(string s, string prefix)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(prefix);

        // An empty prefix skips Replace, which throws on an empty search string. Every occurrence
        // is removed, not only a leading one.
        var t = prefix.Length == 0 ? s : s.Replace(prefix, "", StringComparison.Ordinal);
        var start = 0;
        var end = t.Length;
        while (start < end && IsBlank(t[start])) start++;
        while (end > start && IsBlank(t[end - 1])) end--;
        return t[start..end];
    }

    /// <summary>
    /// Tab and Unicode space separators, such as a no-break space, count as blank. Line breaks do
    /// not.
    /// </summary>
    private static bool IsBlank(char c) =>
        c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
}
