/*
 * A two-way, line-based pipe to a running host process. Each write adds a newline to a JSON line
 * and goes straight to the stdin stream, one write at a time behind a gate. ReadLinesAsync splits
 * stdout into lines, and a background task logs stderr lines tagged with the instance. A hold
 * count shares ownership of stdout, so neither DisposeAsync nor a running reader disposes it while
 * the other still uses it. DisposeAsync closes input, gives the stderr task a short window to
 * finish, drops its stdout hold and finally disposes the owning process, if there is one.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace SyveZa.Core;

/// <summary>
/// 宿主进程的 stdio 双工句柄。请求写到子进程标准输入, 应答从子进程标准输出按行读回。
/// 对外 ReadLinesAsync 消费标准输出, PumpStderrAsync 消费诊断。
/// stderr 的行通过日志接口旁路记录, 绝不混入请求的应答通道。
/// </summary>
public sealed class StdioHostChannel : IHostChannel, IAsyncDisposable, IHostProcessControl
{
    internal static readonly byte[] LineEnd = "\n"u8.ToArray();
    /// <summary>走 UTF-8 解码原始字节, 非法编码字节替换成 U+FFFD, 不抛解码异常</summary>
    private static readonly System.Text.UTF8Encoding LenientUtf8 = new(false, false);

    /// <summary>
    /// The writer is used only for the initial flush and for closing; line data bypasses it through
    /// stdinBase.
    /// </summary>
    private readonly StreamWriter stdin;
    private readonly Stream stdinBase;
    private readonly Stream stdout;
    private readonly Action kill;
    private readonly IDisposable? owner;
    private readonly Task stderrPump;
    /// <summary>
    /// Serializes writes with each other and with CloseInputAsync, and guards inputClosed and
    /// broken after construction.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);

    private bool inputClosed;
    /// <summary>
    /// Set once a flush or write fails. From then on TryWriteLineAsync returns false without
    /// touching the stream.
    /// </summary>
    private bool broken;
    // stdout 的持有计数: 起始的 1 份归 DisposeAsync, 每个 ReadLinesAsync 迭代各加一份, 计到零才释放流。
    // ownHoldReleased 保证 DisposeAsync 那一份只释放一次
    private int stdoutHolds = 1;
    private int ownHoldReleased;

    /// <summary>
    /// For supplied streams: there is no owner, so DisposeAsync disposes nothing beyond the
    /// channel's own streams.
    /// </summary>
    public StdioHostChannel(long instance, StreamWriter stdin, Stream stdout, Stream stderr,
        Task<int> exited, int processId, Action kill, IHostLogSink log)
        : this(instance, stdin, stdout, stderr, exited, processId, kill, log, owner: null)
    {
    }

    /* 由真实进程构造: owner 是进程对象本身, DisposeAsync 最后释放它 */
    internal StdioHostChannel(long instance, System.Diagnostics.Process process, IHostLogSink log)
        : this(instance, process.StandardInput, process.StandardOutput.BaseStream, process.StandardError.BaseStream,
            ExitCodeAsync(process), process.Id, () => KillQuietly(process), log, process)
    {
    }

    private StdioHostChannel(long instance, StreamWriter stdin, Stream stdout, Stream stderr,
        Task<int> exited, int processId, Action kill, IHostLogSink log, IDisposable? owner)
    {
        ArgumentNullException.ThrowIfNull(stdin);
        ArgumentNullException.ThrowIfNull(stderr);
        ArgumentNullException.ThrowIfNull(log);

        Instance = instance;
        this.stdin = stdin;
        this.stdout = stdout ?? throw new ArgumentNullException(nameof(stdout));
        Exited = exited ?? throw new ArgumentNullException(nameof(exited));
        ProcessId = processId;
        this.kill = kill ?? throw new ArgumentNullException(nameof(kill));
        this.owner = owner;

        // 先把 StreamWriter 里积压的内容刷出去; 刷写失败记为写侧断开
        try
        {
            stdin.Flush();
        }
        catch (IOException)
        {
            broken = true;
        }
        stdinBase = stdin.BaseStream;

        // The stderr task starts at construction and runs until stderr ends or breaks, independent
        // of any stdout reader.
        stderrPump = Task.Run(() => PumpStderrAsync(instance, stderr, log));
    }

    public long Instance { get; }
    public Task<int> Exited { get; }
    public int ProcessId { get; }

    /// <summary>把一行 UTF-8 JSON 加上换行后直接写到 stdin 的底层流。超长、输入已关闭或写侧已断开时返回 false</summary>
    public async ValueTask<bool> TryWriteLineAsync(ReadOnlyMemory<byte> utf8Json, CancellationToken ct)
    {
        if (PipeCodec.IsTooLong(utf8Json.Length))
            return false;

        // For example, 10 bytes of JSON give an 11-byte buffer with the newline at index 10. The
        // buffer is built before the gate is taken, so the gate is held only for the write.
        var framed = new byte[utf8Json.Length + LineEnd.Length];
        utf8Json.CopyTo(framed);
        LineEnd.CopyTo(framed, utf8Json.Length);

        // Cancellation here or during the write is not caught and propagates to the caller; the
        // finally still releases the gate.
        await writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (inputClosed || broken) return false;
            await stdinBase.WriteAsync(framed, ct).ConfigureAwait(false);
            await stdinBase.FlushAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or NotSupportedException)
        {
            broken = true;
            return false;
        }
        finally
        {
            writeGate.Release();
        }
    }

    public async ValueTask CloseInputAsync()
    {
        await writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (inputClosed) return;
            inputClosed = true;
            try
            {
                // Disposing the writer closes the pipe, so the host sees end of input.
                await stdin.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // 关闭本就是收尾动作, flush/释放遇到管子先一步断了不是新故障, 吞掉并记为写侧断开
                broken = true;
            }
        }
        finally
        {
            writeGate.Release();
        }
    }

    public void Kill()
    {
        kill();
    }

    /// <summary>
    /// On a second call, CloseInputAsync returns early and the exchange below skips the stdout
    /// release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseInputAsync().ConfigureAwait(false);
        try
        {
            await stderrPump.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // 宿主被 Kill 后 stderr 会断开, 读循环自行退出; 这里只给一个收尾窗口
        }
        // 释放自己持有的那一份 stdout, 只做一次
        if (Interlocked.Exchange(ref ownHoldReleased, 1) == 0)
        {
            ReleaseStdout();
        }
        // owner is disposed last, after the streams it provided are done with.
        owner?.Dispose();
    }

    /// <summary>持有计数减一, 降到零时释放 stdout</summary>
    private void ReleaseStdout()
    {
        // For example, with one reader active the count is 2. DisposeAsync takes it to 1 and the
        // reader's finally takes it to 0, which disposes the stream, in whichever order those two
        // happen.
        if (Interlocked.Decrement(ref stdoutHolds) == 0)
        {
            DisposeQuietly(stdout);
        }
    }

    /// <summary>释放流, 释放时的 IOException 吞掉</summary>
    private static void DisposeQuietly(Stream stream)
    {
        try
        {
            stream.Dispose();
        }
        catch (IOException)
        {
        }
    }

    /* 按行读 stdout; 读到头、管道断开或流已释放时结束枚举, 末尾不带换行的残行也交出去 */
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadLinesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The hold is taken when enumeration starts, not when the method is called, because an
        // iterator body runs only on the first MoveNextAsync.
        Interlocked.Increment(ref stdoutHolds);
        try
        {
        var splitter = new PipeLineSplitter(null);
        var buffer = new byte[64 * 1024];
        var lines = new List<byte[]>();
        while (true)
        {
            int read;
            try
            {
                // Cancellation through ct is not caught here; it ends the enumeration with an
                // OperationCanceledException.
                read = await stdout.ReadAsync(buffer, ct).ConfigureAwait(false);
            }
            /* ObjectDisposedException: DisposeAsync 已把 stdout 释放时, 仍在读的循环会撞上它, 按读到头处理 */
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                read = 0;
            }
            if (read == 0)
                break;

            splitter.Push(buffer.AsSpan(0, read), lines);
            foreach (var line in lines)
            {
                // Each yielded line is its own array, so clearing the list afterwards does not
                // affect lines the consumer still holds.
                yield return line;
            }
            lines.Clear();
        }

        if (splitter.Finish() is { } tail)
        {
            yield return tail;
        }
        }
        finally
        {
            // Runs when the consumer stops early as well as at the end, so each started
            // enumeration gives back exactly one hold.
            ReleaseStdout();
        }
    }

    /// <summary>
    /// Backs the Exited task: it completes with the exit code once the process exits.
    /// </summary>
    private static async Task<int> ExitCodeAsync(System.Diagnostics.Process process)
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>
    /// An InvalidOperationException means there is no running process to kill, for example because
    /// it already exited.
    /// </summary>
    private static void KillQuietly(System.Diagnostics.Process process)
    {
        try
        {
            process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Handles lines the same way as the cleanup stderr pump, but tags each line with this
    /// channel's instance; the stream is disposed when the loop ends.
    /// </summary>
    private static async Task PumpStderrAsync(long instance, Stream stderr, IHostLogSink log)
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

                splitter.Push(buffer.AsSpan(0, read), lines);
                foreach (var line in lines)
                {
                    log.HostStderr(instance, LenientUtf8.GetString(line));
                }
                lines.Clear();
            }

            if (splitter.Finish() is { } tail)
                log.HostStderr(instance, LenientUtf8.GetString(tail));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // 管道提前断开或流已释放时只记一笔
            log.Note($"读宿主 stderr 中断: {ex.GetType().Name}");
        }
        finally
        {
            DisposeQuietly(stderr);
        }
    }
}
