/*
 * Keeps a flag in AppSettings recording that the adapter-ready state was seen; nothing here clears
 * it.
 */
using SyveZa.Core;

namespace SyveZa.Services;

/// Host settings, UI-process side, persisted through AppSettings.
public sealed class HostSettingsStore : IHostSettings
{
    public const string AdapterReadySeenKey = "ns.host.adapterReadySeen";

    /// <summary>
    /// Only the exact ordinal string true counts; an absent value or any other text reads false.
    /// </summary>
    public bool AdapterReadySeen => string.Equals(
        AppSettings.GetString(AdapterReadySeenKey), "true", StringComparison.Ordinal);

    public void MarkAdapterReadySeen() => AppSettings.SetString(AdapterReadySeenKey, "true");
}
