/*
 * Runs the host once in cleanup mode and returns a CleanupOutcome. RunAsync starts the process and
 * hands it to RunToEndAsync, which owns and disposes it. RunToEndAsync closes the process's input,
 * reads stdout whole and stderr line by line at the same time, waits for exit under a timeout and
 * kills the process when the timeout expires. The caller's token only ends the caller's wait: the
 * run itself keeps going, and its late result goes to the log. Start failures come back as an
 * outcome with exit code -1 rather than as exceptions.
 */
using System.Diagnostics;

namespace SyveZa.Core;

/// <summary>
/// 起动宿主的 --cleanup 指令: stdout 整体读完交给 CleanupReport 解析, stderr 逐行转进日志, 进程超时未退则结束它。
/// </summary>
public static class CleanupRunner
{
    /// <summary>走 UTF-8 解码原始字节, 非法编码字节替换成 U+FFFD, 不抛解码异常</summary>
    private static readonly System.Text.UTF8Encoding LenientUtf8 = new(false, false);

    /// <summary>
    /// Result shapes: a start failure gives exit code -1 with a message, and caller cancellation
    /// gives exit code -1 with Abandoned true. Otherwise the outcome holds the real exit code, the
    /// timeout flag and the parsed report.
    /// </summary>
    public static async Task<CleanupOutcome> RunAsync(
        System.Diagnostics.ProcessStartInfo startInfo, TimeSpan timeout, IHostLogSink log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentNullException.ThrowIfNull(log);

        var process = new System.Diagnostics.Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            // Ownership passes to RunToEndAsync only after a successful start, so each failure
            // branch here disposes the process itself.
            if (!process.Start())
            {
                process.Dispose();
                return new CleanupOutcome(-1, false, null, "Process.Start 回 false", Abandoned: false);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            process.Dispose();
            int? code = HostProcessLauncher.NativeErrorOf(ex);
            // With a native code of 2 the message ends in " win_err=2", formatted with the
            // invariant culture; without a code the suffix is empty.
            return new CleanupOutcome(-1, false, null,
                $"{ex.GetType().Name} {ex.Message}{(code is { } c ? $" win_err={c.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : string.Empty)}", Abandoned: false);
        }

        /* 运行与等待放在单独的任务上, 不挂调用方的取消令牌。调用方不再等时进程照常跑完, 结果只记进日志 */
        var run = RunToEndAsync(process, timeout, log);
        try
        {
            // The filter below catches cancellation only when the caller's token fired; any other
            // exception from the run propagates unchanged.
            return await run.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 只有调用方取消时会落到这里
            log.Note("调用方不再等这一趟 --cleanup 的结果, 进程照常跑完");
            // The static lambda gets the log as its state argument, so it captures nothing. It
            // runs whether the run completed or faulted, and it only writes a log note.
            _ = run.ContinueWith(
                static (t, state) => ((IHostLogSink)state!).Note(t.Status == TaskStatus.RanToCompletion
                    ? $"没等结果的那一趟 --cleanup 退出 {HostExitPolicy.Hex(t.Result.ExitCode)}" + (t.Result.TimedOut ? ", 25 秒没退已结束进程" : string.Empty)
                    : $"没等结果的那一趟 --cleanup 出错: {t.Exception?.GetBaseException().GetType().Name}"),
                log, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return new CleanupOutcome(-1, false, null, null, Abandoned: true);
        }
    }

    /// <summary>
    /// Owns the process from here: the using block disposes it on every exit path, including
    /// timeouts.
    /// </summary>
    private static async Task<CleanupOutcome> RunToEndAsync(System.Diagnostics.Process process, TimeSpan timeout, IHostLogSink log)
    {
        using (process)
        {
            try
            {
                // Closing stdin gives the host end of input at once; an IOException means the pipe
                // is already gone and is ignored.
                process.StandardInput.Close();
            }
            catch (IOException)
            {
            }

            // Both readers start before the exit wait, so neither pipe can fill up and block the
            // host while it runs.
            var stdoutTask = ReadStdoutAsync(process.StandardOutput);
            var stderrTask = PumpStderrAsync(process.StandardError.BaseStream, log);

            bool timedOut = false;
            using (var cts = new CancellationTokenSource(timeout))
            {
                try
                {
                    // The timer starts when the CancellationTokenSource is created, so the timeout
                    // counts from here, not from process start.
                    await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    timedOut = true;
                    try
                    {
                        // An InvalidOperationException here means the process exited between the
                        // timeout and the kill.
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    // Waits without a limit after the kill so that ExitCode below can be read.
                    await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }

            string stdout;
            try
            {
                // Only the wait is bounded. A read still running after the timeout carries on in
                // the background and disposes the reader itself when it ends.
                stdout = await stdoutTask.WaitAsync(HostTimeouts.StdoutDrainAfterExit).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // 进程已退出 1 秒 stdout 仍未读到头, 按空输出处理
                stdout = string.Empty;
                log.Note("--cleanup 退出后 1 秒 stdout 还没到头");
            }
            try
            {
                await stderrTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // PumpStderrAsync 结束时会释放底层流, 读循环自会退出
            }

            // After a kill, ExitCode is whatever the killed process reports. Parse receives an
            // empty string when the stdout wait timed out.
            return new CleanupOutcome(process.ExitCode, timedOut, CleanupReport.Parse(stdout), null, Abandoned: false);
        }
    }

    /// <summary>
    /// Splits raw stderr bytes into lines, decodes each one leniently and logs it with instance 0.
    /// A final partial line without a newline is returned by Finish and logged too.
    /// </summary>
    internal static async Task PumpStderrAsync(Stream stderr, IHostLogSink log)
    {
        var splitter = new PipeLineSplitter(64 * 1024, null);
        var lines = new List<byte[]>();
        var buffer = new byte[16 * 1024];
        try
        {
            for (; ; )
            {
                int read = await stderr.ReadAsync(buffer).ConfigureAwait(false);
                if (read == 0)
                    break;

                // Push adds each complete line found so far to lines. The list is cleared after
                // logging so it can be reused on every read.
                splitter.Push(buffer.AsSpan(0, read), lines);
                foreach (var line in lines)
                {
                    log.HostStderr(0, LenientUtf8.GetString(line));
                }
                lines.Clear();
            }

            if (splitter.Finish() is { } tail)
                log.HostStderr(0, LenientUtf8.GetString(tail));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // 管道提前断开或流已释放时只记一笔, 不让任务抛出来
            log.Note($"读 --cleanup 的 stderr 中断: {ex.GetType().Name}");
        }
        finally
        {
            // 不管读循环是读到底还是中断, 都在这里释放流
            DisposeQuietly(stderr);
        }
    }

    /// <summary>
    /// No cancellation is used, so the read ends only at end of stream or on an error; either way
    /// the reader is disposed.
    /// </summary>
    internal static async Task<string> ReadStdoutAsync(StreamReader stdout)
    {
        try
        {
            return await stdout.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // 读完或出错后都由这一侧回收 stdout
            DisposeQuietly(stdout);
        }
    }

    /// <summary>
    /// 释放管道一端的托管封装, 释放时的 IOException 吞掉
    /// </summary>
    private static void DisposeQuietly(IDisposable reader)
    {
        try
        {
            reader.Dispose();
        }
        catch (IOException)
        {
        }
    }
}
