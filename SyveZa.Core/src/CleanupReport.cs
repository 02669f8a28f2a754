/*
 * Turns a cleanup process's stdout into a CleanupReport. It takes the first non-blank line, parses
 * it as a JSON object and reads each field through small helpers that fall back to empty, false,
 * zero or null when a property is missing or has the wrong JSON kind. Top-level properties fill
 * most of the record, while an optional nested "state" object supplies StateStatus, StateDetail
 * and MovedAside.
 */
using System.Text;
using System.Text.Json;

namespace SyveZa.Core;

/// <summary>
/// The machine-readable report a cleanup process emits on stdout. The
/// first non-empty line is read. Parsing is deliberately tolerant: output
/// with no such line, or a line that is not a JSON object, yields null.
/// </summary>
public sealed record CleanupReport(
    string Type,
    int V,
    bool CleanupOk,
    long CleanupMs,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> Removed,
    bool Busy,
    string? Detail,
    string? StateStatus = null,
    string? StateDetail = null,
    bool MovedAside = false)
{
    public static CleanupReport? Parse(string? stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return null;
        string? line = null;
        // Splitting only on '\n' leaves a trailing '\r' on CRLF output, which Trim removes, so
        // "\r\n{...}\r\n" yields "{...}"; later lines are ignored even when the first one is not
        // JSON.
        foreach (var raw in stdout.Split('\n'))
        {
            var t = raw.Trim();
            if (t.Length > 0)
            {
                line = t;
                break;
            }
        }
        if (line == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A well-formed JSON array or number still gives null here, since only an object can
            // carry the fields.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // "v" and "cleanup_ms" must be JSON numbers that fit the target integer type; 1.5, or
            // a "v" above the int range, makes the TryGet call fail and reads as 0; the "detail"
            // key is read twice, once at the top level and once inside "state".
            return new CleanupReport(
                Str(root, "type") ?? string.Empty,
                root.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var vi) ? vi : 0,
                Bool(root, "cleanup_ok"),
                root.TryGetProperty("cleanup_ms", out var ms) && ms.ValueKind == JsonValueKind.Number && ms.TryGetInt64(out var msi) ? msi : 0,
                Strings(root, "failed"),
                Strings(root, "removed"),
                Bool(root, "busy"),
                Str(root, "detail"),
                StateStr(root, "status"),
                StateStr(root, "detail"),
                StateMovedAside(root));
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static string? StateStr(JsonElement root, string name) =>
        root.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.Object
            ? Str(st, name)
            : null;

    /// <summary>
    /// True when any string entry of state.notes contains "moved aside", matched case-sensitively;
    /// a missing "state" or "notes" gives false.
    /// </summary>
    private static bool StateMovedAside(JsonElement root) =>
        root.TryGetProperty("state", out var st)
        && st.ValueKind == JsonValueKind.Object
        && Strings(st, "notes").Any(n => n.Contains("moved aside", StringComparison.Ordinal));

    /// <summary>
    /// Only a JSON true counts, so "true" as a string or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    private static IReadOnlyList<string> Strings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in e.EnumerateArray())
        {
            // Non-string entries are dropped rather than converted, so ["a", 3, "b"] becomes ["a",
            // "b"].
            if (item.ValueKind == JsonValueKind.String)
                list.Add(item.GetString() ?? string.Empty);
        }
        return list.AsReadOnly();
    }
}
