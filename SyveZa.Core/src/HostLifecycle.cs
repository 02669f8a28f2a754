/*
 * Result records for starting and cleaning up a host process.
 */
namespace SyveZa.Core;

public sealed record CleanupOutcome(
    int ExitCode,
    bool TimedOut,
    CleanupReport? Report,
    string? StartError,
    bool Abandoned = false);

public abstract record HostStartResult
{
    /// <summary>
    /// Private, so only the nested Started and Failed records can derive from it.
    /// </summary>
    private HostStartResult()
    {
    }

    public sealed record Started(IHostChannel Channel, IHostProcessControl Control) : HostStartResult;
    public sealed record Failed(string Error, int? NativeErrorCode = null) : HostStartResult;
}
