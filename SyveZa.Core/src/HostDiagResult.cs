/*
 * Host message with a request id, success flag and raw line.
 */
namespace SyveZa.Core
{
    public sealed record HostDiagResult(string ReqId, bool Ok, string RawLine) : HostMessage;
}
