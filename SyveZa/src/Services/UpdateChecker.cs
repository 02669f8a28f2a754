using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SyveZa.Core;

namespace SyveZa.Services;

/// <summary>
/// The update bar's source: <see cref="Info"/> is the newer version on offer, null when there is
/// none or the user dismissed it.
/// </summary>
/// <remarks>
/// The check asks the control plane for the latest release of this machine's package
/// (<see cref="UpdateArch.PlatformId"/>); the download is its page on the account host.
/// </remarks>
internal sealed partial class UpdateChecker : ObservableObject
{
    /// <summary>A newer version and its download page; a forced one cannot be dismissed.</summary>
    public sealed record UpdateInfo(string LatestVersion, bool ForceUpdate, string? Url);

    private static readonly Lazy<UpdateChecker> _instance = new(() => new UpdateChecker());
    public static UpdateChecker Instance => _instance.Value;

    [ObservableProperty] private UpdateInfo? _info;

    private UpdateChecker()
    {
    }

    /// <summary>Asks for the latest release of this machine's package. A newer one than the
    /// running app sets <see cref="Info"/>; a failed call leaves it as it was.</summary>
    public async Task CheckAsync()
    {
        // As with the control-plane warm-up, offline smoke makes no request.
        if (AppPaths.OfflineSmoke)
        {
            AppLog.Info("update: check skipped (offline smoke)");
            return;
        }
        var processArch = RuntimeInformation.ProcessArchitecture;
        var pick = UpdateArch.Pick(NativeMachine(), processArch);
        if (UpdateArch.PlatformId(pick, processArch) is not { } platform)
        {
            AppLog.Info($"update: no package for {TelemetryArch.Name(processArch)}, check skipped");
            return;
        }
        try
        {
            var latest = await APIClient.Instance.UpdateAsync(platform);
            var running = Version.Parse(Telemetry.AppVersion);
            Info = Version.TryParse(latest.Version, out var offered) && offered > running
                ? new UpdateInfo(latest.Version!, Version.TryParse(latest.MinVersion, out var min) && running < min, latest.Url)
                : null;
            AppLog.Info($"update: {platform} latest {latest.Version}, running {Telemetry.AppVersion}");
        }
        catch (APIException ex) when (ex.StatusCode == 404)
        {
            // The control plane has no release for this platform.
            Info = null;
            AppLog.Info($"update: no release for {platform}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("update: check failed (" + AppLog.Describe(ex, false) + ")");
        }
    }

    /// <summary>Opens the offered release's download page; with nothing offered, nothing opens.</summary>
    public void StartDownload()
    {
        if (Info?.Url is not { } url)
        {
            AppLog.Info("update: download requested, nothing offered");
            return;
        }
        ExternalLinks.Open(url);
    }

    /// <summary>Hides the offered update until the next check. The bar offers no close
    /// button for a forced one.</summary>
    public void Dismiss()
    {
        Info = null;
    }

    /// <summary>The native machine (IMAGE_FILE_MACHINE_*), or null where it can't be read.</summary>
    private static ushort? NativeMachine()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var self = Process.GetCurrentProcess();
            return IsWow64Process2(self.Handle, out _, out var native) ? native : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
}
