/*
 * Normalizes plan_type values to names and maps names to translation keys. PlanTypeConverter turns
 * numeric codes into names through PlanTypes.NameOfNumber, and PlanNames.NameKey accepts those
 * names along with alternate spellings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveZa.Core
{
    /// <summary>
    /// Reads plan_type from either a string (weekly/monthly) or a numeric code.
    /// </summary>
    public sealed class PlanTypeConverter : JsonConverter<string>
    {
        public override string Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString() ?? string.Empty;
                // Numbers that do not fit a long, such as 1.5, yield an empty string; the rest map
                // through NameOfNumber, so 22 becomes weekly.
                case JsonTokenType.Number:
                    if (!reader.TryGetInt64(out long number))
                    {
                        return string.Empty;
                    }

                    return PlanTypes.NameOfNumber(number);
                default:
                    // Skip consumes a whole object or array, leaving the reader at the end of the
                    // value.
                    reader.Skip();
                    return string.Empty;
            }
        }

        public override void Write(
            Utf8JsonWriter writer,
            string value,
            JsonSerializerOptions options)
        {
            ArgumentNullException.ThrowIfNull(writer);
            // Writes the name as a string, so a code read as 1 is written back as monthly.
            writer.WriteStringValue(value);
        }
    }

    public static class PlanNames
    {
        /// <summary>
        /// Stable i18n key for a plan_type (codes normalized to English names).
        /// </summary>
        public static string? NameKey(string? planType) => planType switch
        {
            "weekly" or "week" or "unknown_22" => "plans.weekly",
            "monthly" or "month" => "plans.monthly",
            "quarter" or "quarterly" => "plans.quarterly",
            "halfyear" => "plans.half_year",
            "yearly" or "year" => "plans.yearly",
            "lifetime" => "plans.lifetime",
            "free" => "plans.free",
            "trial7" or "trial" => "plans.trial7.title",
            _ => null,
        };
    }
}
