using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

/// <summary>
/// Example: OS version 10.0.22631 gives "Windows PC (Windows 10.0)".
/// </summary>
public static class DeviceLabel
{
    /// <summary>
    /// The device name the client sends: fixed, all-ASCII and never a personal name, only the
    /// Windows major and minor version.
    /// </summary>
    public static string Current =>
        $"Windows PC (Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor})";
}

/// <summary>
/// The state of the device-management window: the account's device list, cached across launches,
/// with loading, error and per-device busy state, and the reload after an unbind or reset.
/// </summary>
public sealed class DeviceStore
{
    /// <summary>Where the fetched list is kept across launches, as a JSON array.</summary>
    private const string CacheKey = "ns.windows.cachedDevices";

    /// <summary>When the last <see cref="LoadAsync"/> fetch ran, unix seconds.</summary>
    private const string LastLoadKey = "ns.windows.devicesLastLoad";

    /// <summary>
    /// Fetch generation. LoadAsync and Clear bump it, and only the newest fetch may publish results
    /// or clear Loading.
    /// </summary>
    private int _seq;

    private DeviceStore()
    {
        if (SmokeScreenMode.Active is { } screen)
        {
            Devices = SmokeScreenData.DeviceList(Telemetry.DeviceId);
            Known = true;
            return;
        }

        // When signed out nothing is loaded, so no cached list is shown.
        if (!AuthStore.Instance.IsSignedIn) return;
        // A cache that does not decode leaves Known false.
        var cached = DeviceDecode.DecodeCache(AppSettings.GetString(CacheKey));
        if (cached is not null)
        {
            Devices = cached;
            Known = true;
        }
    }

    /// <summary>
    /// Lazy builds the store once, on first use, even under concurrent access.
    /// </summary>
    public static DeviceStore Instance => _instance.Value;

    /// <summary>
    /// True once a list (cached or fetched) is on hand.
    /// </summary>
    public bool Known { get; private set; }

    /// <summary>True while a fetch started by <see cref="LoadAsync"/> runs.</summary>
    public bool Loading { get; private set; }

    /// <summary>
    /// The user-visible text of the last failed fetch, null until one fails.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>
    /// The id whose unbind is in flight, null when none.
    /// </summary>
    public long? BusyId { get; private set; }

    public event Action? Changed;

    public IReadOnlyList<DeviceInfo> Devices { get; private set; } = Array.Empty<DeviceInfo>();

    /// <summary>
    /// Refreshes the list, unless <see cref="DeviceRules.ShouldFetch"/> says it is not due.
    /// </summary>
    public async Task LoadAsync(bool force)
    {
        if (AppPaths.OfflineSmoke) return;
        var auth = AuthStore.Instance;
        // A missing or unparsable timestamp is passed as 0.
        var lastLoad = long.TryParse(
            AppSettings.GetString(LastLoadKey),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsed) ? parsed : 0;
        if (!DeviceRules.ShouldFetch(
                auth.IsSignedIn,
                force,
                lastLoad,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds())) return;

        // The token is captured before the await, so results that arrive after a sign-out or
        // account switch can be detected and dropped.
        var token = auth.GetCurrentToken();
        var seq = ++_seq;
        Loading = true;
        Raise();
        try
        {
            var fetched = await APIClient.Instance.DevicesAsync();
            // The fetch is dropped when a newer load or Clear bumped _seq, or the session changed.
            // The finally block still runs.
            if (seq != _seq || !auth.IsCurrentSession(token)) return;
            Devices = fetched;
            Known = true;
            Error = null;
            // The cache and the timestamp are written only after a successful fetch, so a failed
            // fetch does not restart the interval.
            AppSettings.SetString(CacheKey, DeviceDecode.EncodeCache(fetched));
            AppSettings.SetString(
                LastLoadKey,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            AppLog.Info($"devices: loaded {fetched.Count.ToString(CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex)
        {
            if (seq != _seq || !auth.IsCurrentSession(token)) return;
            Error = Localization.T("settings.devices.load_failed");
            AppLog.Warn($"devices: load failed ({Describe(ex)})");
        }
        finally
        {
            // Only the newest fetch clears Loading. A superseded fetch must not end the spinner of
            // its successor.
            if (seq == _seq)
            {
                Loading = false;
                Raise();
            }
        }
    }

    /// <summary>
    /// Removes one device, then reloads the account and the list. Returns whether the unbind
    /// succeeded.
    /// </summary>
    public async Task<bool> UnbindAsync(long id)
    {
        var token = AuthStore.Instance.GetCurrentToken();
        BusyId = id;
        Raise();
        try
        {
            var result = await APIClient.Instance.UnbindDeviceAsync(id) ;
            AppLog.Info($"devices: unbind ok, removed {result.Count.ToString(CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"devices: unbind failed ({Describe(ex)})");
            // It is cleared here because the finally block below is not reached when the unbind
            // fails.
            BusyId = null;
            Raise();
            return false;
        }

        try
        {
            // BusyId stays set through the reload, so the row remains busy until the list is
            // refetched.
            await AfterChangeAsync(token);
        }
        finally
        {
            BusyId = null;
            Raise();
        }
        return true;
    }

    /// <summary>
    /// Removes every device on the account, then reloads like UnbindAsync does.
    /// Returns whether the reset succeeded.
    /// </summary>
    public async Task<bool> ResetAllAsync()
    {
        // A reset marks no single device as busy.
        var token = AuthStore.Instance.GetCurrentToken();
        try
        {
            var result = await APIClient.Instance.ResetDevicesAsync() ;
            AppLog.Info($"devices: reset ok, removed {result.Count.ToString(CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"devices: reset failed ({Describe(ex)})");
            return false;
        }

        await AfterChangeAsync(token);
        return true;
    }

    /// <summary>
    /// Drops the device list in memory and on disk, so the next account does not open on the
    /// previous account's devices. Bumps the fetch sequence so a fetch still in flight is ignored.
    /// </summary>
    public void Clear()
    {
        // The bump comes first, so a fetch still in flight fails its sequence check both in the
        // body and in finally.
        _seq++;
        Devices = Array.Empty<DeviceInfo>();
        Known = false;
        Loading = false;
        Error = null;
        BusyId = null;
        // ClearPersisted swallows its own failures, so Raise still runs.
        ClearPersisted();
        Raise();
    }

    /// <summary>
    /// The on-disk half of <see cref="Clear"/>.
    /// </summary>
    public static void ClearPersisted()
    {
        try
        {
            AppSettings.Remove(CacheKey);
            AppSettings.Remove(LastLoadKey);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"devices: cache not cleared ({Describe(ex)})");
        }
    }

    /// <summary>
    /// The reload after a change: refreshes the account when it was held at the device limit, then
    /// the list. Skipped when the session changed meanwhile.
    /// </summary>
    private async Task AfterChangeAsync(string token)
    {
        if (!AuthStore.Instance.IsCurrentSession(token)) return;
        // The account is refreshed only when the last subscription error was the device limit.
        if (SubscriptionStore.Instance.LastErrorCode == "device_limit_exceeded")
            await SubscriptionStore.Instance.RefreshAsync("refresh");
        // force skips the due check, so the list reflects the change at once.
        await LoadAsync(force: true);
    }

    private void Raise() => Changed?.Invoke();

    /// <summary>
    /// The log text for a failed call: the server code or error key and the HTTP status, never
    /// response text.
    /// </summary>
    private static string Describe(Exception e) =>
        e is APIException ex
            ? $"{(ex.ServerCode.Length > 0 ? ex.ServerCode : ex.ErrorKey)} (HTTP {ex.StatusCode.ToString(CultureInfo.InvariantCulture)})"
            : e.GetType().Name;

    private static readonly Lazy<DeviceStore> _instance = new(() => new DeviceStore());
}
