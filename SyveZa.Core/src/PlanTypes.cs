/*
 * Maps numeric plan codes to plan names and recognises the free plan in either form.
 */
using System;
using System.Globalization;

namespace SyveZa.Core
{
    /// <summary>Plan names for numeric plan codes.</summary>
    public static class PlanTypes
    {
        /// <summary>The plan name for a numeric code; unrecognised codes map to unknown_&lt;n&gt;.</summary>
        public static string NameOfNumber(long number)
        {
            // Codes 0 and 99 both map to lifetime; other unlisted codes such as 7 become
            // unknown_7, formatted invariantly.
            return number switch
            {
                0 => "lifetime", 1 => "monthly", 3 => "quarterly", 6 => "halfyear",
                12 => "yearly", 99 => "lifetime", 20 => "trial", 21 => "free", 22 => "weekly",
                _ => "unknown_" + number.ToString(CultureInfo.InvariantCulture),
            };
        }

        public static bool IsFree(string? planType)
        {
            if (planType == null)
            {
                return false;
            }

            // Whitespace is trimmed and the name match ignores case, so " Free " and "21" both
            // count as free.
            string normalized = planType.Trim();
            return string.Equals(normalized, "free", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "21", StringComparison.Ordinal);
        }
    }
}
