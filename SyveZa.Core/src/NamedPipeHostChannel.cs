/*
 * Wraps a pipe stream as a host channel: each outgoing JSON payload is framed as one
 * newline-terminated line under a one-slot gate, and incoming bytes are split into lines until end
 * of stream or an I/O failure. Exited completes with -1 once reading ends or on dispose. After
 * close or a write failure, writes return false instead of throwing.
 */
using System.Buffers;
using System.IO;
using System.Text.Json.Serialization.Metadata;

namespace SyveZa.Core;

public sealed class NamedPipeHostChannel : IHostChannel, IAsyncDisposable {
    private readonly Stream pipe;
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of Exited from running inline inside the read
    /// loop or DisposeAsync.
    /// </summary>
    private readonly TaskCompletionSource<int> exited = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closed;
    private bool broken;

    public NamedPipeHostChannel(long instance, Stream pipe) {
        Instance = instance;
        this.pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
    }
    public long Instance { get; }
    public Task<int> Exited => exited.Task;

    public async ValueTask<bool> TryWriteLineAsync(
        ReadOnlyMemory<byte> utf8Json, CancellationToken ct) {
        if (PipeCodec.IsTooLong(utf8Json.Length)) return false;
        // Example: a 10-byte payload becomes an 11-byte frame ending in '\n', sent in one
        // WriteAsync call.
        var framed = new byte[utf8Json.Length + 1];
        utf8Json.CopyTo(framed);
        framed[^1] = (byte)'\n';
        await writeGate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // Checked inside the gate so a write cannot race CloseInputAsync disposing the pipe.
            if (closed || broken) return false;
            await pipe.WriteAsync(framed, ct).ConfigureAwait(false);
            return true;
        } catch (Exception ex) when (
            ex is IOException or ObjectDisposedException or NotSupportedException) {
            broken = true;
            return false;
        } finally { writeGate.Release(); }
    }

    public async ValueTask CloseInputAsync() {
        await writeGate.WaitAsync().ConfigureAwait(false);
        try {
            if (closed) return;
            closed = true;
            try { await pipe.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) when (
                ex is IOException or ObjectDisposedException) { broken = true; }
        } finally { writeGate.Release(); }
    }

    public async ValueTask DisposeAsync() {
        // Completed before closing; if the read loop already set it, TrySetResult leaves the
        // earlier result.
        exited.TrySetResult(-1);
        await CloseInputAsync().ConfigureAwait(false);
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadLinesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct) {
        var splitter = new PipeLineSplitter();
        var lines = new List<byte[]>();
        var buffer = new byte[65536];
        while (true) {
            int read;
            try {
                read = await pipe.ReadAsync(buffer, ct).ConfigureAwait(false);
            } catch (Exception ex) when (
                ex is IOException or ObjectDisposedException ||
                (ex is OperationCanceledException &&
                 !ct.IsCancellationRequested)) {
                read = 0;
            }
            if (read == 0) break;
            splitter.Push(buffer.AsSpan(0, read), lines);
            foreach (var line in lines) yield return line;
            lines.Clear();
        }
        // A trailing line without a newline is still yielded before Exited completes.
        var partial = splitter.Finish();
        if (partial is not null) yield return partial;
        exited.TrySetResult(-1);
    }
}
