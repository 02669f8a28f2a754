using System.ComponentModel;
using System.Diagnostics;

namespace SyveZa.Core;

/// <summary>
/// Ends host processes left over from an earlier run: every process whose image is the host exe,
/// except this process and the spared one, with its whole tree. The wait for them to exit is
/// capped by <see cref="HostTimeouts.StaleKillWait"/>.
/// </summary>
public sealed class StaleHostKiller : IStaleHostKiller
{
    private readonly string hostExePath;

    public StaleHostKiller(string hostExePath)
    {
        this.hostExePath = hostExePath ?? throw new ArgumentNullException(nameof(hostExePath));
    }

    public async Task KillStaleAsync(int? spareProcessId, CancellationToken ct)
    {
        using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var exits = new List<Task>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == Environment.ProcessId || process.Id == spareProcessId
                    || !IStaleHostKiller.IsSameImagePath(process.MainModule?.FileName, hostExePath))
                {
                    process.Dispose();
                    continue;
                }
                process.Kill(entireProcessTree: true);
                exits.Add(WaitExitAsync(process, cap.Token));
            }
            // A process that is gone, whose image cannot be read, or part of whose tree cannot be
            // ended, is not a host this UI can end; the sweep goes on to the next.
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
            {
                process.Dispose();
            }
        }
        cap.CancelAfter(HostTimeouts.StaleKillWait);
        try { await Task.WhenAll(exits).WaitAsync(cap.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
    }

    private static async Task WaitExitAsync(Process process, CancellationToken ct)
    {
        using (process)
        {
            try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }
}
