/*
 * Describes the possible outcomes of connecting to a host service: one success case carries the
 * channel and process control, and each failure case carries only its own detail.
 */
namespace SyveZa.Core;

public abstract record ServiceConnectResult
{
    /// <summary>
    /// Being private, the constructor is reachable only from the nested records, so no other type
    /// can derive from this record and callers can match against this fixed set of cases.
    /// </summary>
    private ServiceConnectResult()
    {
    }

    public sealed record Connected(IHostChannel Channel, IHostProcessControl Control) : ServiceConnectResult;

    public sealed record Untrusted(string Detail) : ServiceConnectResult;

    public sealed record OpenDenied : ServiceConnectResult;

    public sealed record OpenFailed(int Error) : ServiceConnectResult;

    public sealed record NotInstalled : ServiceConnectResult;

    public sealed record StoppedNoStart(uint Win32ExitCode) : ServiceConnectResult;

    public sealed record ScmUnavailable(string Detail) : ServiceConnectResult;

    public sealed record CannotStart(string Detail) : ServiceConnectResult;

    public sealed record PipeExhausted(bool Busy) : ServiceConnectResult;

    public sealed record GateRejected(string Reason) : ServiceConnectResult;
}
