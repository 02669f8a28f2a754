/*
 * Inbound host events, each carrying its instance: a message, a host loss with exit code, or an
 * unavailable query.
 */
namespace SyveZa.Core;

public abstract record HostInbound(long Instance)
{
    public sealed record Message(long Instance, HostMessage Body) : HostInbound(Instance);
    public sealed record Lost(long Instance, int ExitCode, HostLossKind Kind) : HostInbound(Instance);
    public sealed record QueryUnavailable(long Instance, string ReqId, HostQueryKind Kind) : HostInbound(Instance);
}
