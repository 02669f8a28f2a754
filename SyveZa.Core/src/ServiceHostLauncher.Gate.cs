using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SyveZa.Core;

public sealed partial class ServiceHostLauncher
{
    /// <summary>
    /// 读属主或进程号失败后, 把管道里已有的字节读完 (对端关了就到头, 最多等 ServiceFirstLineWait),
    /// 找 gate_rejected 行并交回它的 reason; 没有就是 null。读错不抛, 只当读到头。
    /// </summary>
    private async Task<string?> ReadGateReasonAsync(Stream stream, CancellationToken ct)
    {
        var splitter = new PipeLineSplitter();
        var lines = new List<byte[]>();
        var buffer = new byte[4096];
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(HostTimeouts.ServiceFirstLineWait);
        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(buffer, window.Token).ConfigureAwait(false);
                if (read == 0) break;
                splitter.Push(buffer.AsSpan(0, read), lines);
                if (GateReasonIn(lines) is { } reason) return reason;
                lines.Clear();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or NotSupportedException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // A broken pipe or the end of the wait window ends the read; only the caller's own
            // cancellation propagates.
        }
        // An unterminated last line still counts.
        if (splitter.Finish() is { } tail) lines.Add(tail);
        return GateReasonIn(lines);
    }

    private static string? GateReasonIn(List<byte[]> lines)
    {
        foreach (var line in lines)
        {
            if (PipeCodec.DecodeHostLine(line).Message is HostGateRejected rejected)
                return rejected.Reason;
        }
        return null;
    }
}
