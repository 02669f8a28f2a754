using System.Text;

namespace SyveZa.Core;

/// <summary>A redeem code as typed by the user; the prefix is the constant "NS".</summary>
public static class RedeemCode
{
    public const int FullLength = 17;

    /// <summary>
    /// Uppercased text elements, regrouped as NS-XXXX-XXXX-XXXX and capped at 17. Dashes and
    /// whitespace are layout, not input; Chinese characters and emoji are ordinary elements and pass through.
    /// </summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }
        // Pass one keeps text elements that are neither "-" nor start with whitespace; only an
        // element's first char is tested.
        StringBuilder significant = new(raw.Length);
        {
            var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(raw);
            while (enumerator.MoveNext())
            {
                string element = enumerator.GetTextElement();
                if (element == "-" || char.IsWhiteSpace(element, 0))
                {
                    continue;
                }
                significant.Append(element);
            }
        }
        StringBuilder result = new(FullLength);
        int index = 0;
        int position = 0;
        // Uppercased with the invariant culture. Dashes go before the 3rd, 7th and 11th kept
        // elements and count toward the 17, so "ns abcd-efgh ijklmn" becomes "NS-ABCD-EFGH-IJKL".
        // The prefix itself is never checked.
        var enumerator2 = System.Globalization.StringInfo.GetTextElementEnumerator(significant.ToString().ToUpperInvariant());
        while (enumerator2.MoveNext())
        {
            if (position is 2 or 6 or 10)
            {
                result.Append('-');
                index++;
            }
            result.Append(enumerator2.GetTextElement());
            index++;
            position++;
            if (index >= FullLength)
            {
                break;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Counts text elements, matching Normalize, so an emoji counts as one.
    /// </summary>
    public static bool IsComplete(string? code) =>
        code is { } && new System.Globalization.StringInfo(code).LengthInTextElements == FullLength;

    // Deliberately NOT format validation: the worker decides what is valid. This only tells
    // "almost done typing" from "clearly not a code".
    public static bool HasValidPrefix(string? code) => code is { } && code.StartsWith("NS-", StringComparison.Ordinal);
}
