using System;
using System.Globalization;
using System.Linq;

namespace SyveZa.Core;

/// <summary>
/// Ports of strict parsing checks from the Swift app. Each must accept and reject exactly the
/// same inputs as the Swift implementation it mirrors.
/// </summary>
public static class StrictInt
{
    /// <summary>
    /// Swift's <c>JSONDecoder</c> strict <c>Int</c> acceptance: optional '-'/'+' (only one),
    /// then one or more 0-9 digits, no surrounding whitespace. Neither 1e20 nor
    /// 999999999999999999999 is an Int.
    /// </summary>
    public static bool TryParse(string? s, out long value)
    {
        value = 0;
        // Text that passes the shape check can still fail here. "999999999999999999999" is out of
        // long range, so the result is false and value stays 0.
        return s is not null && IsSwiftIntText(s) && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    public static bool IsSwiftIntText(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }
        // At most one sign is allowed. "+" or "-" alone and "--1" are rejected, while "-0" passes.
        int i = s[0] is '+' or '-' ? 1 : 0;
        if (i == s.Length)
        {
            return false;
        }
        for (; i < s.Length; i++)
        {
            char c = s[i];
            // ASCII digits only; other Unicode decimal digits are rejected.
            if (c is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// One whitespace class, not .NET's - Unicode <c>White_Space</c>, which
/// <c>Character.isWhitespace</c> shares, must never decide a Swift code path.
/// </summary>
public static class SwiftWhitespace
{
    /// <summary>
    /// TAB plus every Unicode space separator (general category Zs); line breaks are not
    /// whitespace here.
    /// </summary>
    public static bool IsSwiftWhitespace(char c)
    {
        // LF, CR, vertical tab and form feed are not matched; a no-break space is matched, being
        // Zs.
        return c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
    }

    public static string Trim(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        int start = 0;
        int end = s.Length;
        while (start < end && IsSwiftWhitespace(s[start]))
        {
            start++;
        }
        while (end > start && IsSwiftWhitespace(s[end - 1]))
        {
            end--;
        }
        // Returns the same instance when nothing was trimmed; an all-whitespace string becomes
        // empty.
        return start == 0 && end == s.Length ? s : s.Substring(start, end - start);
    }
}
