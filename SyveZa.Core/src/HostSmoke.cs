/*
 * Runs smoke checks against a real host child or service and reduces each outcome to a short
 * verdict string. The stdio path starts a child, writes one encoded hello command, reads the first
 * reply line within helloWait, then closes stdin and waits for the exit, killing the child once
 * exitWait runs out. The service path connects through the service launcher, sends the same hello
 * and reads one reply. The cleanup path only maps the launcher's outcome fields to a verdict. Once
 * a channel exists, it is disposed in a finally block whatever verdict is returned.
 */
using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// smoke の本体。
/// 実子を生成して pipe/stdio の往復を検証し、結果を判定語で返す（終了コードは呼出し側）。
/// </summary>
public static class HostSmoke
{
    /// <summary>stdio 経路: 実子を生成し、hello 往復と EOF 時の exit を確認する。</summary>
    public sealed record StdioResult(string Hello, string Exit);

    public static async Task<StdioResult> RunStdioAsync(
        IHostLauncher launcher, string uiVersion, int uiPid, TimeSpan helloWait, TimeSpan exitWait, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(uiVersion);
        var start = launcher.StartStdio(generation: 1);
        // Any result other than Started gives the fixed pair start_failed/not_started, and there
        // is no channel to dispose.
        if (start is not HostStartResult.Started started)
        {
            return new StdioResult(Hello: "start_failed", Exit: "not_started");
        }
        var channel = started.Channel;
        try
        {
            var encoded = PipeCodec.EncodeCommand(new HostHello(HostSupervisorMachine.ProtocolVersion, uiVersion, uiPid));
            string helloResult;
            // A failed write skips the read, but the child is still closed and awaited below, so
            // the result pairs write_failed with a real exit verdict.
            if (await channel.TryWriteLineAsync(encoded.Bytes, ct).ConfigureAwait(false))
            {
                helloResult = await ReadHelloAsync(channel, helloWait, ct).ConfigureAwait(false);
            }
            else
            {
                helloResult = "write_failed";
            }
            // stdin を閉じて子の通常 EOF 終了を促し、exit を確認する。
            await channel.CloseInputAsync().ConfigureAwait(false);
            // exitWait starts counting only here, after the hello read, so one call can last up to
            // about helloWait plus exitWait.
            var exit = await WaitExitAsync(channel, started.Control, exitWait, ct).ConfigureAwait(false);
            return new StdioResult(helloResult, exit);
        }
        finally
        {
            await channel.DisposeAsync().ConfigureAwait(false); // stdio はハンドル閉（追加終了チャネルなし）
        }
    }

    /// <summary>cleanup 経路: 実子を実行し、終了結果とレポートの有無を判定語で返す。</summary>
    public static async Task<string> RunCleanupAsync(IHostLauncher launcher, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        var outcome = await launcher.RunCleanupAsync(ct).ConfigureAwait(false);
        // Checks run in order: start error, then timeout, then abandoned. ExitCode is read only
        // when none of them applies, so an exit of 0 with a report gives "cleanup exit 0 report
        // ok".
        if (outcome.StartError is not null)
        {
            return "start_failed";
        }
        if (outcome.TimedOut)
        {
            return "timeout";
        }
        if (outcome.Abandoned)
        {
            return "abandoned";
        }
        return "cleanup exit " + outcome.ExitCode.ToString(CultureInfo.InvariantCulture)
            + (outcome.Report is null ? " report missing" : " report ok");
    }

    /// <summary>サービス経路: SCM 起動→接続→gate 通過→hello/hello_ok→切断。</summary>
    public static async Task<string> RunServiceHelloAsync(
        IServiceHostLauncher launcher, string uiVersion, int uiPid, TimeSpan helloWait, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(uiVersion);
        // Every result other than Connected is turned into a word by ServiceWord, without any
        // channel.
        var result = await launcher.ConnectAsync(instance: 1, mayStartService: false, ct).ConfigureAwait(false);
        if (result is not ServiceConnectResult.Connected connected)
        {
            return ServiceWord(result);
        }
        var channel = connected.Channel;
        try
        {
            var encoded = PipeCodec.EncodeCommand(new HostHello(HostSupervisorMachine.ProtocolVersion, uiVersion, uiPid));
            string helloResult;
            if (await channel.TryWriteLineAsync(encoded.Bytes, ct).ConfigureAwait(false))
            {
                helloResult = await ReadHelloAsync(channel, helloWait, ct).ConfigureAwait(false);
            }
            else
            {
                helloResult = "write_failed";
            }
            // Unlike the stdio path, there is no exit wait, and the verdict is the hello result
            // alone.
            return helloResult;
        }
        finally
        {
            await channel.DisposeAsync().ConfigureAwait(false); // pipe ハンドル閉
        }
    }

    /// <summary>
    /// The arm order matters: PipeExhausted with Busy true must come before the plain PipeExhausted
    /// arm, or every exhausted pipe would read pipe_missing. Result types not listed fall to
    /// "other".
    /// </summary>
    private static string ServiceWord(ServiceConnectResult result) => result switch
    {
        ServiceConnectResult.Untrusted => "untrusted",
        ServiceConnectResult.OpenDenied => "open_denied",
        ServiceConnectResult.OpenFailed f => "open_failed " + f.Error.ToString(CultureInfo.InvariantCulture),
        ServiceConnectResult.NotInstalled => "not_installed",
        ServiceConnectResult.StoppedNoStart s => "stopped " + s.Win32ExitCode.ToString(CultureInfo.InvariantCulture),
        ServiceConnectResult.ScmUnavailable => "scm_unavailable",
        ServiceConnectResult.CannotStart => "cannot_start",
        ServiceConnectResult.PipeExhausted { Busy: true } => "pipe_busy",
        ServiceConnectResult.PipeExhausted => "pipe_missing",
        ServiceConnectResult.GateRejected g => "gate_rejected " + GateWord(g.Reason),
        _ => "other",
    };

    /// <summary>
    /// Only five known reasons pass through as they are. Any other reason becomes "other", which
    /// keeps the set of verdict words closed.
    /// </summary>
    private static string GateWord(string reason) => reason switch
    {
        "not_console_session" or "not_session_user" or "not_our_ui" or "untrusted_dir" or "busy" => reason,
        _ => "other",
    };

    /// <summary>受信ペイロードは「stdout に出力しない」鉄則だが、ok/gate_rejected の分類（判定語）は検査用に返す。</summary>
    private static async Task<string> ReadHelloAsync(IHostChannel channel, TimeSpan wait, CancellationToken ct)
    {
        // The linked source lets helloWait stop the read without cancelling the caller's token.
        // The when filter below then returns "timeout" only for that case, and a caller
        // cancellation propagates.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(wait);
        try
        {
            // Only the first line is judged. A decode failure, or any message other than hello_ok
            // or gate_rejected, gives no_hello_ok, and a HostHelloOk with V 1 gives "hello_ok
            // v=1". If the stream ends with no line, the result is "closed".
            await foreach (var lineBytes in channel.ReadLinesAsync(cts.Token).ConfigureAwait(false))
            {
                var line = PipeCodec.DecodeHostLine(lineBytes.Span);
                if (line.Status != PipeCodec.LineStatus.Ok)
                {
                    return "no_hello_ok";
                }
                return line.Message switch
                {
                    HostHelloOk ok => "hello_ok v=" + ok.V.ToString(CultureInfo.InvariantCulture),
                    HostGateRejected rej => "gate_rejected " + GateWord(rej.Reason),
                    _ => "no_hello_ok",
                };
            }
            return "closed";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return "timeout";
        }
    }

    private static async Task<string> WaitExitAsync(
        IHostChannel channel, IHostProcessControl control, TimeSpan wait, CancellationToken ct)
    {
        // The delay is bound to the linked source so that it can be cancelled once the exit wins,
        // and so that a caller cancellation also ends it early.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var exited = channel.Exited;
        var delay = Task.Delay(wait, cts.Token);
        var first = await Task.WhenAny(exited, delay).ConfigureAwait(false);
        if (first == exited)
        {
            cts.Cancel(); // delay を畳む
            // exited has already completed, so this only takes its exit code: a code of 0 gives
            // "exit 0".
            var code = await exited.ConfigureAwait(false);
            return "exit " + code.ToString(CultureInfo.InvariantCulture);
        }

        // 応答なし → kill して放棄（ブロックしない）。
        ct.ThrowIfCancellationRequested();
        // This is reached only when the delay won. A caller cancellation makes the delay win
        // early, but it throws just above, so Kill runs only on a real exitWait timeout, and the
        // exit is not awaited afterwards.
        control.Kill();
        return "timeout";
    }
}
