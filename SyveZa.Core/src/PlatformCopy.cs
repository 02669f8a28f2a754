using System.Collections.Frozen;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>
/// Windows text polish over the shared catalog copy: the host-side display
/// lookup routes the keys below to their Windows twin. Any catalog key NOT in
/// this map is shared verbatim on every platform.
/// </summary>
public static class PlatformCopy
{
    /// <summary>Windows-only wording variants, keyed by the shared catalog key.</summary>
    public static FrozenDictionary<string, string> WindowsVariants { get; } = new Dictionary<string, string>
    {
        ["connect.fail.ourbug"] = "connect.fail.ourbug.windows",
        ["connect.fail.local.vpn_service"] = "connect.fail.local.vpn_service.windows",
        ["connect.subscribe_hint"] = "connect.subscribe_hint.windows",
        ["connect.a11y.tap_connect"] = "connect.a11y.tap_connect.windows",
        ["connect.a11y.tap_disconnect"] = "connect.a11y.tap_disconnect.windows",
        ["connect.stalled"] = "connect.stalled.windows",
        ["connect.degraded.local"] = "connect.degraded.local.windows",
    }.ToFrozenDictionary(System.StringComparer.Ordinal);

    /// <summary>The catalog key a host should look up on Windows — the <c>.windows</c> twin when
    /// one exists, otherwise the shared key unchanged.</summary>
    public static string Key(string key) => WindowsVariants.TryGetValue(key, out var variant) ? variant : key;
}
