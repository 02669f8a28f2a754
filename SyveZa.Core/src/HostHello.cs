/*
 * Host hello command carrying V, UI version and UI process id.
 */
namespace SyveZa.Core
{
    public sealed record HostHello(int V, string UiVersion, int UiPid) : HostCommand;
}
