/*
 * Converts typed pipe messages to and from single-line JSON frames, covering UI-to-host commands
 * and queries and host-to-UI messages. Each decoder checks UTF-8, parses with JsonDocument and
 * requires an object with a string type. It then dispatches on that type and pulls every field
 * through a FieldReader, which records the first shape error instead of throwing. Bad input
 * therefore comes back as a HostLine or UiLine carrying a status and a short reason. Each encoder
 * builds one compact object through Write and WriterOptions, and the command, query and diag
 * encoders attach a TooLong flag from IsTooLong. Optional values are omitted when null and read
 * back as null when missing or JSON null, so the two sides mirror each other.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace SyveZa.Core;

// 管道线 —— 行分隔 JSON，两端都住在这里。
//
// 解码**永不抛**：任何报废都退成一个定名的值，未知 type 经消毒后交还调用方，
// 由对端自行闭合或忽略。
//
// 编码侧：超出帧上限的一行不丢弃，而是连同 TooLong 标记一并交给调用方（见 Encoded）。
public static class PipeCodec
{
    // 未知 type 名消毒后保留的最大字符数（见 SanitizeType）。
    public const int MaxTypeShapeChars = 48;

    /// <summary>一帧是否超出管线上限（1 MiB）：按编码后的字节数判断。</summary>
    public static bool IsTooLong(int byteCount) => byteCount > 1048576;

    /// <summary>
    /// Each Unicode scalar of raw stays as itself if it is an ASCII letter, digit or underscore,
    /// and becomes '?' otherwise, stopping after MaxTypeShapeChars runes. Counting is per rune, not
    /// per UTF-16 unit: "net-é😀" has six runes and becomes "net???", with the emoji taking one slot
    /// although it is two chars. A 60-letter name keeps its first 48 letters, and an empty name
    /// stays empty.
    /// </summary>
    public static string SanitizeType(string raw)
    {
        // The decoders pass a type already defaulted from null to empty, so this guard only
        // matters for other callers.
        ArgumentNullException.ThrowIfNull(raw);
        var sb = new StringBuilder();
        var n = 0;
        foreach (var r in raw.EnumerateRunes())
        {
            // The limit is checked before appending, so the output never exceeds MaxTypeShapeChars
            // characters; n matches the output length because each rune yields exactly one char.
            if (n == MaxTypeShapeChars) break;
            var v = r.Value;
            var safe = (v >= '0' && v <= '9') || (v >= 'a' && v <= 'z') || (v >= 'A' && v <= 'Z') || v == '_';
            // The cast to char is exact only because every kept value is ASCII; any other rune,
            // including one outside the BMP, collapses to a single '?'.
            sb.Append(safe ? (char)v : '?');
            n++;
        }
        return sb.ToString();
    }

    /// <summary>解一行宿主 → UI 线。非法/未知给定名退回，永不抛。</summary>
    public static HostLine DecodeHostLine(ReadOnlySpan<byte> line)
    {
        // Checking UTF-8 first gives bad encoding its own reason, not_utf8, rather than folding it
        // into not_json. It also means the later UTF8.GetString of the whole line for routing and
        // diag_result works on valid bytes.
        if (!Utf8.IsValid(line)) return new HostLine(LineStatus.Invalid, null, string.Empty, "not_utf8");
        JsonDocument doc;
        // JsonDocument cannot hold on to a span, so the bytes are copied into an array first. Only
        // JsonException is caught here; once parsing succeeds, the using block below owns and
        // disposes the document.
        try { doc = JsonDocument.Parse(line.ToArray()); }
        catch (JsonException) { return new HostLine(LineStatus.Invalid, null, string.Empty, "not_json"); }
        using (doc)
        {
            // Field reads run inside this try. An InvalidOperationException from any JsonElement
            // call, such as GetString on a value it cannot return, becomes bad_string with an
            // empty type, so the decoder still returns a result.
            try
            {
                var root = doc.RootElement;
                // A top-level array, number or string is valid JSON but not a frame; Type stays
                // empty because no type was read.
                if (root.ValueKind != JsonValueKind.Object) return new HostLine(LineStatus.Invalid, null, string.Empty, "not_object");
                if (!root.TryGetProperty("type", out var tEl) || tEl.ValueKind != JsonValueKind.String)
                    return new HostLine(LineStatus.Invalid, null, string.Empty, "no_string_type");
                var type = tEl.GetString() ?? string.Empty;
                // One reader serves the whole line, and only its first failure survives in Bad.
                // Properties not named in the matching arm are never looked at, so extra keys on
                // the wire are ignored.
                var f = new FieldReader(root);
                // Each arm builds its message in argument order. Every getter returns a
                // placeholder (empty string, 0, false, empty list) on failure so that construction
                // can finish, and such a message is discarded below when Bad is set. routing and
                // diag_result read only their header fields and keep the full line text, so their
                // other members travel untouched. An unmatched type yields null, and none of its
                // fields are read.
                HostMessage? message = type switch
                {
                    "hello_ok" => new HostHelloOk(f.Int("v"), f.Str("host_version"), f.Str("engine_build_id"), f.Str("os_arch"), f.Str("process_arch"), f.Str("wintun_version"), f.Str("adapter"), f.StrList("cleaned")),
                    "gate_rejected" => new HostGateRejected(f.Str("reason")),
                    "phase" => new HostPhase(f.Str("attempt_id"), f.Str("phase"), f.Long("ms")),
                    "connected" => new HostConnected(f.Str("attempt_id"), f.Bool("verified"), f.Int("port"), f.Str("chosen_server"), f.OptStr("transport"), f.Str("proof"), f.Int("proof_ttfb_ms"), f.Str("proof_fail_class"), f.Int("engine_start_ms"), f.Int("serving_ms")),
                    "failed" => new HostFailed(f.Str("attempt_id"), f.Str("id"), f.Int("code"), f.Str("locus"), f.Int("reason"), f.Str("detail"), f.Str("stage"), f.OptStr("chosen_server"), f.OptStr("transport")),
                    "dropped" => new HostDropped(f.Str("attempt_id"), f.Long("uptime_s"), f.Str("id"), f.Int("code"), f.Int("reason"), f.Str("detail")),
                    "stopped" => new HostStopped(f.Str("attempt_id"), f.Str("cause"), f.Bool("cleanup_ok"), f.Long("cleanup_ms")),
                    "record" => new HostRecord(f.Str("attempt_id"), f.RawObject("engine")),
                    "event" => new HostEvent(f.EventKind("kind"), f.OptULong("net_epoch")),
                    "log" => new HostLog(f.Str("level"), f.Str("msg")),
                    "health" => new HostHealth(f.Str("attempt_id"), f.Str("state"), f.Str("cause"), f.Int("degraded_for_s")),
                    "stable_session" => new HostStableSession(f.Str("attempt_id"), f.Long("uptime_s"), f.Int("streak")),
                    "engine_sample" => new HostEngineSample(f.Str("attempt_id"), f.Str("server"), f.Str("proto"), f.Bool("round_ok"), f.Int("streak"), f.Long("uptime_s"), f.Bool("throttled"), f.OptLong("stream_rx"), f.OptLong("rtt_us"), f.OptLong("sent"), f.OptLong("lost"), f.OptLong("black_holes"), f.OptLong("tcp_tx"), f.OptLong("tcp_retx"), f.OptLong("tcp_rtt_us"), f.OptLong("tcp_streams_ok"), f.OptLong("tcp_streams_fail")),
                    "routing" => new HostRouting(f.Str("attempt_id"), f.Str("phase"), Encoding.UTF8.GetString(line)),
                    "probe_result" => new HostProbeResult(f.Str("req_id"), f.Bool("bound"), f.OptStr("reason"), f.Int("elapsed_ms"), f.ProbeResults("results")),
                    "baseline_result" => new HostBaselineResult(f.Str("req_id"), f.NullableBool("ok"), f.Int("ms"), f.Str("detail"), f.OptStr("reason")),
                    "diag_result" => new HostDiagResult(f.Str("req_id"), f.Bool("ok"), Encoding.UTF8.GetString(line)),
                    _ => null,
                };
                // The echoed type is sanitized because it comes straight from the wire. The Ok and
                // Invalid branches carry the type verbatim, since it is then one of the known
                // names.
                if (message is null) return new HostLine(LineStatus.Unknown, null, SanitizeType(type), "unknown_type");
                // Example: a connected line with port sent as the string "443" builds a
                // HostConnected with port 0. Bad is then "field=port wrong_kind", so the result is
                // Invalid, with type "connected" and that reason. A line missing two fields
                // reports only the first one read.
                return f.Bad is null ? new HostLine(LineStatus.Ok, message, type, string.Empty) : new HostLine(LineStatus.Invalid, null, type, f.Bad);
            }
            catch (InvalidOperationException) { return new HostLine(LineStatus.Invalid, null, string.Empty, "bad_string"); }
        }
    }

    /// <summary>解一行 UI → 宿主线（Core 端镜像）。缺/错切型 → Invalid，
    /// 未知 type → Unknown（type 经 SanitizeType 消毒），永不抛。</summary>
    public static UiLine DecodeUiLine(ReadOnlySpan<byte> line)
    {
        // These front checks run in the same order and use the same reason names as
        // DecodeHostLine, so both directions report malformed lines identically.
        if (!Utf8.IsValid(line)) return new UiLine(LineStatus.Invalid, null, null, null, string.Empty, "not_utf8");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(line.ToArray()); }
        catch (JsonException) { return new UiLine(LineStatus.Invalid, null, null, null, string.Empty, "not_json"); }
        using (doc)
        {
            // As in DecodeHostLine, an InvalidOperationException from a field read maps to
            // bad_string.
            try
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return new UiLine(LineStatus.Invalid, null, null, null, string.Empty, "not_object");
                if (!root.TryGetProperty("type", out var tEl) || tEl.ValueKind != JsonValueKind.String)
                    return new UiLine(LineStatus.Invalid, null, null, null, string.Empty, "no_string_type");
                var type = tEl.GetString() ?? string.Empty;
                var f = new FieldReader(root);
                HostCommand? command = null;
                HostQuery? query = null;
                // Stays null for commands; only the query and diag cases fill it.
                string? reqId = null;
                // hello, connect and disconnect become a HostCommand. probe and baseline become a
                // HostQuery paired with a req_id, and the host-side probe_result, baseline_result
                // and diag_result carry a req_id back.
                switch (type)
                {
                    case "hello":
                        command = new HostHello(f.Int("v"), f.Str("ui_version"), f.Int("ui_pid"));
                        break;
                    case "connect":
                        // Required members use Str, Int and Bool. The race, probe_line and
                        // hy2_first bits use the 0/1 flag form, while ipv6 is a JSON boolean,
                        // matching WriteConnect. A missing candidates, probe_anchors or
                        // baseline_hosts stays null, which is distinct from an empty array.
                        command = new HostConnect(f.Str("attempt_id"), f.Str("server_name"), f.Str("transport"), f.Int("handshake_budget_ms"), f.Bool("proof_gate"), f.OptInt("proof_budget_ms"), f.OptFlag("race"), f.OptFlag("probe_line"), f.OptFlag("hy2_first"), f.OptBool("ipv6"), f.Str("engine_config_json"), f.OptCandidates("candidates"), f.OptStrList("probe_anchors"), f.OptStrList("baseline_hosts"));
                        break;
                    case "disconnect":
                        command = new HostDisconnect(f.Str("reason"), f.OptStr("attempt_id"));
                        break;
                    case "probe":
                        reqId = f.Str("req_id");
                        // targets must be a present array, and samples and timeout_ms are required
                        // integers. A single malformed target empties the list and makes the whole
                        // line Invalid.
                        query = new ProbeQuery(f.Targets("targets"), f.Int("samples"), f.Int("timeout_ms"));
                        break;
                    case "baseline":
                        reqId = f.Str("req_id");
                        query = new BaselineQuery(f.StrList("hosts"), f.Int("timeout_ms"));
                        break;
                    case "diag":
                        // diag reads nothing beyond req_id, so other members are ignored, and diag
                        // can fail only on a missing or non-string req_id.
                        reqId = f.Str("req_id");
                        break;
                    default:
                        // This returns before the Bad check, so for an unknown type no fields are
                        // read.
                        return new UiLine(LineStatus.Unknown, null, null, null, SanitizeType(type), "unknown_type");
                }
                // On Ok, exactly one of command and query is set, except for diag, which sets
                // neither and carries only reqId; reqId is set only with a query or diag.
                return f.Bad is null ? new UiLine(LineStatus.Ok, command, query, reqId, type, string.Empty) : new UiLine(LineStatus.Invalid, null, null, null, type, f.Bad);
            }
            catch (InvalidOperationException) { return new UiLine(LineStatus.Invalid, null, null, null, string.Empty, "bad_string"); }
        }
    }

    /// <summary>编码一条命令 → 一行 JSON（hello / connect / disconnect）。
    /// 未知类型抛 ArgumentException；超出帧上限时 TooLong 置位，由调用方处理。</summary>
    public static Encoded EncodeCommand(HostCommand command)
    {
        // Unlike the decoders, which report problems through a status, the encoders throw for a
        // null argument or an unrecognized subtype.
        ArgumentNullException.ThrowIfNull(command);
        // The lambda runs inside Write, which has already opened the outer object, so each case
        // writes only properties, with type first.
        var bytes = Write(w =>
        {
            switch (command)
            {
                case HostHello h:
                    w.WriteString("type", "hello");
                    w.WriteNumber("v", h.V);
                    w.WriteString("ui_version", h.UiVersion);
                    w.WriteNumber("ui_pid", h.UiPid);
                    break;
                case HostConnect c:
                    WriteConnect(w, c);
                    break;
                case HostDisconnect d:
                    w.WriteString("type", "disconnect");
                    w.WriteString("reason", d.Reason);
                    // When attempt_id is null it is left out entirely, and OptStr on the decoding
                    // side reads the missing key back as null.
                    if (d.AttemptId is not null) w.WriteString("attempt_id", d.AttemptId);
                    break;
                default:
                    throw new ArgumentException($"不认得的命令 {command.GetType().Name}", nameof(command));
            }
        });
        // TooLong is measured on the serialized object alone, because Write adds no line
        // terminator. Example: a connect frame of 1,048,577 bytes comes back whole with TooLong
        // true; one of exactly 1,048,576 bytes does not.
        return new Encoded(bytes, IsTooLong(bytes.Length));
    }

    /// <summary>编码一条查询（probe / baseline）。同命令：超帧时 TooLong 置位。</summary>
    public static Encoded EncodeQuery(HostQuery query, string reqId)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(reqId);
        // In both cases reqId follows type directly, and DecodeUiLine requires req_id for probe
        // and baseline alike.
        var bytes = Write(w =>
        {
            switch (query)
            {
                case ProbeQuery pq:
                    w.WriteString("type", "probe");
                    w.WriteString("req_id", reqId);
                    w.WriteStartArray("targets");
                    // Targets are written in list order with id, host and port, which are the
                    // three members Targets requires when decoding.
                    foreach (var t in pq.Targets)
                    {
                        w.WriteStartObject();
                        w.WriteString("id", t.Id);
                        w.WriteString("host", t.Host);
                        w.WriteNumber("port", t.Port);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteNumber("samples", pq.Samples);
                    w.WriteNumber("timeout_ms", pq.TimeoutMs);
                    break;
                case BaselineQuery bq:
                    w.WriteString("type", "baseline");
                    w.WriteString("req_id", reqId);
                    // An empty host list is still written as []. The decoder's StrList requires
                    // the key, so leaving it out would make the line Invalid.
                    WriteStrings(w, "hosts", bq.Hosts);
                    w.WriteNumber("timeout_ms", bq.TimeoutMs);
                    break;
                default:
                    throw new ArgumentException($"不认得的查询 {query.GetType().Name}", nameof(query));
            }
        });
        return new Encoded(bytes, IsTooLong(bytes.Length));
    }

    /// <summary>自检命令：诊断快照。同命令：超帧 TooLong。</summary>
    public static Encoded EncodeDiag(string reqId)
    {
        ArgumentNullException.ThrowIfNull(reqId);
        // type and req_id are the only members DecodeUiLine reads for diag.
        var bytes = Write(w =>
        {
            w.WriteString("type", "diag");
            w.WriteString("req_id", reqId);
        });
        return new Encoded(bytes, IsTooLong(bytes.Length));
    }

    /// <summary>编码宿主消息 → 一行 JSON（**宿主侧编码**）。routing 与 diag_result
    /// 原样返回收到的整行，不重写。</summary>
    public static byte[] EncodeHostMessage(HostMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // routing and diag_result keep the text of the line they were decoded from. Since that
        // line passed Utf8.IsValid, GetBytes reproduces those exact bytes, including members the
        // decoder never modeled. This method returns bare bytes with no TooLong flag.
        if (message is HostRouting rt) return Encoding.UTF8.GetBytes(rt.RawLine);
        if (message is HostDiagResult dr) return Encoding.UTF8.GetBytes(dr.RawLine);
        return Write(w =>
        {
            switch (message)
            {
                case HostHelloOk h:
                    w.WriteString("type", "hello_ok");
                    w.WriteNumber("v", h.V);
                    w.WriteString("host_version", h.HostVersion);
                    w.WriteString("engine_build_id", h.EngineBuildId);
                    w.WriteString("os_arch", h.OsArch);
                    w.WriteString("process_arch", h.ProcessArch);
                    w.WriteString("wintun_version", h.WintunVersion);
                    w.WriteString("adapter", h.Adapter);
                    WriteStrings(w, "cleaned", h.Cleaned);
                    break;
                case HostGateRejected g:
                    w.WriteString("type", "gate_rejected");
                    w.WriteString("reason", g.Reason);
                    break;
                case HostPhase p:
                    w.WriteString("type", "phase");
                    w.WriteString("attempt_id", p.AttemptId);
                    w.WriteString("phase", p.Phase);
                    w.WriteNumber("ms", p.Ms);
                    break;
                case HostConnected c:
                    w.WriteString("type", "connected");
                    w.WriteString("attempt_id", c.AttemptId);
                    w.WriteBoolean("verified", c.Verified);
                    w.WriteNumber("port", c.Port);
                    w.WriteString("chosen_server", c.ChosenServer);
                    WriteOpt(w, "transport", c.Transport);
                    w.WriteString("proof", c.Proof);
                    w.WriteNumber("proof_ttfb_ms", c.ProofTtfbMs);
                    w.WriteString("proof_fail_class", c.ProofFailClass);
                    w.WriteNumber("engine_start_ms", c.EngineStartMs);
                    w.WriteNumber("serving_ms", c.ServingMs);
                    break;
                case HostFailed f:
                    w.WriteString("type", "failed");
                    w.WriteString("attempt_id", f.AttemptId);
                    w.WriteString("id", f.Id);
                    w.WriteNumber("code", f.Code);
                    w.WriteString("locus", f.Locus);
                    w.WriteNumber("reason", f.Reason);
                    w.WriteString("detail", f.Detail);
                    w.WriteString("stage", f.Stage);
                    WriteOpt(w, "chosen_server", f.ChosenServer);
                    WriteOpt(w, "transport", f.Transport);
                    break;
                case HostDropped d:
                    w.WriteString("type", "dropped");
                    w.WriteString("attempt_id", d.AttemptId);
                    w.WriteNumber("uptime_s", d.UptimeS);
                    w.WriteString("id", d.Id);
                    w.WriteNumber("code", d.Code);
                    w.WriteNumber("reason", d.Reason);
                    w.WriteString("detail", d.Detail);
                    break;
                case HostStopped s:
                    w.WriteString("type", "stopped");
                    w.WriteString("attempt_id", s.AttemptId);
                    w.WriteString("cause", s.Cause);
                    w.WriteBoolean("cleanup_ok", s.CleanupOk);
                    w.WriteNumber("cleanup_ms", s.CleanupMs);
                    break;
                case HostRecord r:
                    w.WriteString("type", "record");
                    w.WriteString("attempt_id", r.AttemptId);
                    w.WritePropertyName("engine");
                    // EngineRaw is inserted as the engine value with validation on, so text that
                    // is not one complete JSON value makes the writer throw instead of producing a
                    // broken frame.
                    w.WriteRawValue(r.EngineRaw, skipInputValidation: false);
                    break;
                case HostEvent e:
                    w.WriteString("type", "event");
                    // The kind is converted through HostEventKinds in both directions. net_epoch
                    // is omitted when null, and when present the decoder requires a non-negative
                    // integer.
                    w.WriteString("kind", HostEventKinds.ToWire(e.Kind));
                    if (e.NetEpoch is { } ev) w.WriteNumber("net_epoch", ev);
                    break;
                case HostLog l:
                    w.WriteString("type", "log");
                    w.WriteString("level", l.Level);
                    w.WriteString("msg", l.Msg);
                    break;
                case HostHealth hh:
                    w.WriteString("type", "health");
                    w.WriteString("attempt_id", hh.AttemptId);
                    w.WriteString("state", hh.State);
                    w.WriteString("cause", hh.Cause);
                    w.WriteNumber("degraded_for_s", hh.DegradedForS);
                    break;
                case HostStableSession ss:
                    w.WriteString("type", "stable_session");
                    w.WriteString("attempt_id", ss.AttemptId);
                    w.WriteNumber("uptime_s", ss.UptimeS);
                    w.WriteNumber("streak", ss.Streak);
                    break;
                case HostEngineSample es:
                    w.WriteString("type", "engine_sample");
                    w.WriteString("attempt_id", es.AttemptId);
                    w.WriteString("server", es.Server);
                    w.WriteString("proto", es.Proto);
                    w.WriteBoolean("round_ok", es.RoundOk);
                    w.WriteNumber("streak", es.Streak);
                    w.WriteNumber("uptime_s", es.UptimeS);
                    w.WriteBoolean("throttled", es.Throttled);
                    WriteOpt(w, "stream_rx", es.StreamRx);
                    WriteOpt(w, "rtt_us", es.RttUs);
                    WriteOpt(w, "sent", es.Sent);
                    WriteOpt(w, "lost", es.Lost);
                    WriteOpt(w, "black_holes", es.BlackHoles);
                    WriteOpt(w, "tcp_tx", es.TcpTx);
                    WriteOpt(w, "tcp_retx", es.TcpRetx);
                    WriteOpt(w, "tcp_rtt_us", es.TcpRttUs);
                    WriteOpt(w, "tcp_streams_ok", es.TcpStreamsOk);
                    WriteOpt(w, "tcp_streams_fail", es.TcpStreamsFail);
                    break;
                case HostProbeResult pr:
                    w.WriteString("type", "probe_result");
                    w.WriteString("req_id", pr.ReqId);
                    w.WriteBoolean("bound", pr.Bound);
                    WriteOpt(w, "reason", pr.Reason);
                    w.WriteNumber("elapsed_ms", pr.ElapsedMs);
                    // results is a JSON object keyed by target id rather than an array, and the
                    // decoder rejects a repeated key with duplicate_id. Each entry writes LossPct
                    // under the short key loss, which ProbeResults reads back into the second
                    // ProbeSample argument.
                    w.WriteStartObject("results");
                    foreach (var kv in pr.Results)
                    {
                        w.WriteStartObject(kv.Key);
                        w.WriteNumber("ms", kv.Value.Ms);
                        w.WriteNumber("loss", kv.Value.LossPct);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                    break;
                case HostBaselineResult br:
                    w.WriteString("type", "baseline_result");
                    w.WriteString("req_id", br.ReqId);
                    // null 如实发 null。
                    if (br.Ok is { } bok) w.WriteBoolean("ok", bok);
                    else w.WriteNull("ok");
                    w.WriteNumber("ms", br.Ms);
                    w.WriteString("detail", br.Detail);
                    WriteOpt(w, "reason", br.Reason);
                    break;
                default:
                    throw new ArgumentException($"不认得的宿主消息 {message.GetType().Name}", nameof(message));
            }
        });
    }

    /// <summary>
    /// Writes the members of a connect line under the names DecodeUiLine reads. Nullable options
    /// differ: proof_budget_ms and the flags are omitted when null, the flags become 1 or 0, and
    /// ipv6 stays a boolean. Example: Race true, ProbeLine false and Hy2First null give
    /// "race":1,"probe_line":0 and no hy2_first key.
    /// </summary>
    private static void WriteConnect(Utf8JsonWriter w, HostConnect c)
    {
        w.WriteString("type", "connect");
        w.WriteString("attempt_id", c.AttemptId);
        w.WriteString("server_name", c.ServerName);
        w.WriteString("transport", c.Transport);
        w.WriteNumber("handshake_budget_ms", c.HandshakeBudgetMs);
        w.WriteBoolean("proof_gate", c.ProofGate);
        WriteOpt(w, "proof_budget_ms", c.ProofBudgetMs);
        WriteFlag(w, "race", c.Race);
        WriteFlag(w, "probe_line", c.ProbeLine);
        WriteFlag(w, "hy2_first", c.Hy2First);
        if (c.Ipv6 is { } ipv6) w.WriteBoolean("ipv6", ipv6);
        w.WriteString("engine_config_json", c.EngineConfigJson);
        // Each candidate carries five members, all required by OptCandidates, so a candidate
        // missing one turns the whole line Invalid.
        if (c.Candidates is not null)
        {
            w.WriteStartArray("candidates");
            foreach (var cd in c.Candidates)
            {
                w.WriteStartObject();
                w.WriteString("name", cd.Name);
                w.WriteString("protocol", cd.Protocol);
                w.WriteString("engine_config_json", cd.EngineConfigJson);
                w.WriteString("probe_host", cd.ProbeHost);
                w.WriteNumber("probe_port", cd.ProbePort);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        // null：省键；空列表：照写空数组。
        if (c.ProbeAnchors is not null) WriteStrings(w, "probe_anchors", c.ProbeAnchors);
        if (c.BaselineHosts is not null) WriteStrings(w, "baseline_hosts", c.BaselineHosts);
    }

    /// <summary>
    /// Every constructed frame passes through here as one compact top-level object using
    /// WriterOptions. The writer is disposed before ToArray because disposing flushes its buffered
    /// output into the stream; reading the stream earlier could miss the tail of the object.
    /// </summary>
    private static byte[] Write(Action<Utf8JsonWriter> body)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The key and the array are always written, even for zero items; callers that want the key
    /// left out test for null themselves, as WriteConnect does.
    /// </summary>
    private static void WriteStrings(Utf8JsonWriter w, string name, IReadOnlyList<string> values)
    {
        w.WriteStartArray(name);
        foreach (var v in values) w.WriteStringValue(v);
        w.WriteEndArray();
    }

    /// <summary>
    /// The WriteOpt overloads leave the key out for null rather than writing JSON null. The
    /// decoder's optional readers treat missing and null the same, so omission is the only form
    /// produced.
    /// </summary>
    private static void WriteOpt(Utf8JsonWriter w, string name, string? value)
    {
        if (value is not null) w.WriteString(name, value);
    }

    private static void WriteOpt(Utf8JsonWriter w, string name, long? value)
    {
        if (value is { } v) w.WriteNumber(name, v);
    }

    private static void WriteOpt(Utf8JsonWriter w, string name, int? value)
    {
        if (value is { } v) w.WriteNumber(name, v);
    }

    /// <summary>
    /// Flags travel as the numbers 1 and 0 because OptFlag accepts only those two Int32 values; a
    /// true or false literal would decode as not_0_or_1.
    /// </summary>
    private static void WriteFlag(Utf8JsonWriter w, string name, bool? value)
    {
        if (value is { } v) w.WriteNumber(name, v ? 1 : 0);
    }

    // 规范编码惯例：非 ASCII 字面、/ 不转义；无空白。
    // 结构性转义（" \ 控制符）与写入校验不可关。
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
        SkipValidation = false,
    };

    /// <summary>
    /// Reads typed members from one JSON object without throwing for shape errors. Each getter
    /// returns a placeholder on failure and records the first problem in Bad as "field=name why".
    /// Candidate, target and sample objects get their own nested reader, whose Bad is copied into
    /// the outer one. Example: a candidate missing probe_port yields "field=candidates
    /// field=probe_port missing".
    /// </summary>
    private sealed class FieldReader
    {
        private readonly JsonElement root;
        public FieldReader(JsonElement root) => this.root = root;
        /// <summary>
        /// Bad is null while every read has succeeded. It is set once and never overwritten, so
        /// later failures in the same line are not reported.
        /// </summary>
        public string? Bad { get; private set; }

        /// <summary>
        /// A missing key records missing, and any other kind, including JSON null, records
        /// wrong_kind; both cases return an empty string.
        /// </summary>
        public string Str(string name)
        {
            if (!Get(name, out var e) || !Expect(e, JsonValueKind.String, name)) return string.Empty;
            return e.GetString() ?? string.Empty;
        }

        /// <summary>可省去的字符串成员：缺失或显式 null → null；类型错仍记为切型错。</summary>
        public string? OptStr(string name)
        {
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            return Expect(e, JsonValueKind.String, name) ? e.GetString() : null;
        }

        /// <summary>
        /// A missing key records missing. Anything other than true or false, including 0, 1 or
        /// null, records not_bool. Failure returns false.
        /// </summary>
        public bool Bool(string name)
        {
            return Get(name, out var e) && ReadBool(e, name);
        }

        /// <summary>可省布尔：缺键或 null → null，否则读布尔（类型错按切型错）。</summary>
        public bool? OptBool(string name)
        {
            return root.TryGetProperty(name, out var e) && e.ValueKind != JsonValueKind.Null ? ReadBool(e, name) : null;
        }

        /// <summary>可 null 布尔：线上的 null 读作“不可判定”。语义同 OptBool。</summary>
        public bool? NullableBool(string name) => OptBool(name);

        /// <summary>能力位：线上以 0/1 表示。缺键或 null → null；任何
        /// 其他取值按切型错处理。</summary>
        public bool? OptFlag(string name)
        {
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            // A JSON true, the string "1" and the number 2 all fall through to not_0_or_1.
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) && (n is 0 or 1)) return n == 1;
            Fail(name, "not_0_or_1");
            return null;
        }

        /// <summary>
        /// A number that TryGetInt32 cannot hold, such as 3000000000 or 2.5, records not_int32. A
        /// missing key or a non-number value records missing or wrong_kind first. Failure returns
        /// 0.
        /// </summary>
        public int Int(string name)
        {
            if (Get(name, out var e) && Expect(e, JsonValueKind.Number, name))
            {
                if (e.TryGetInt32(out var n)) return n;
                Fail(name, "not_int32");
            }
            return 0;
        }

        /// <summary>可省的整数成员：缺键或 JSON null → null，其余走严格取值。</summary>
        public int? OptInt(string name)
        {
            // Presence is checked here so that the delegated Int call can never record missing; a
            // present non-null value then gets the full required check.
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            return Int(name);
        }

        /// <summary>
        /// Long follows the same rules as Int over the 64-bit range and reports not_int64.
        /// </summary>
        public long Long(string name)
        {
            if (Get(name, out var e) && Expect(e, JsonValueKind.Number, name))
            {
                if (e.TryGetInt64(out var n)) return n;
                Fail(name, "not_int64");
            }
            return 0;
        }

        public long? OptLong(string name)
        {
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            return Long(name);
        }

        /// <summary>
        /// Unlike the other optional numbers, a wrong kind here is reported as not_uint64 rather
        /// than wrong_kind, and so is a negative number such as -1.
        /// </summary>
        public ulong? OptULong(string name)
        {
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            if (e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out var n)) return n;
            Fail(name, "not_uint64");
            return null;
        }

        /// <summary>
        /// If Str already failed, Bad keeps that first reason (missing or wrong_kind) and
        /// unknown_event_kind is not recorded. Whenever the Suspend return is reached, a failure
        /// has been recorded and the line is Invalid.
        /// </summary>
        public HostEventKind EventKind(string name)
        {
            if (HostEventKinds.TryParse(Str(name), out var kind)) return kind;
            Fail(name, "unknown_event_kind");
            return HostEventKind.Suspend;
        }

        /// <summary>
        /// Returns the object's original JSON text as it appeared in the line, spacing included.
        /// EncodeHostMessage writes that text back through WriteRawValue. The "{}" fallback comes
        /// only together with a recorded failure.
        /// </summary>
        public string RawObject(string name)
        {
            if (Get(name, out var e) && Expect(e, JsonValueKind.Object, name)) return e.GetRawText();
            return "{}";
        }

        /// <summary>
        /// The first non-string item records item_not_string and discards the whole list instead of
        /// keeping the good items. An empty array is valid and yields an empty list.
        /// </summary>
        public IReadOnlyList<string> StrList(string name)
        {
            if (!Get(name, out var e) || !Expect(e, JsonValueKind.Array, name)) return Array.Empty<string>();
            var list = new List<string>();
            foreach (var item in e.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) { Fail(name, "item_not_string"); return Array.Empty<string>(); }
                list.Add(item.GetString() ?? string.Empty);
            }
            return list.AsReadOnly();
        }

        /// <summary>可省列表；缺键或 null → null。</summary>
        public IReadOnlyList<string>? OptStrList(string name)
        {
            // A present non-null value goes through StrList, so the item rules apply and the key
            // is already known to exist.
            return !root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null ? null : StrList(name);
        }

        /// <summary>可省候选列表：缺键/null → null；切型错或任一候选不成立时
        /// Fail 并返回 null。</summary>
        public IReadOnlyList<HostConnectCandidate>? OptCandidates(string name)
        {
            if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null) return null;
            if (!Expect(e, JsonValueKind.Array, name)) return null;
            var list = new List<HostConnectCandidate>();
            foreach (var item in e.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    Fail(name, "item_not_object");
                    return null;
                }
                // Each candidate gets its own reader, so its fields resolve against the candidate
                // object rather than the line, and all five members are required.
                var f = new FieldReader(item);
                var c = new HostConnectCandidate(f.Str("name"), f.Str("protocol"), f.Str("engine_config_json"), f.Str("probe_host"), f.Int("probe_port"));
                if (f.Bad is not null)
                {
                    // The inner reason is prefixed with the array name, which gives a two-level
                    // path in the final Bad.
                    Fail(name, f.Bad);
                    return null;
                }
                list.Add(c);
            }
            return list.AsReadOnly();
        }

        /// <summary>量的目标组：缺/切型 → 空序；元素必须是对象
        /// 且 id/host/port 切对，否则 Fail + 空。</summary>
        public IReadOnlyList<ProbeTarget> Targets(string name)
        {
            if (!Get(name, out var e) || !Expect(e, JsonValueKind.Array, name)) return Array.Empty<ProbeTarget>();
            var list = new List<ProbeTarget>();
            foreach (var item in e.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    Fail(name, "item_not_object");
                    return Array.Empty<ProbeTarget>();
                }
                var f = new FieldReader(item);
                // Targets use the same nesting as candidates, so inner failures surface as
                // field=targets followed by the inner reason.
                var t = new ProbeTarget(f.Str("id"), f.Str("host"), f.Int("port"));
                if (f.Bad is not null)
                {
                    Fail(name, f.Bad);
                    return Array.Empty<ProbeTarget>();
                }
                list.Add(t);
            }
            return list.AsReadOnly();
        }

        /// <summary>结果对照表：缺/切型 → 空映射；每条 id→{ms,loss}
        /// 切对，重复 id 拒收。</summary>
        public IReadOnlyDictionary<string, ProbeSample> ProbeResults(string name)
        {
            // The dictionary is created before any checks so that every exit, failures included,
            // returns one. Keys compare ordinally and keep the order in which they appear in the
            // line.
            var dict = new OrderedDictionary<string, ProbeSample>(StringComparer.Ordinal);
            if (!Get(name, out var e) || !Expect(e, JsonValueKind.Object, name)) return dict;
            foreach (var entry in e.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object)
                {
                    Fail(name, "item_not_object");
                    return dict;
                }
                var f = new FieldReader(entry.Value);
                var s = new ProbeSample(f.Int("ms"), f.Int("loss"));
                if (f.Bad is not null)
                {
                    Fail(name, f.Bad);
                    return dict;
                }
                // JsonDocument can expose the same property name twice, so a repeated id is caught
                // here. Example: {"a":{...},"a":{...}} stops at the second a with duplicate_id.
                // The partial dictionary is returned, but the line is then Invalid and the message
                // is discarded.
                if (!dict.TryAdd(entry.Name, s))
                {
                    Fail(name, "duplicate_id");
                    return dict;
                }
            }
            return dict;
        }

        /// <summary>
        /// Get only records a missing key; a present JSON null passes through and is left to the
        /// kind checks to reject.
        /// </summary>
        private bool Get(string name, out JsonElement e)
        {
            if (root.TryGetProperty(name, out e)) return true;
            Fail(name, "missing");
            return false;
        }

        private bool Expect(JsonElement e, JsonValueKind kind, string name)
        {
            if (e.ValueKind == kind) return true;
            Fail(name, "wrong_kind");
            return false;
        }

        /// <summary>
        /// False is returned both for a real false and for a failure, so callers can tell them
        /// apart only through Bad.
        /// </summary>
        private bool ReadBool(JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.True) return true;
            if (e.ValueKind != JsonValueKind.False) Fail(name, "not_bool");
            return false;
        }

        /// <summary>
        /// Because ??= keeps the first failure, the order of getter calls in a constructor's
        /// argument list decides which error a line reports.
        /// </summary>
        private void Fail(string name, string why)
        {
            Bad ??= $"field={name} {why}";
        }
    }

    /// <summary>行的三种身份（解码结果）。</summary>
    public enum LineStatus
    {
        /// <summary>
        /// Ok means the type is known and every field read cleanly; it is the only status that
        /// carries a message, command or query.
        /// </summary>
        Ok,
        /// <summary>非 JSON / 非对象 / 无字符串 type / 缺键 / 切型错。</summary>
        Invalid,
        /// <summary>合法但类型不在线（type 给定名，收端自行决断）。</summary>
        Unknown,
    }

    /// <summary>编码产物：一帧字节，**连同超上限标记**。
    /// 调用方必须处理 TooLong。</summary>
    public sealed record Encoded(byte[] Bytes, bool TooLong);

    /// <summary>解一行的结果：Status=Ok 时 Message 非空、Type 是原 type 文本；
    /// 非 Ok 时 Message 为空（Unknown 时 Type 经消毒），Reason 是定名小集合之一。</summary>
    public sealed record HostLine(LineStatus Status, HostMessage? Message, string Type, string Reason);

    /// <summary>解一行 UI 线的结果：Status=Ok 时命令或查询非空、
    /// 查询带 req_id（diag 只带 req_id）；非 Ok 同上。</summary>
    public sealed record UiLine(LineStatus Status, HostCommand? Command, HostQuery? Query, string? ReqId, string Type, string Reason);
}
