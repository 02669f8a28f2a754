/*
 * Shrinks a JSON metadata object in place until its serialized length fits a limit. It first clips
 * long non-required strings and sets md_trunc to 0, then removes non-required keys largest first,
 * storing the removed count in md_trunc. Required keys are never changed, so the result can still
 * exceed the limit.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyveZa.Core;

// md 按 JSON 长度封顶。先截断长字符串，再删非必填键，md_trunc 永远保留。
internal static class TelemetryMetadataFit
{
    internal const int Limit = 4000;
    internal const string TruncKey = "md_trunc";
    internal const int LongStringCap = 120;

    internal static readonly IReadOnlySet<string> Required = new HashSet<string>(StringComparer.Ordinal)
    {
        "attempt_id", "tele_rejects", "tele_last_reject",
        "process_arch", "os_arch", "host_arch",
    };

    /// <summary>
    /// Measures UTF-16 characters of the serialized string, not UTF-8 bytes, so multi-byte text
    /// counts once per char.
    /// </summary>
    internal static int Length(JsonObject md)
    {
        try { return md.ToJsonString(TelemetryEnvelope.WireOptions).Length; }
        catch (Exception) { return int.MaxValue; }  // 编码失败当超限
    }

    private static int KeyLength(JsonObject md, string key)
    {
        // 单个键值对单独成对象后的 JSON 长度，用于决定删键顺序
        var probe = new JsonObject { [key] = md[key]?.DeepClone() };
        // The value is deep-cloned because a JsonNode can have only one parent, and attaching md's
        // own node to the probe would throw.
        return Length(probe);
    }

    /// <summary>
    /// Counts grapheme clusters, so a surrogate pair or combining sequence is never split; e.g. max
    /// 3 on "ab" plus one emoji stops at index 4 after three elements. Empty text or max 0 gives an
    /// empty prefix, or the text itself when empty.
    /// </summary>
    internal static string ClipTextElements(string text, int max)
    {
        int index = 0, count = 0;
        while (count < max && index < text.Length)
        {
            index += StringInfo.GetNextTextElementLength(text, index);
            count++;
        }
        return index < text.Length ? text[..index] : text;
    }

    internal static void Fit(JsonObject md, int limit, IReadOnlySet<string> required)
    {
        ArgumentNullException.ThrowIfNull(md);
        ArgumentNullException.ThrowIfNull(required);
        if (Length(md) <= limit) return;

        // 第一步：截断长字符串（必填键一个不动）
        foreach (var key in md.Select(kv => kv.Key).ToList())
        {
            if (required.Contains(key)) continue;
            // Only string values are clipped; numbers, booleans, arrays and nested objects wait
            // for step two.
            if (md[key] is JsonValue v && v.TryGetValue<string>(out var s))
            {
                var clipped = ClipTextElements(s, LongStringCap);
                if (clipped.Length < s.Length) md[key] = clipped;
            }
        }
        // The marker is written before re-measuring, so its own length counts toward the limit.
        md[TruncKey] = 0;
        if (Length(md) <= limit) return;

        // 第二步：删非必填键，最大的先删；必填键保留
        var order = md.Where(kv => !required.Contains(kv.Key) && !string.Equals(kv.Key, TruncKey, StringComparison.Ordinal))
                      .Select(kv => new { kv.Key, Size = KeyLength(md, kv.Key) })
                      .OrderByDescending(x => x.Size)
                      .ThenByDescending(x => x.Key, StringComparer.Ordinal)
                      .Select(x => x.Key)
                      .ToList();
        int dropped = 0;
        foreach (var key in order)
        {
            md.Remove(key);
            dropped++;
            md[TruncKey] = dropped;
            if (Length(md) <= limit) return;
        }
        // 全删光还超限：只剩必填键和 md_trunc
    }
}
