using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// The extra hosts a connect carries: the control-plane hosts this app reaches outside the tunnel,
/// in request order. Probe anchors are "host:port"; the local-network baseline takes host names.
/// </summary>
internal sealed class ControlPlaneExtras : IConnectExtras
{
    public IReadOnlyList<string> ProbeAnchors() =>
        Hosts().Select(u => u.Host + ":" + u.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    public IReadOnlyList<string> BaselineHosts() => Hosts().Select(u => u.Host).ToArray();

    private static IEnumerable<Uri> Hosts() =>
        ControlPlane.HostPool().Take(ControlPlane.MaxHostsPerRequest).Select(h => new Uri(h));
}
