/*
 * Builds the structured log record for one connection attempt. Metadata merges an AppContext with
 * an optional engine record, per-lane race records and escape and entry details, then passes the
 * result through Truncate. AttemptMetadata builds a smaller record from the context alone and does
 * not trim it. Truncate drops parts in a fixed order and re-measures after each step with
 * EncodedSize, which counts UTF-8 bytes of the same sorted compact JSON that SortedJson writes.
 * Incoming values are loosely typed, so the AsDict, DictList and AsLong helpers accept generic or
 * non-generic dictionaries and yield null for missing or wrong-typed entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SyveZa.Core;

/// <summary>
/// 一次连接尝试写进事件日志的结构化证据:组装 metadata、按 attempt 抽样、按字节上限裁剪,
/// 以及按键排序的紧凑 JSON 序列化(长度与 <see cref="EncodedSize"/> 同口径)。
/// </summary>
public static class ConnectAttemptRecord {
    /// <summary>记录的 schema 版本。</summary>
    public const int Schema = 1;

    /// <summary>一条记录的硬上限(UTF-8 字节)。</summary>
    public const int SizeLimit = 3500;

    /// <summary><see cref="Metadata"/> 里从并发记录并入顶层的键。</summary>
    public static IReadOnlyList<string> RaceRunKeys { get; } = Array.AsReadOnly(new[] { "race_end_ms", "stragglers", "nowait", "fp_kb" });

    /// <summary>胜出 lane 摘要保留的键。</summary>
    public static IReadOnlyList<string> LaneSummaryKeys { get; } = Array.AsReadOnly(new[] { "attempt", "port", "rx1_ms", "hd_ms", "hs_ms", "auth_t_ms", "auth_cut_ms" });

    /// <summary>胜出 lane 摘要里 {aw} 子对象保留的键。</summary>
    public static IReadOnlyList<string> LaneSummaryAwKeys { get; } = Array.AsReadOnly(new[] { "req_ms", "ack_ms", "resp_ms", "hsd", "rx", "lost", "rtt" });

    /// <summary>读 attempt 记录。 <paramref name="memoryHit"/> = 本 attempt 是否命中记忆。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="app"/> 为空。</exception>
    public static Dictionary<string, object?> AttemptMetadata(AppContext app, bool memoryHit) {
        ArgumentNullException.ThrowIfNull(app);
        // The record is returned as built and never passes through Truncate, so its size is not
        // capped by SizeLimit.
        var m = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["schema"] = Schema,
            ["attempt_id"] = app.AttemptId,
            ["transport"] = app.Transport,
            ["t0"] = app.T0.ToUnixTimeMilliseconds(),
            ["tz_offset_min"] = app.TzOffsetMin,
            ["click_index"] = app.ClickIndex,
            ["mem_hit"] = memoryHit,
        };
        // Put skips null values, so an unset optional field leaves no key at all rather than a
        // JSON null.
        Put(m, "locale_region", app.LocaleRegion);
        Put(m, "verdict_hy2", app.VerdictHy2);
        Put(m, "decided_src", app.DecidedSrc);
        Put(m, "pick", app.Pick);
        Put(m, "hint_load", app.HintLoad);
        Put(m, "hint_age_s", app.HintAgeS);
        Put(m, "proto_top", app.ProtoTop);
        Put(m, "proto_gap", app.ProtoGap);
        Put(m, "pre_src", app.PreSrc);
        Put(m, "pre_age_s", app.PreAgeS);
        Put(m, "probe_age_s", app.ProbeAgeS);
        Put(m, "reprobe_ms", app.ReprobeMs);
        Put(m, "grade", app.Grade);
        Put(m, "stale_skip", app.StaleSkip);
        Put(m, "auto_switch", app.AutoSwitch);
        Put(m, "stale_out", app.StaleOut);
        Put(m, "region_held", app.RegionHeld);
        // tv2, mem_hit and region_held are written only by this method; Metadata emits none of
        // them.
        if (app.TierV2 is { } tv2) {
            // 0/1 整数
            m["tv2"] = tv2 ? 1 : 0;
        }
        return m;
    }

    /// <summary>读 attempt 记录。 <paramref name="raceRecords"/> 为并发各 lane 的记录。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="raceRecords"/> 为空。</exception>
    /// <exception cref="ArgumentNullException"> <paramref name="app"/> 为空。</exception>
    public static Dictionary<string, object?> Metadata(
        IReadOnlyDictionary<string, object?>? engineRecord,
        IReadOnlyList<IReadOnlyDictionary<string, object?>> raceRecords,
        AppContext app,
        string verdict,
        EscapeInfo? escape,
        bool includeHeavy,
        EntryMark? entry = null) {
        ArgumentNullException.ThrowIfNull(raceRecords);
        ArgumentNullException.ThrowIfNull(app);
        // t0_src is set directly instead of through Put, so a context whose T0Source was set to
        // null writes a JSON null here; by default it is "app".
        var m = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["schema"] = Schema,
            ["attempt_id"] = app.AttemptId,
            ["transport"] = app.Transport,
            ["t0"] = app.T0.ToUnixTimeMilliseconds(),
            ["tz_offset_min"] = app.TzOffsetMin,
            ["t0_src"] = app.T0Source,
        };
        // The positive started_at value is scaled by 1000 and the long cast truncates toward zero;
        // for example, 1712.3456 becomes 1712345.
        if (engineRecord is not null && AsDouble(Get(engineRecord, "started_at")) is { } sa && sa > 0) m["ext_started_at"] = (long)(sa * 1000);
        Put(m, "locale_region", app.LocaleRegion);
        // Path facts go into their own dictionary and are attached only after the engine block, so
        // the engine's path fields can be merged into it first.
        var path = new Dictionary<string, object?>(StringComparer.Ordinal) { ["click_index"] = app.ClickIndex };
        // Multiplying by 10, rounding away from zero and dividing keeps one decimal: 3.25 becomes
        // 32.5, then 33, then 3.3.
        if (app.SinceTunnelStartS is { } sts) path["since_tunnel_start_s"] = Math.Round(sts * 10, MidpointRounding.AwayFromZero) / 10;
        // Values above 604800 are stored as 604800; smaller values pass unchanged.
        if (app.SincePermissionS is { } sps) path["since_permission_s"] = Math.Min(sps, 604800);
        Put(path, "isp", app.Isp);
        if (engineRecord is not null) {
            if (Get(engineRecord, "result") is string r) m["result"] = r;
            // The names are remapped. The engine's reason is stored as engine_reason, while its
            // detail, passed through FailureReason.Truncate, becomes this record's reason, which
            // is the last key Truncate gives up.
            if (Get(engineRecord, "reason") is { } rs) m["engine_reason"] = rs;
            if (Get(engineRecord, "detail") is string dl) m["reason"] = FailureReason.Truncate(dl);
            if (AsDict(Get(engineRecord, "path")) is { } p) {
                // Only these five keys are copied from the engine path; any other entries there
                // are ignored.
                foreach (var k in new[] { "type", "expensive", "constrained", "v6", "changes" }) {
                    if (Get(p, k) is { } v) path[k] = v;
                }
            }
            if (AsDict(Get(engineRecord, "phases")) is { } phases)
                m["phases"] = Sanitize(phases);
            // ParseEngine returns a new top-level dictionary or null, so the Remove calls below
            // change only this copy, never the caller's engine record.
            var lanes = ParseEngine(Get(engineRecord, "lanes"));
            // The budget starts as a copy of lanes.budget when present, so adding host_ms does not
            // write into the parsed lanes.
            var budget = lanes is not null && AsDict(Get(lanes, "budget")) is { } b
                ? new Dictionary<string, object?>(b, StringComparer.Ordinal)
                : new Dictionary<string, object?>(StringComparer.Ordinal);
            // host_budget_ms joins the budget as host_ms even when the lanes carry no budget. An
            // empty budget writes no key, and the budget is lifted to top level and removed from
            // the engine object.
            if (Get(engineRecord, "host_budget_ms") is { } hb) budget["host_ms"] = hb;
            if (budget.Count > 0) m["budget"] = Sanitize(budget);
            if (lanes is not null) {
                lanes.Remove("budget");
                // Without the heavy flag, the full per-lane list is replaced by compact summaries
                // of the first and last won lanes. For outcomes [lost, won, won], won describes
                // index 1 and won_last describes index 2.
                if (!includeHeavy) {
                    if (WonLaneSummary(Get(lanes, "lanes")) is { } wonL) lanes["won"] = wonL;
                    if (WonLastLaneSummary(Get(lanes, "lanes")) is { } wonLast) lanes["won_last"] = wonLast;
                    lanes.Remove("lanes");
                }
                m["engine"] = Sanitize(lanes);
            }
            if (AsDict(Get(engineRecord, "diag")) is { } diag)
                m["diag"] = Sanitize(diag);
            // Proof details are flattened into top-level proof_* keys instead of being nested.
            if (AsDict(Get(engineRecord, "proof")) is { } proof) MergeProof(m, proof);
            if (Get(engineRecord, "chosen_server") is string cs && cs.Length > 0) m["chosen_server"] = cs;
        }
        m["path"] = path;
        // Each race record shrinks to its lane name, defaulting to "?", an ok flag that is true
        // only when result is exactly "ok", and ms and result when present.
        if (raceRecords.Count > 0) {
            var race = new List<Dictionary<string, object?>>(raceRecords.Count);
            foreach (var l in raceRecords) {
                var result = Get(l, "result") as string;
                var row = new Dictionary<string, object?>(StringComparer.Ordinal) {
                    ["lane"] = Get(l, "lane") as string ?? "?",
                    ["ok"] = string.Equals(result, "ok", StringComparison.Ordinal),
                };
                if (Get(l, "ms") is { } took) row["ms"] = took;
                if (result is not null) row["result"] = result;
                race.Add(row);
            }
            m["race"] = race;
        }
        // Only the first race record carrying a non-null value for any run key is merged. Its
        // values are lifted to top level only when they convert to integers.
        if (raceRecords.FirstOrDefault(r => RaceRunKeys.Any(k => Get(r, k) is not null)) is { } run)
            MergeRaceRun(m, run);
        // 判定结果
        Put(m, "verdict", verdict);
        // 后端切换链接字段
        if (escape is not null) {
            var es = new Dictionary<string, object?>(StringComparer.Ordinal) { ["decision"] = escape.Decision };
            Put(es, "to", escape.To);
            Put(es, "result", escape.Result);
            Put(es, "from_attempt_id", escape.FromAttemptId);
            Put(es, "to_rail", escape.ToRail);
            Put(es, "hop", escape.Hop);
            m["escape"] = es;
        }
        // These keys are written after the engine and race parts, but insertion order has no
        // effect on output because SortedJson sorts keys; writing the same key twice would only
        // overwrite.
        Put(m, "verdict_hy2", app.VerdictHy2);
        Put(m, "verdict_age_s", app.VerdictAgeS);
        Put(m, "decided_by", app.DecidedBy);
        Put(m, "rail_rank", app.RailRank);
        Put(m, "decided_src", app.DecidedSrc);
        Put(m, "pick", app.Pick);
        Put(m, "hint_load", app.HintLoad);
        Put(m, "hint_age_s", app.HintAgeS);
        Put(m, "proto_top", app.ProtoTop);
        Put(m, "proto_gap", app.ProtoGap);
        Put(m, "pre_src", app.PreSrc);
        Put(m, "pre_age_s", app.PreAgeS);
        Put(m, "probe_age_s", app.ProbeAgeS);
        Put(m, "reprobe_ms", app.ReprobeMs);
        Put(m, "grade", app.Grade);
        Put(m, "stale_skip", app.StaleSkip);
        Put(m, "auto_switch", app.AutoSwitch);
        Put(m, "stale_out", app.StaleOut);
        if (entry is not null) {
            // Entry fields are added only when an EntryMark is given, and its null parts are
            // skipped.
            m["ext_entered"] = entry.Entered ? 1 : 0; // 0/1 整数同 tv2 的惯例
            Put(m, "ext_entered_ms", entry.EnteredMs);
            Put(m, "ext_entered_kb", entry.FootprintKb);
            if (entry.ProcReused is { } pr) m["ext_proc_reused"] = pr ? 1 : 0;
        }
        // Trimming runs on a copy, so the dictionary built above is never returned directly.
        return Truncate(m);
    }

    /// <summary>按 <paramref name="attemptId"/> 确定性抽样(约 10%)。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="attemptId"/> 为空。</exception>
    public static bool SampleHeavy(string attemptId) {
        ArgumentNullException.ThrowIfNull(attemptId);
        // 64 位 FNV-1a
        const ulong Offset = 1469598103934665603, Prime = 1099511628211;
        // With 64-bit FNV-1a, each UTF-8 byte is XORed into the hash and then multiplied by the
        // prime, with ulong arithmetic wrapping modulo 2^64.
        var h = Offset;
        foreach (var b in Encoding.UTF8.GetBytes(attemptId)) h = (h ^ b) * Prime;
        // The same id always gives the same answer, and about one hash in ten is divisible by 10.
        return h % 10 == 0;
    }

    /// <summary>超限时按层级裁剪,直到不超过 <paramref name="limit"/>。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="input"/> 为空。</exception>
    public static Dictionary<string, object?> Truncate(Dictionary<string, object?> input, int limit = SizeLimit) {
        ArgumentNullException.ThrowIfNull(input);
        // The shallow copy shields the caller's top-level keys. Nested dictionaries are copied
        // with CopyDict before they are altered, not mutated in place.
        var m = new Dictionary<string, object?>(input, StringComparer.Ordinal);
        bool Over() => EncodedSize(m) > limit;
        // A record that already fits is returned without the trunc marker.
        if (!Over()) return m;
        // The marker is added before any cut and itself counts toward the measured size.
        m["trunc"] = 1;
        // Step one removes only the quic_443 entry from diag and keeps the rest of diag.
        if (m.TryGetValue("diag", out var r) && r is System.Collections.IDictionary o && o.Contains("quic_443")) {
            var diag = CopyDict(o);
            diag.Remove("quic_443");
            m["diag"] = diag;
            if (!Over()) return m;
        }
        static System.Collections.IDictionary? EngineOf(Dictionary<string, object?> d) =>
            d.TryGetValue("engine", out var v) ? v as System.Collections.IDictionary : null;
        // For up to two rounds, the last entry of engine.lanes is dropped while more than one
        // remains, so 5 lanes can shrink to 3 but 1 lane is never cut here. Records built without
        // the heavy flag have no lanes list, so this step does nothing for them.
        for (var i = 0; i < 2; i++) {
            if (EngineOf(m) is { } engV && DictList(engV["lanes"]) is { Count: > 1 } all) {
                var engine = CopyDict(engV);
                engine["lanes"] = all.Take(all.Count - 1).ToList();
                m["engine"] = engine;
                if (!Over()) return m;
            }
        }
        // Each Remove re-measures only when the key actually existed. The next cuts remove the
        // phases section and then the whole diag section.
        if (m.Remove("phases") && !Over()) return m;
        if (m.Remove("diag") && !Over()) return m;
        // Race rows are removed without a size check of their own; the check that follows covers
        // them.
        m.Remove("race");
        // The method returns here only when the record fits and the engine still holds its lanes
        // list. Otherwise the lanes list is removed from a copied engine object.
        if (!Over() && EngineOf(m) is { } degV && degV.Contains("lanes")) return m;
        if (EngineOf(m) is { } eng) {
            var engine = CopyDict(eng);
            engine.Remove("lanes");
            m["engine"] = engine;
        }
        // As a last resort, reason is dropped. The result is returned even if it still exceeds the
        // limit.
        if (Over()) m.Remove("reason");
        return m;
    }

    /// <summary>把 <paramref name="m"/> 序列化后的 UTF-8 字节数;无法序列化时为 <see cref="int.MaxValue"/>。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="m"/> 为空。</exception>
    public static int EncodedSize(IReadOnlyDictionary<string, object?> m) {
        ArgumentNullException.ThrowIfNull(m);
        // A value that cannot be serialized reports int.MaxValue, so Truncate treats the record as
        // over the limit and applies every cut.
        try { return Encoding.UTF8.GetByteCount(SortedJson(m)); }
        catch (FormatException) { return int.MaxValue; }
    }

    /// <summary>序列化为按键排序的紧凑 JSON 文本。</summary>
    /// <exception cref="FormatException">值里有写不出 JSON 的类型、非字符串键或非有限小数。</exception>
    internal static string SortedJson(object? value) {
        // The output is compact, with no whitespace between tokens, so measured length equals
        // written length.
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    /// <summary>引擎写进记录的 lanes 对象:文本经 JSON 解析,字典直接复制。解析不出或顶层不是对象时 null。</summary>
    public static Dictionary<string, object?>? ParseEngine(object? raw) {
        // Text is parsed as JSON; malformed input is caught as JsonException and gives null.
        if (raw is string s) {
            try {
                using var doc = JsonDocument.Parse(s);
                // A valid document whose root is an array or a scalar also gives null.
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    ? (Dictionary<string, object?>)FromJson(doc.RootElement)!
                    : null;
            } catch (JsonException) {
                return null;
            }
        }
        // Dictionary input is copied one level deep; nested values are shared with the source.
        return AsDict(raw) is { } d ? new Dictionary<string, object?>(d, StringComparer.Ordinal) : null;
    }

    /// <summary>净化:丢弃 null,字典与列表逐层下沉,其余值文本化。</summary>
    /// <exception cref="ArgumentNullException"> <paramref name="d"/> 为空。</exception>
    internal static Dictionary<string, object?> Sanitize(IReadOnlyDictionary<string, object?> d) {
        ArgumentNullException.ThrowIfNull(d);
        var o = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in d) {
            switch (v) {
                // Null entries are dropped, so the sanitized object has no JSON nulls.
                case null: continue;
                case bool b: o[k] = b; continue;
                case string s: o[k] = s; continue;
                // Numbers are kept as their own type so the writer prints them without quotes.
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal: o[k] = v; continue;
                // Nested non-generic dictionaries are copied with CopyDict, which drops non-string
                // keys, and then sanitized recursively.
                case System.Collections.IDictionary mm: o[k] = Sanitize(CopyDict(mm)); continue;
                // Strings are matched before this case, so they are never split into characters
                // here.
                case System.Collections.IEnumerable seq:
                    // Lists made entirely of dictionaries stay lists of sanitized dictionaries,
                    // and an empty list also takes this branch. Mixed lists become text, so [1,
                    // true, null, "a"] turns into ["1", "1", "a"].
                    var items = seq.Cast<object?>().ToList();
                    // 元素全是字典时逐项净化下沉,否则文本化并丢弃 null
                    o[k] = items.All(i => i is System.Collections.IDictionary)
                        ? items.Select(i => Sanitize(CopyDict((System.Collections.IDictionary)i!))).ToList()
                        : items.Select(ItemText).Where(t => t is not null).Select(t => (object?)t).ToList();
                    continue;
                default:
                    // Any other type, such as a DateTimeOffset, is stored as its invariant-culture
                    // text so the writer never meets an unsupported type.
                    o[k] = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                    continue;
            }
        }
        return o;
    }

    /// <summary>把 JSON 元素还原成字典、列表与基本值。</summary>
    internal static object? FromJson(JsonElement e) => e.ValueKind switch {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new Dictionary<string, object?>(StringComparer.Ordinal),
            (acc, p) => { acc[p.Name] = FromJson(p.Value); return acc; }),
        JsonValueKind.Array => e.EnumerateArray().Select(FromJson).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>字典形的值(泛用只读字典与 .NET IDictionary 两种形);非字典为 null。</summary>
    internal static IReadOnlyDictionary<string, object?>? AsDict(object? v) =>
        v is IReadOnlyDictionary<string, object?> d ? d
        : v is System.Collections.IDictionary seq ? CopyDict(seq)
        : null;

    /// <summary>字典列表的值;非列表或含非字典元素为 null。</summary>
    internal static List<IReadOnlyDictionary<string, object?>>? DictList(object? v) {
        // Strings and dictionaries are enumerable but are not lists, so both are rejected first.
        if (v is not System.Collections.IEnumerable || v is string or System.Collections.IDictionary) return null;
        var l = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var i in (System.Collections.IEnumerable)v) {
            var m = AsDict(i);
            // One element that is not dictionary-shaped rejects the whole list; an empty
            // enumerable gives an empty list.
            if (m is null) return null;
            l.Add(m);
        }
        return l;
    }

    /// <summary>整数域取值:bool 为 0/1,非有限浮点为 null。</summary>
    internal static long? AsLong(object? v) => v switch {
        bool b => b ? 1 : 0,
        sbyte or byte or short or ushort or int or uint or long => Convert.ToInt64(v, CultureInfo.InvariantCulture),
        ulong u => (long)u,
        float f when float.IsFinite(f) => (long)f,
        double d when double.IsFinite(d) => (long)d,
        decimal m => (long)m,
        _ => null,
    };

    /// <summary>浮点域取值:数值按 double 取出,其它为 null。</summary>
    internal static double? AsDouble(object? v) => v switch {
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
            => Convert.ToDouble(v, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// Copies proof fields to top-level keys: kind to proof, fail_class to proof_fc, and phase and
    /// elapsed_ms to integer keys. Empty strings and values that do not convert to integers are
    /// skipped.
    /// </summary>
    internal static void MergeProof(Dictionary<string, object?> m, IReadOnlyDictionary<string, object?> p) {
        if (Get(p, "kind") is string kind && kind.Length > 0) m["proof"] = kind;
        if (Get(p, "fail_class") is string fc && fc.Length > 0) m["proof_fc"] = fc;
        if (AsLong(Get(p, "phase")) is { } phase) m["proof_phase"] = phase;
        if (AsLong(Get(p, "elapsed_ms")) is { } elapsed) m["proof_ms"] = elapsed;
        // A negative time-to-first-byte is left out.
        if (AsLong(Get(p, "ttfb_ms")) is { } ttfb && ttfb >= 0) m["proof_ttfb_ms"] = ttfb;
        // Any non-zero retried value, including bool true, is recorded as 1. The first text is
        // kept only for retried proofs.
        if (AsLong(Get(p, "retried")) is { } retried && retried != 0) {
            m["proof_retried"] = 1;
            // The first text is cut to 40 text elements, not 40 chars, so combined or
            // surrogate-pair sequences are not split.
            if (Get(p, "first") is string first && first.Length > 0) m["proof_first"] = PrefixTextElements(first, 40);
        }
    }

    /// <summary>
    /// Lifts the race run keys to top level. Only integer-convertible values are kept, bool becomes
    /// 1 or 0, and text such as "12" is dropped.
    /// </summary>
    internal static void MergeRaceRun(Dictionary<string, object?> m, IReadOnlyDictionary<string, object?> r) {
        foreach (var k in RaceRunKeys) {
            if (AsLong(Get(r, k)) is { } v) m[k] = v;
        }
    }

    /// <summary>lane 摘要:只留 <see cref="LaneSummaryKeys"/> 与 {aw} 里的 <see cref="LaneSummaryAwKeys"/>;全空时 null。</summary>
    internal static Dictionary<string, object?>? LaneSummary(IReadOnlyDictionary<string, object?> w) {
        // Only the allowed keys with non-null values are kept, so extra lane fields never reach
        // the log.
        var s = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var k in LaneSummaryKeys) {
            if (Get(w, k) is { } v) s[k] = v;
        }
        // The aw object is added only when at least one of its allowed keys has a value.
        if (AsDict(Get(w, "aw")) is { } aw) {
            var a = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var k in LaneSummaryAwKeys) {
                if (Get(aw, k) is { } v) a[k] = v;
            }
            if (a.Count > 0) s["aw"] = a;
        }
        // A lane with none of the allowed keys gives null, so no empty object is written.
        return s.Count != 0 ? s : null;
    }

    /// <summary>第一条胜出 lane 的摘要;没有时 null。</summary>
    internal static Dictionary<string, object?>? WonLaneSummary(object? lanes) =>
        DictList(lanes)?.FirstOrDefault(IsWon) is { } won ? LaneSummary(won) : null;

    /// <summary>最后一条胜出 lane 的摘要,仅当它不是第一条胜出 lane 时;否则 null。</summary>
    internal static Dictionary<string, object?>? WonLastLaneSummary(object? lanes) {
        // For outcomes [won, lost, won] the summary is of index 2. With one won lane first equals
        // last, and with none first is -1; both give null.
        var list = DictList(lanes);
        if (list is null) return null;
        var first = list.FindIndex(IsWon);
        var last = list.FindLastIndex(IsWon);
        return first >= 0 && last != first ? LaneSummary(list[last]) : null;
    }

    /// <summary>
    /// The comparison is exact and ordinal, so "Won" does not count.
    /// </summary>
    private static bool IsWon(IReadOnlyDictionary<string, object?> lane) =>
        string.Equals(Get(lane, "outcome") as string, "won", StringComparison.Ordinal);

    /// <summary>
    /// The copy is shallow, and entries whose keys are not strings are silently dropped.
    /// </summary>
    private static Dictionary<string, object?> CopyDict(System.Collections.IDictionary d) {
        var m = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry e in d) if (e.Key is string k) m[k] = e.Value;
        return m;
    }

    /// <summary>
    /// A null value is never stored, so the key is absent instead.
    /// </summary>
    private static void Put(Dictionary<string, object?> m, string key, object? value) { if (value is not null) m[key] = value; }

    /// <summary>
    /// A missing key and a key stored with null both read as null.
    /// </summary>
    private static object? Get(IReadOnlyDictionary<string, object?> d, string key) => d.TryGetValue(key, out var v) ? v : null;

    /// <summary>取前 <paramref name="count"/> 个文本元素。</summary>
    private static string PrefixTextElements(string s, int count) {
        var i = 0;
        // The loop advances i one text element at a time, up to count elements; for "abcdef" with
        // count 2, i stops at 2 and "ab" is returned.
        for (var n = 0; n < count && i < s.Length; n++, i += StringInfo.GetNextTextElementLength(s, i)) { }
        // Shorter strings come back whole.
        return i < s.Length ? s[..i] : s;
    }

    /// <summary>列表元素的文本形:字符串原样,bool 为 "1"/"0",数值按不变区域文本化,其它为 null。</summary>
    private static string? ItemText(object? item) => item switch {
        string s => s,
        bool b => b ? "1" : "0",
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(item, CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// The case order matters: string comes before the IEnumerable case, and IDictionary comes
    /// before it too, so text and maps are never written as arrays.
    /// </summary>
    private static void Write(StringBuilder sb, object? v) {
        switch (v) {
            case null: sb.Append("null"); break;
            case string s: WriteString(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case float f: WriteDouble(sb, f); break;
            case double f: WriteDouble(sb, f); break;
            // Integers and decimals use invariant-culture text, so a decimal keeps its scale, for
            // example 1.50m prints as 1.50.
            case byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            case System.Collections.IDictionary d:
                // A non-string key raises FormatException, which EncodedSize turns into
                // int.MaxValue.
                var keys = d.Keys.Cast<object?>()
                    .Select(k => k as string ?? throw new FormatException("JSON 对象的键要是字符串"))
                    .ToList();
                // Keys are sorted with FoundationKeyOrder so the same content always serializes to
                // the same bytes, whatever the insertion order.
                keys.Sort(FoundationKeyOrder.Instance);
                sb.Append('{');
                for (var i = 0; i < keys.Count; i++) {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, keys[i]);
                    sb.Append(':');
                    Write(sb, d[keys[i]]);
                }
                sb.Append('}');
                break;
            // Every other enumerable, such as a List, becomes a JSON array and its elements are
            // written recursively.
            case System.Collections.IEnumerable seq:
                sb.Append('[');
                var first = true;
                foreach (var x in seq) { if (!first) sb.Append(','); first = false; Write(sb, x); }
                sb.Append(']');
                break;
            // Unknown types fail instead of being written with ToString.
            default: throw new FormatException("JSON 写不出的类型: " + v.GetType().Name);
        }
    }

    /// <param name="d">往返签名 "R" 写出。</param>
    private static void WriteDouble(StringBuilder sb, double d) {
        // NaN and infinities have no JSON form, so they raise FormatException.
        if (!double.IsFinite(d)) throw new FormatException("JSON 写不出非有限小数");
        // Round-trip format gives the shortest text that parses back to the same double; 2.0
        // prints as 2 and very large values use exponent form such as 1E+20.
        sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
    }

    private static void WriteString(StringBuilder sb, string s) {
        sb.Append('"');
        foreach (var c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // The slash is also escaped, so each '/' counts as two bytes in the size.
                case '/': sb.Append("\\/"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>键的全序:数字串按数值(前导零折叠后位数 → 文本)比较;其余按字符类别(其它 &lt; 数字 &lt; 字母)、再大小写不敏感比较,最后按序数。</summary>
    internal sealed class FoundationKeyOrder : IComparer<string> {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static FoundationKeyOrder Instance { get; } = new();

        /// <summary>
        /// The two strings are walked with separate indexes because digit runs of different lengths
        /// can be consumed on each side.
        /// </summary>
        public int Compare(string? x, string? y) {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string.
            if (x is null) return -1;
            if (y is null) return 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length) {
                char cx = x[i], cy = y[j];
                // When both sides are at a digit, the whole digit runs are compared as numbers, so
                // "lane2" sorts before "lane10".
                if (char.IsAsciiDigit(cx) && char.IsAsciiDigit(cy)) {
                    var si = i; var sj = j;
                    while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                    while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                    // Leading zeros are stripped, so the longer remaining run is the larger
                    // number. Equal runs such as "007" and "7" tie here and the loop continues.
                    var nx = x[si..i].TrimStart('0');
                    var ny = y[sj..j].TrimStart('0');
                    if (nx.Length != ny.Length) return nx.Length.CompareTo(ny.Length);
                    var c2 = string.CompareOrdinal(nx, ny);
                    if (c2 != 0) return c2;
                    continue;
                }
                // Where the classes differ, other characters come before digits and digits before
                // letters, so "_a" sorts before "1a", which sorts before "aa".
                int cc = Class(cx), cd = Class(cy);
                if (cc != cd) return cc.CompareTo(cd);
                // Letters of the same class are compared in lowercase, so "B" and "b" tie here.
                var lx = char.ToLowerInvariant(cx); var ly = char.ToLowerInvariant(cy);
                if (lx != ly) return lx.CompareTo(ly);
                i++; j++;
            }
            // The side with characters left sorts later. A full tie falls back to ordinal order,
            // so "a07" comes before "a7" and distinct strings never compare as equal.
            int c = (x.Length - i).CompareTo(y.Length - j);
            return c != 0 ? c : string.CompareOrdinal(x, y);
        }

        /// <summary>
        /// Only ASCII digits count as digits, while char.IsLetter also accepts non-ASCII letters.
        /// </summary>
        private static int Class(char c) => char.IsAsciiDigit(c) ? 1 : char.IsLetter(c) ? 2 : 0;
    }

    /// <summary>一次后端切换的记录。</summary>
    /// <param name="Result">这一跳的结果</param>
    /// <param name="Hop">第几跳</param>
    public sealed record EscapeInfo(
        string Decision, string? To = null, string? Result = null,
        string? FromAttemptId = null, string? ToRail = null, int? Hop = null);

    /// <summary>入口标记:是否进入、进入耗时、内存占用与进程是否复用;null 的项从记录里拿掉。</summary>
    public sealed record EntryMark(bool Entered, int? EnteredMs = null, int? FootprintKb = null, bool? ProcReused = null);

    /// <summary>一次连接尝试的上下文。</summary>
    /// <param name="TzOffsetMin">UTC 偏移(分钟)</param>
    public sealed record AppContext(
        string AttemptId, string Transport, DateTimeOffset T0, int TzOffsetMin,
        string? LocaleRegion, int ClickIndex)
    {
        /// <summary>
        /// Metadata rounds this value to one decimal before writing it under path.
        /// </summary>
        public double? SinceTunnelStartS { get; init; }
        /// <summary>
        /// Metadata caps this value at 604800 before writing it under path.
        /// </summary>
        public int? SincePermissionS { get; init; }
        public string? VerdictHy2 { get; init; }
        public int? VerdictAgeS { get; init; }
        public string? DecidedBy { get; init; }
        public int? RailRank { get; init; }
        public string? DecidedSrc { get; init; }
        public int? ProbeAgeS { get; init; }
        public int? ReprobeMs { get; init; }
        public string? Grade { get; init; }
        public string? StaleSkip { get; init; }
        public string? StaleOut { get; init; }
        public bool? AutoSwitch { get; init; }
        /// <summary>
        /// Written under path rather than at the top level, and only by Metadata.
        /// </summary>
        public string? Isp { get; init; }
        public string? Pick { get; init; }
        public string? ProtoTop { get; init; }
        public int? ProtoGap { get; init; }
        public string? PreSrc { get; init; }
        public int? PreAgeS { get; init; }
        /// <summary>
        /// Only AttemptMetadata writes this field.
        /// </summary>
        public string? RegionHeld { get; init; }
        /// <summary>
        /// Only AttemptMetadata writes this, as tv2 with the value 0 or 1.
        /// </summary>
        public bool? TierV2 { get; init; }
        public int? HintLoad { get; init; }
        public int? HintAgeS { get; init; }
        /// <summary>
        /// Unlike the other optional fields, this one is written even when null.
        /// </summary>
        public string? T0Source { get; init; } = "app";
    }
}
