// STAND-IN for the tunnel host, the separate native program that runs the VPN engine
// (Resources\nono-windows-host.exe beside the app, TunnelManager.HostExeRelativePath, which TunnelManager
// and the self-test start).
// That program is not in the repo. This one speaks the host's side of the line protocol as the client
// codes it (SyveZa.Core/src/PipeCodec.cs, HostProcessLauncher.cs, CleanupRunner.cs, CleanupReport.cs),
// but runs no engine and installs no adapter or routes:
//   --stdio    one JSON object per line on stdin/stdout, log lines on stderr, exit 0 when stdin closes.
//              A "tunnel" is one TCP connection to the server named in engine_config_json; probe and
//              baseline really connect to their targets; diag reports this machine's interfaces.
//   --cleanup  sweeps session markers left by dead stand-in hosts and prints the report CleanupReport parses.
// Session markers live in $SYVEZA_HOST_STANDIN_STATE, or <temp>/syveza-host-standin when that is unset.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyveZa.Stubs.Host;

internal static class Program
{
    private const int MaxFrameBytes = 1048576; // PipeCodec.IsTooLong
    private static readonly Stream Stdout = Console.OpenStandardOutput();
    private static readonly TextWriter Stderr = TextWriter.Synchronized(
        new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
    // Compact, non-ASCII and '/' unescaped, as PipeCodec writes its own lines.
    private static readonly JsonSerializerOptions WireOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false };
    private static readonly object OutGate = new();
    private static readonly object Gate = new();
    private static Session? current; // at most one session at a time; guarded by Gate
    private static int probeBusy;

    private static string StateDir => Environment.GetEnvironmentVariable("SYVEZA_HOST_STANDIN_STATE") is { Length: > 0 } d
        ? d : Path.Combine(Path.GetTempPath(), "syveza-host-standin");
    private static string MarkerPath => Path.Combine(StateDir, "session-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".json");

    private static int Main(string[] args)
    {
        // Exactly one mode argument (HostProcessLauncher.BuildStartInfo). Anything else is a usage
        // error: exit 2, which the client reads as Incompatible.
        if (args is ["--stdio"]) return RunStdio();
        if (args is ["--cleanup"]) return RunCleanup();
        Log("usage: syveza-host-standin --stdio | --cleanup");
        return 2;
    }

    // ---------------------------------------------------------------- --cleanup

    private static int RunCleanup()
    {
        var sw = Stopwatch.StartNew();
        var (removed, failed, busy) = SweepStale();
        var ok = failed.Count == 0;
        var report = new JsonObject
        {
            ["type"] = "cleanup_report", ["v"] = 1, ["cleanup_ok"] = ok, ["cleanup_ms"] = sw.ElapsedMilliseconds,
            ["failed"] = List(failed), ["removed"] = List(removed), ["busy"] = busy,
            ["detail"] = ok ? null : failed.Count.ToString(CultureInfo.InvariantCulture) + " stale marker(s) could not be removed",
            ["state"] = new JsonObject
            {
                ["status"] = ok ? "ok" : "partial", ["detail"] = null,
                ["notes"] = List(busy ? ["another stand-in host holds a live session"] : []),
            },
        };
        Log($"cleanup removed={removed.Count} failed={failed.Count} busy={busy}");
        if (!WriteFrame(report)) return 1;
        // 19971: proceed and log the failed items (HostExitPolicy.ForCleanup).
        return ok ? 0 : 19971;
    }

    /// <summary>Removes session markers whose process is gone; a live owner makes the sweep "busy".</summary>
    private static (List<string> Removed, List<string> Failed, bool Busy) SweepStale()
    {
        List<string> removed = [], failed = [];
        var busy = false;
        if (!Directory.Exists(StateDir)) return (removed, failed, busy);
        foreach (var file in Directory.GetFiles(StateDir, "session-*.json"))
        {
            if (int.TryParse(Path.GetFileNameWithoutExtension(file)["session-".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
                && pid != Environment.ProcessId && Alive(pid))
            {
                busy = true;
                continue;
            }
            try { File.Delete(file); removed.Add("stale_session"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add("stale_session");
                Log("cannot remove " + Path.GetFileName(file) + ": " + ex.GetType().Name);
            }
        }
        return (removed, failed, busy);
    }

    private static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    // ---------------------------------------------------------------- --stdio

    private static int RunStdio()
    {
        var (cleaned, failed, _) = SweepStale();
        if (failed.Count > 0) Log("startup sweep left " + failed.Count.ToString(CultureInfo.InvariantCulture) + " marker(s)");
        // A BOM at the head is skipped; ReadLine drops the "\r" of a CRLF.
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), true, 64 * 1024);
        var helloSeen = false;
        string? line;
        while ((line = stdin.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;
            if (Encoding.UTF8.GetByteCount(line) > MaxFrameBytes) { Log("dropped a line over 1 MiB"); continue; }
            try
            {
                if (JsonNode.Parse(line) is not JsonObject msg || Str(msg, "type") is not { } type)
                {
                    Log("dropped a line: not an object with a string type");
                    continue;
                }
                // hello_ok is the first line this host writes, and only once hello has arrived.
                if (type == "hello")
                {
                    if (helloSeen) Log("second hello ignored");
                    else { helloSeen = true; Hello(msg, cleaned); }
                    continue;
                }
                if (!helloSeen) { Log("dropped " + type + " before hello"); continue; }
                switch (type)
                {
                    case "connect": Connect(msg); break;
                    case "disconnect": Disconnect(msg); break;
                    case "probe": Probe(msg); break;
                    case "baseline": Baseline(msg); break;
                    case "diag": Diag(msg); break;
                    default: Log("unknown command type ignored: " + type); break;
                }
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException)
            {
                Log("dropped a malformed line: " + ex.GetType().Name);
            }
        }
        // stdin closed: the UI is gone. Stop the session, say so while stdout may still be read, exit 0.
        lock (Gate)
        {
            if (current is { } s)
            {
                current = null;
                EmitStopped(s, "ui_gone", Teardown(s));
            }
        }
        Log("stdin closed, exit 0");
        return 0;
    }

    private static void Hello(JsonObject m, List<string> cleaned)
    {
        if (Int(m, "v") is not 1) Log("hello v=" + m["v"]?.ToJsonString() + ", this host speaks v 1");
        Log("hello ui_version=" + Str(m, "ui_version") + " ui_pid=" + m["ui_pid"]?.ToJsonString());
        var version = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            is [System.Reflection.AssemblyInformationalVersionAttribute a, ..] ? a.InformationalVersion : "0.0.0";
        // Apart from the versions and architectures, these hello_ok fields are fixed. adapter is
        // always "ready" and wintun_version "none", because this program installs no adapter.
        // engine_build_id names the .NET runtime it runs on rather than a VPN engine.
        Emit(new JsonObject
        {
            ["type"] = "hello_ok", ["v"] = 1, ["host_version"] = version,
            ["engine_build_id"] = "standin-tcp-net" + Environment.Version.ToString(2),
            ["os_arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["process_arch"] = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            ["wintun_version"] = "none", ["adapter"] = "ready", ["cleaned"] = List(cleaned),
        });
    }

    // ---------------------------------------------------------------- connect / disconnect

    private sealed class Session(string attemptId)
    {
        public string AttemptId { get; } = attemptId;
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
        public CancellationTokenSource Cts { get; } = new();
        public Socket? Sock;
        public bool Marked, Ipv6 = true;
        public long EngineStartMs, ServingMs;
        public int Mtu;
    }

    private sealed record Lane(string Name, string Protocol, string Host, int Port, string? ConfigError);
    private sealed record DialOutcome(Socket? Sock, long Ms, string Id, string Detail);

    private static void Connect(JsonObject m)
    {
        if (Str(m, "attempt_id") is not { } attempt) { Log("connect without attempt_id dropped"); return; }
        var s = new Session(attempt);
        lock (Gate)
        {
            // Never two sessions: a live one is stopped first.
            if (current is { } old)
            {
                current = null;
                EmitStopped(old, "superseded", Teardown(old));
            }
            current = s;
        }
        var (serverName, transport, budget, proofGate) = (Str(m, "server_name"), Str(m, "transport"), Int(m, "handshake_budget_ms"), Bool(m, "proof_gate"));
        var missing = serverName is null ? "server_name" : transport is null ? "transport" : budget is null ? "handshake_budget_ms"
            : proofGate is null ? "proof_gate" : Str(m, "engine_config_json") is null ? "engine_config_json" : null;
        if (missing is not null) { FailNow(s, "config_parse", "field=" + missing + " missing or wrong kind", serverName, transport); return; }
        if (CheckConfig(Str(m, "engine_config_json")!, transport!, out var host, out var port, out var mtu) is { } bad)
        {
            FailNow(s, bad.Id, bad.Detail, serverName, transport);
            return;
        }
        // A race dials every candidate (target first); otherwise the one server in engine_config_json.
        var race = m["candidates"] is JsonArray { Count: > 0 };
        var lanes = new List<Lane>();
        foreach (var c in race ? m["candidates"]!.AsArray() : new JsonArray())
        {
            if (c is not JsonObject co || Str(co, "name") is not { } name || Str(co, "protocol") is not { } proto || Str(co, "engine_config_json") is not { } cj)
            {
                lanes.Add(new Lane("?", "?", "", 0, "candidate shape"));
                continue;
            }
            var err = CheckConfig(cj, proto, out var ch, out var cp, out _);
            lanes.Add(new Lane(name, proto, ch, cp, err?.Detail));
        }
        if (!race) lanes.Add(new Lane(serverName!, transport!, host, port, null));
        if (lanes.All(l => l.ConfigError is not null)) { FailNow(s, "config_parse", "no candidate has a usable config", serverName, transport); return; }
        Log($"connect {attempt} server={serverName} transport={transport} target={Redact(host)}:{port} lanes={lanes.Count} budget_ms={budget}");
        lock (Gate)
        {
            if (current != s) return;
            s.Mtu = mtu;
            s.Ipv6 = Bool(m, "ipv6") ?? true;
            s.Marked = WriteMarker(s, serverName!);
            EmitPhase(s, "adapter_configured");
            s.EngineStartMs = s.Clock.ElapsedMilliseconds;
            EmitPhase(s, "engine_started");
        }
        _ = Task.Run(() => RunAttemptAsync(s, lanes, budget!.Value, proofGate!.Value, race));
    }

    private static async Task RunAttemptAsync(Session s, List<Lane> lanes, int budgetMs, bool proofGate, bool race)
    {
        using var cut = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
        var outcomes = new DialOutcome?[lanes.Count];
        var tasks = new Dictionary<Task<DialOutcome>, int>();
        for (var i = 0; i < lanes.Count; i++)
            if (lanes[i].ConfigError is null) tasks.Add(DialAsync(lanes[i].Host, lanes[i].Port, s.Ipv6, budgetMs, cut.Token), i);
        var winner = -1;
        while (tasks.Count > 0)
        {
            var done = await Task.WhenAny(tasks.Keys).ConfigureAwait(false);
            var i = tasks[done];
            tasks.Remove(done);
            outcomes[i] = done.Result;
            // The first lane to connect wins; the others are cut.
            if (done.Result.Sock is not null && winner < 0) { winner = i; cut.Cancel(); }
            else done.Result.Sock?.Dispose();
        }
        lock (Gate)
        {
            if (current != s) { if (winner >= 0) outcomes[winner]!.Sock!.Dispose(); return; }
            var raceEnd = s.Clock.ElapsedMilliseconds;
            for (var i = 0; race && i < lanes.Count; i++)
            {
                var o = outcomes[i];
                var result = lanes[i].ConfigError is not null ? "config" : i == winner ? "ok" : o!.Id == "aborted" ? "cut" : "fail";
                Emit(new JsonObject
                {
                    ["type"] = "record", ["attempt_id"] = s.AttemptId,
                    ["engine"] = new JsonObject { ["lane"] = "race:" + lanes[i].Protocol, ["server"] = lanes[i].Name, ["result"] = result, ["ms"] = o?.Ms ?? 0, ["race_end_ms"] = raceEnd },
                });
            }
            if (winner < 0)
            {
                current = null;
                Teardown(s);
                var i = Array.FindIndex(outcomes, o => o is not null);
                EmitFailed(s, outcomes[i]!.Id, (race ? "race: every lane failed; " + lanes[i].Name + ": " : "") + outcomes[i]!.Detail, lanes[i].Name, lanes[i].Protocol);
                return;
            }
            var (win, dial) = (lanes[winner], outcomes[winner]!);
            s.Sock = dial.Sock;
            EmitPhase(s, "handshake_ok");
            s.ServingMs = s.Clock.ElapsedMilliseconds;
            EmitPhase(s, "serving");
            // The proof is the TCP connect itself; with proof_gate off no proof is claimed.
            Emit(new JsonObject
            {
                ["type"] = "connected", ["attempt_id"] = s.AttemptId, ["verified"] = true, ["port"] = win.Port,
                ["chosen_server"] = win.Name, ["transport"] = win.Protocol, ["proof"] = proofGate ? "tcp_connect" : "none",
                ["proof_ttfb_ms"] = proofGate ? dial.Ms : -1, ["proof_fail_class"] = "",
                ["engine_start_ms"] = s.EngineStartMs, ["serving_ms"] = s.ServingMs,
            });
            Log($"connected {s.AttemptId} via {win.Name} in {dial.Ms} ms");
        }
        await WatchAsync(s, s.Sock!).ConfigureAwait(false);
    }

    /// <summary>While serving, the server closing the connection is an unexpected drop: dropped, then stopped.</summary>
    private static async Task WatchAsync(Session s, Socket sock)
    {
        var buffer = new byte[4096];
        string why;
        try
        {
            while (await sock.ReceiveAsync(buffer, SocketFlags.None, s.Cts.Token).ConfigureAwait(false) > 0) { }
            why = "server closed the connection";
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
        catch (SocketException ex) { why = "read: " + ex.SocketErrorCode; }
        lock (Gate)
        {
            if (current != s) return;
            current = null;
            var uptime = (s.Clock.ElapsedMilliseconds - s.ServingMs) / 1000;
            var cleanup = Teardown(s);
            Emit(new JsonObject
            {
                ["type"] = "dropped", ["attempt_id"] = s.AttemptId, ["uptime_s"] = uptime,
                ["id"] = "unknown", ["code"] = -99, ["reason"] = 0, ["detail"] = why,
            });
            EmitStopped(s, "engine_exit", cleanup);
            Log($"dropped {s.AttemptId}: {why}");
        }
    }

    private static void Disconnect(JsonObject m)
    {
        var reason = Str(m, "reason") ?? "";
        var attempt = Str(m, "attempt_id");
        lock (Gate)
        {
            if (current is not { } s) { Log("disconnect " + reason + ": no session"); return; }
            if (attempt is not null && attempt != s.AttemptId) { Log("disconnect " + reason + " for " + attempt + ": session is " + s.AttemptId); return; }
            current = null;
            // A dial in progress is aborted and answered with stopped only, never failed.
            EmitStopped(s, reason, Teardown(s));
        }
    }

    private static (bool Ok, long Ms) Teardown(Session s)
    {
        var sw = Stopwatch.StartNew();
        s.Cts.Cancel();
        s.Sock?.Dispose();
        var ok = true;
        if (s.Marked)
        {
            try { File.Delete(MarkerPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ok = false; Log("marker not removed: " + ex.GetType().Name); }
        }
        return (ok, sw.ElapsedMilliseconds);
    }

    private static bool WriteMarker(Session s, string server)
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            File.WriteAllText(MarkerPath, new JsonObject
            {
                ["pid"] = Environment.ProcessId, ["attempt_id"] = s.AttemptId, ["server"] = server,
                ["started"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            }.ToJsonString(WireOptions));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("marker not written: " + ex.GetType().Name); return false; }
    }

    private static void FailNow(Session s, string id, string detail, string? server, string? transport)
    {
        lock (Gate)
        {
            if (current != s) return;
            current = null;
            Teardown(s);
            EmitFailed(s, id, detail, server, transport);
        }
    }

    private static void EmitPhase(Session s, string phase) =>
        Emit(new JsonObject { ["type"] = "phase", ["attempt_id"] = s.AttemptId, ["phase"] = phase, ["ms"] = s.Clock.ElapsedMilliseconds });

    private static void EmitStopped(Session s, string cause, (bool Ok, long Ms) cleanup) =>
        Emit(new JsonObject { ["type"] = "stopped", ["attempt_id"] = s.AttemptId, ["cause"] = cause, ["cleanup_ok"] = cleanup.Ok, ["cleanup_ms"] = cleanup.Ms });

    private static void EmitFailed(Session s, string id, string detail, string? server, string? transport)
    {
        // FailureCatalog rows: code, locus, stage.
        var (code, locus, stage) = id switch
        {
            "config_parse" => (-40, "local", "engine_start"),
            "config_unsupported" => (-41, "local", "engine_start"),
            "handshake_failed" => (-60, "remote", "handshake"),
            "handshake_timeout" => (-61, "remote", "handshake"),
            _ => (-99, "unknown", "handshake"),
        };
        var o = new JsonObject
        {
            ["type"] = "failed", ["attempt_id"] = s.AttemptId, ["id"] = id, ["code"] = code, ["locus"] = locus,
            ["reason"] = 0, ["detail"] = detail, ["stage"] = stage,
        };
        if (server is not null) o["chosen_server"] = server;
        if (transport is not null) o["transport"] = transport;
        Emit(o);
        Log($"failed {s.AttemptId} {id}: {detail}");
    }

    /// <summary>Checks an engine config against what EngineConfigBuilder writes; returns the failure, or null.</summary>
    private static (string Id, string Detail)? CheckConfig(string json, string expectOutbound, out string host, out int port, out int mtu)
    {
        (host, port, mtu) = ("", 0, 0);
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { root = null; }
        if (root is null) return ("config_parse", "engine_config_json is not a JSON object");
        if (Int(root, "mtu") is not { } m || m is < 576 or > 65535) return ("config_parse", "mtu missing or out of range");
        mtu = m;
        var outbound = Str(root, "outbound");
        if (outbound is not ("hy2" or "reality")) return ("config_unsupported", "outbound " + (outbound ?? "missing") + " is not supported");
        if (outbound != expectOutbound) return ("config_parse", "outbound " + outbound + " does not match " + expectOutbound);
        if (root[outbound] is not JsonObject b) return ("config_parse", outbound + " block missing");
        if (Str(b, "server") is not { } server || !SplitHostPort(server, 0, out host, out port)) return ("config_parse", outbound + ".server is not host:port");
        if (outbound == "hy2")
        {
            if (Str(b, "password") is not { } pw || pw.IndexOf(':') <= 0 || pw.EndsWith(':')) return ("config_parse", "hy2.password is not uuid:uuid");
            var (ports, hop) = (Str(b, "server_ports"), Int(b, "hop_interval_secs"));
            if ((ports is null) != (hop is null)) return ("config_parse", "hy2.server_ports and hop_interval_secs go together");
            if (ports is not null && (!SplitHostPort("x:" + ports.Split(':')[0], 0, out _, out var lo) || !SplitHostPort("x:" + ports[(ports.IndexOf(':') + 1)..], 0, out _, out var hi)
                || lo > hi || hop is < 1 or > 3600))
                return ("config_parse", "hy2.server_ports/hop_interval_secs out of range");
            if (new[] { "auth_key_wrapped", "user_uuid", "node_id", "clock_offset_secs" }.Count(k => b[k] is not null) is not (0 or 4))
                return ("config_parse", "hy2 signed fields come all four or none");
        }
        else if (new[] { "sni", "public_key", "uuid" }.FirstOrDefault(k => Str(b, k) is not { Length: > 0 }) is { } absent)
            return ("config_parse", "reality." + absent + " missing");
        if (root["routing"] is { } r && (r is not JsonObject ro || Str(ro, "mode") is not ("global" or "rules") || Str(ro, "fallback") is not ("proxy" or "fail")
            || (Str(ro, "mode") == "rules" && Str(ro, "rules_path") is not { Length: > 0 })))
            return ("config_parse", "routing mode/fallback/rules_path invalid");
        if (root["dns"] is { } d && (d is not JsonObject dobj || dobj["domestic"] is not JsonArray da || da.Any(x => x?.GetValueKind() != JsonValueKind.String)))
            return ("config_parse", "dns.domestic is not a string list");
        return null;
    }

    // ---------------------------------------------------------------- probe / baseline / diag

    private static void Probe(JsonObject m)
    {
        if (Str(m, "req_id") is not { } req) { Log("probe without req_id dropped"); return; }
        if (Interlocked.Exchange(ref probeBusy, 1) == 1)
        {
            Emit(new JsonObject { ["type"] = "probe_result", ["req_id"] = req, ["bound"] = false, ["reason"] = "busy", ["elapsed_ms"] = 0, ["results"] = new JsonObject() });
            return;
        }
        var targets = new List<(string Id, string Host, int Port)>();
        foreach (var t in m["targets"] as JsonArray ?? [])
        {
            // A repeated id would void the whole result on the client, so only the first is measured.
            if (t is JsonObject to && Str(to, "id") is { } id && Str(to, "host") is { } host && Int(to, "port") is { } port && targets.All(x => x.Id != id))
                targets.Add((id, host, port));
        }
        var samples = Math.Max(1, Int(m, "samples") ?? 1);
        var timeout = Math.Max(1, Int(m, "timeout_ms") ?? 1000);
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            var results = new JsonObject();
            try
            {
                var measured = await Task.WhenAll(targets.Select(t => MeasureAsync(t.Host, t.Port, samples, timeout))).ConfigureAwait(false);
                for (var i = 0; i < targets.Count; i++) results[targets[i].Id] = new JsonObject { ["ms"] = measured[i].Ms, ["loss"] = measured[i].Loss };
            }
            // Free before answering: a pass the client sends on this answer is not refused as busy.
            finally { Volatile.Write(ref probeBusy, 0); }
            Emit(new JsonObject { ["type"] = "probe_result", ["req_id"] = req, ["bound"] = true, ["elapsed_ms"] = sw.ElapsedMilliseconds, ["results"] = results });
        });
    }

    /// <summary>`samples` TCP connects, each bounded by the timeout: median ms of the successes and loss in percent.</summary>
    private static async Task<(int Ms, int Loss)> MeasureAsync(string host, int port, int samples, int timeoutMs)
    {
        var ok = new List<long>();
        for (var i = 0; i < samples; i++)
        {
            var o = await DialAsync(host, port, true, timeoutMs, CancellationToken.None).ConfigureAwait(false);
            if (o.Sock is null) continue;
            o.Sock.Dispose();
            ok.Add(o.Ms);
        }
        if (ok.Count == 0) return (-1, 100);
        ok.Sort();
        return ((int)ok[ok.Count / 2], (samples - ok.Count) * 100 / samples);
    }

    /// <summary>TCP connects to every host at once ("host", "host:port", default port 443); the first success decides.</summary>
    private static void Baseline(JsonObject m)
    {
        if (Str(m, "req_id") is not { } req) { Log("baseline without req_id dropped"); return; }
        var hosts = (m["hosts"] as JsonArray ?? []).Where(h => h?.GetValueKind() == JsonValueKind.String).Select(h => h!.GetValue<string>()).ToList();
        var timeout = Math.Max(1, Int(m, "timeout_ms") ?? 1500);
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            using var cut = new CancellationTokenSource();
            var pending = hosts.Select(h => SplitHostPort(h, 443, out var host, out var port)
                ? DialAsync(host, port, true, timeout, cut.Token) : Task.FromResult(new DialOutcome(null, 0, "bad_host", "bad_host"))).ToList();
            DialOutcome? won = null;
            var kinds = new List<string>();
            while (pending.Count > 0 && won is null)
            {
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                if (done.Result.Sock is { } sock) { sock.Dispose(); won = done.Result; }
                else kinds.Add(done.Result.Id == "handshake_timeout" ? "timeout" : done.Result.Detail.Replace("tcp connect: ", ""));
            }
            cut.Cancel();
            // No host at all, or only name-resolution / unreachable-network failures: no path, no conclusion.
            bool? ok = won is not null ? true
                : kinds.All(k => k is "HostNotFound" or "TryAgain" or "NoData" or "NetworkUnreachable" or "HostUnreachable" or "bad_host") ? null : false;
            var o = new JsonObject
            {
                ["type"] = "baseline_result", ["req_id"] = req, ["ok"] = ok, ["ms"] = won?.Ms ?? sw.ElapsedMilliseconds,
                ["detail"] = won is not null ? "" : string.Join(",", kinds.GroupBy(k => k).Select(g => g.Key + "=" + g.Count().ToString(CultureInfo.InvariantCulture))),
            };
            if (ok is null) o["reason"] = "no_path";
            Emit(o);
        });
    }

    /// <summary>This machine's interfaces, plus the session's pretend adapter while serving.</summary>
    private static void Diag(JsonObject m)
    {
        if (Str(m, "req_id") is not { } req) { Log("diag without req_id dropped"); return; }
        var sw = Stopwatch.StartNew();
        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException ex)
        {
            Log("diag: " + ex.Message);
            Emit(new JsonObject { ["type"] = "diag_result", ["req_id"] = req, ["ok"] = false, ["reason"] = "enum_failed" });
            return;
        }
        Session? own;
        lock (Gate) own = current is { Sock: not null } c ? c : null;
        int rank4 = 0, rank6 = 0;
        string? win4 = null, win6 = null;
        var ifaces = new JsonArray();
        // The pretend adapter carries no routes and no DNS, because this host installs none.
        if (own is not null) ifaces.Add(Iface("standin", "own", true, own.Mtu, true, own.Ipv6, 0, null, null));
        foreach (var nic in nics)
        {
            var kind = nic.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => "ethernet",
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Loopback => "loopback",
                NetworkInterfaceType.Tunnel => "tunnel",
                NetworkInterfaceType.Ppp => "ppp",
                _ => "other",
            };
            string? vpn = kind is "tunnel" or "ppp" ? kind : null;
            int mtu = 0, dns = 0;
            bool v4 = false, v6 = false, gw4 = false, gw6 = false;
            try
            {
                var p = nic.GetIPProperties();
                v4 = p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                v6 = p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
                gw4 = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                gw6 = p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetworkV6 && !g.Address.Equals(IPAddress.IPv6Any));
                dns = p.DnsAddresses.Count;
                mtu = (v4 ? p.GetIPv4Properties()?.Mtu : p.GetIPv6Properties()?.Mtu) ?? 0;
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
            int? d4 = gw4 ? rank4++ : null, d6 = gw6 ? rank6++ : null;
            if (d4 == 0) win4 = vpn is null ? kind : "vpn:" + vpn;
            if (d6 == 0) win6 = vpn is null ? kind : "vpn:" + vpn;
            ifaces.Add(Iface(kind, vpn, nic.OperationalStatus == OperationalStatus.Up, mtu, v4, v6, dns, d4, d6));
        }
        var o = new JsonObject { ["type"] = "diag_result", ["req_id"] = req, ["ok"] = true, ["ifaces_total"] = ifaces.Count, ["ifaces"] = ifaces, ["elapsed_ms"] = sw.ElapsedMilliseconds };
        if (win4 is not null) o["win_v4"] = win4;
        if (win6 is not null) o["win_v6"] = win6;
        o["defaults_v4"] = rank4;
        o["defaults_v6"] = rank6;
        o["half_other"] = false;
        Emit(o);
    }

    private static JsonObject Iface(string kind, string? vpn, bool up, int mtu, bool v4, bool v6, int dns, int? d4, int? d6)
    {
        var o = new JsonObject { ["kind"] = kind };
        if (vpn is not null) o["vpn"] = vpn;
        foreach (var (k, v) in new (string, JsonNode?)[] { ("up", up), ("mtu", mtu), ("v4", v4), ("v6", v6), ("dns", dns), ("def_v4", d4), ("def_v6", d6), ("half", false) })
            o[k] = v;
        return o;
    }

    // ---------------------------------------------------------------- sockets, JSON, output

    private static async Task<DialOutcome> DialAsync(string host, int port, bool ipv6, int budgetMs, CancellationToken abort)
    {
        var sw = Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(abort);
        cts.CancelAfter(Math.Max(1, budgetMs));
        try
        {
            IPAddress[] addrs = IPAddress.TryParse(host, out var ip) ? [ip] : await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            if (!ipv6) addrs = [.. addrs.Where(a => a.AddressFamily != AddressFamily.InterNetworkV6)];
            SocketException last = new((int)SocketError.HostNotFound);
            foreach (var a in addrs)
            {
                var sock = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await sock.ConnectAsync(a, port, cts.Token).ConfigureAwait(false);
                    return new DialOutcome(sock, sw.ElapsedMilliseconds, "", "");
                }
                catch (SocketException ex) { sock.Dispose(); last = ex; }
                catch { sock.Dispose(); throw; }
            }
            throw last;
        }
        catch (OperationCanceledException) when (!abort.IsCancellationRequested)
        {
            return new DialOutcome(null, sw.ElapsedMilliseconds, "handshake_timeout", "no tcp connect within " + budgetMs.ToString(CultureInfo.InvariantCulture) + " ms");
        }
        catch (OperationCanceledException) { return new DialOutcome(null, sw.ElapsedMilliseconds, "aborted", "aborted"); }
        catch (SocketException ex) { return new DialOutcome(null, sw.ElapsedMilliseconds, "handshake_failed", "tcp connect: " + ex.SocketErrorCode); }
    }

    /// <summary>"host:port" or "[v6]:port"; with a default port also a bare host or bare IPv6 address.</summary>
    private static bool SplitHostPort(string s, int defaultPort, out string host, out int port)
    {
        (host, port) = (s, defaultPort);
        string portText;
        if (s.StartsWith('['))
        {
            var end = s.IndexOf(']');
            if (end < 2) return false;
            host = s[1..end];
            if (end + 1 == s.Length) return defaultPort > 0;
            if (s[end + 1] != ':') return false;
            portText = s[(end + 2)..];
        }
        else
        {
            var colon = s.IndexOf(':');
            if (colon < 0 || colon != s.LastIndexOf(':')) return s.Length > 0 && defaultPort > 0;
            host = s[..colon];
            portText = s[(colon + 1)..];
        }
        return host.Length > 0 && int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;
    }

    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static int? Int(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out var n) ? n : null;

    private static bool? Bool(JsonObject o, string k) =>
        o[k]?.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };

    private static JsonArray List(IEnumerable<string> values) => [.. values.Select(v => (JsonNode?)v)];

    /// <summary>A protocol line on stdout. The console stream drops writes to a closed pipe silently.</summary>
    private static void Emit(JsonObject message) => WriteFrame(message);

    /// <summary>The line and its "\n" go out in one write.</summary>
    private static bool WriteFrame(JsonObject message)
    {
        var framed = Encoding.UTF8.GetBytes(message.ToJsonString(WireOptions) + "\n");
        lock (OutGate)
        {
            try { Stdout.Write(framed); Stdout.Flush(); return true; }
            catch (IOException) { Log("stdout broken"); return false; }
        }
    }

    /// <summary>Host names in the log are cut to their first three characters.</summary>
    private static string Redact(string host) => host.Length <= 3 ? host : host[..3] + "…";

    private static void Log(string text) =>
        Stderr.WriteLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " [standin-host] " + text);
}
