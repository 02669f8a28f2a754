using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyveZa.Services;

/// <summary>
/// The update bar's source: <see cref="Info"/> is the newer version on offer, null when there is
/// none or the user dismissed it.
/// </summary>
/// <remarks>
/// This client carries no update endpoint or download address, so the check is a stand-in that
/// always reports no update: <see cref="Info"/> stays null and the bar never opens.
/// </remarks>
internal sealed partial class UpdateChecker : ObservableObject
{
    /// <summary>A newer version; a forced one cannot be dismissed.</summary>
    public sealed record UpdateInfo(string LatestVersion, bool ForceUpdate);

    private static readonly Lazy<UpdateChecker> _instance = new(() => new UpdateChecker());
    public static UpdateChecker Instance => _instance.Value;

    [ObservableProperty] private UpdateInfo? _info;

    private UpdateChecker()
    {
    }

    /// <summary>Stand-in check: nothing to ask, so no update is reported.</summary>
    public Task CheckAsync()
    {
        AppLog.Info("update: no update source, check skipped");
        return Task.CompletedTask;
    }

    /// <summary>No download address is known; the request is only logged.</summary>
    public void StartDownload()
    {
        AppLog.Info("update: download requested, no update source");
    }

    /// <summary>Hides the offered update until the next check. The bar offers no close
    /// button for a forced one.</summary>
    public void Dismiss()
    {
        Info = null;
    }
}
