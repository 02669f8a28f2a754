using System.Buffers;

namespace SyveZa.Core;

/// <summary>
/// Line framing for the NDJSON pipe. Pipe reads can split at any byte boundary, so bytes are buffered
/// until a newline arrives. Bounded: a line cannot grow without limit, because a hostile or wedged peer
/// would otherwise turn the reader into a memory sink.
///
/// A line is discarded when it EXCEEDS the limit. Discarding resumes at the next newline.
/// A leading UTF-8 BOM on the first line and a trailing carriage return on each line are stripped;
/// empty lines are not forwarded.
/// </summary>
public sealed class PipeLineSplitter
{
    /// <summary>
    /// 1 MiB plus 4 KiB: 1,052,672 bytes per line, newline excluded.
    /// </summary>
    public const int MaxBufferedBytes = 1024 * 1024 + 4 * 1024;

    /// <summary>Optional drop counters.</summary>
    readonly PipeStats? stats;

    readonly List<byte> buffer = [];
    readonly int limit;
    bool discarding;
    bool firstLine = true;

    public PipeLineSplitter(PipeStats? stats = null) : this(MaxBufferedBytes, stats) { }

    public PipeLineSplitter(int maxBufferedBytes, PipeStats? stats)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBufferedBytes, 1);
        limit = maxBufferedBytes;
        this.stats = stats;
    }

    /// <summary>Lines discarded because they exceeded the buffer limit.</summary>
    public long OversizeDropped { get; private set; }

    /// <summary>Feed a chunk; complete lines are appended to <paramref name="output"/>.</summary>
    public void Push(ReadOnlySpan<byte> chunk, ICollection<byte[]> output)
    {
        ArgumentNullException.ThrowIfNull(output);
        while (!chunk.IsEmpty)
        {
            var nl = chunk.IndexOf((byte)'\n');
            var take = nl < 0 ? chunk : chunk[..nl];
            if (!discarding)
            {
                // The limit counts the line without its newline. With limit 4, "abcd\n" is emitted
                // and "abcde" is dropped. Later chunks of a dropped line are skipped until its
                // newline.
                if (buffer.Count + take.Length > limit)
                {
                    buffer.Clear();
                    discarding = true;
                    // A BOM on the line after a dropped one must not be stripped.
                    firstLine = false;
                    OversizeDropped++;
                    stats?.CountOversize();
                }
                else
                {
                    foreach (var b in take)
                        buffer.Add(b);
                }
            }

            // An unterminated tail stays buffered for the next Push or Finish.
            if (nl < 0)
                return;

            // The newline ending a dropped line emits nothing.
            if (discarding)
                discarding = false;
            else
                Emit(output);
            chunk = chunk[(nl + 1)..];
        }
    }

    /// <summary>
    /// Flushes at end of stream so an unterminated last line is not lost. Returns the terminal line
    /// when one exists.
    /// </summary>
    public byte[]? Finish()
    {
        // An oversized unterminated last line is dropped, not returned.
        if (discarding)
        {
            discarding = false;
            buffer.Clear();
            return null;
        }

        var terminal = new List<byte[]>(1);
        Emit(terminal);
        return terminal.Count == 0 ? null : terminal[0];
    }

    void Emit(ICollection<byte[]> output)
    {
        var start = 0;
        var stop = buffer.Count;
        if (firstLine)
        {
            // Cleared even for an empty first line, so only the stream's head is checked.
            firstLine = false;
            // A BOM can only appear at the head of a stream.
            if (stop >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                start = 3;
        }
        // Only one trailing CR is removed. A line holding just a BOM or a CR yields nothing.
        if (stop > start && buffer[stop - 1] == (byte)'\r')
            stop--;

        if (stop > start)
        {
            var line = new byte[stop - start];
            buffer.CopyTo(start, line, 0, line.Length);
            output.Add(line);
        }
        buffer.Clear();
    }
}
