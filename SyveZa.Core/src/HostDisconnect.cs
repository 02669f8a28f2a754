/*
 * Host command to disconnect, with a reason and attempt id.
 */
namespace SyveZa.Core
{
    public sealed record HostDisconnect(string Reason, string AttemptId) : HostCommand;
}
