/*
 * Shares one lazily built ClockSync across control-plane HTTP calls, and CreateHandler wraps a new
 * HttpClientHandler in a ClockObservingHandler bound to it. On first use, the clock is built with
 * an HTTP date probe and state kept in clock.json in the data directory. Its offset changes are
 * logged with invariant formatting.
 */
using System.IO;
using System.Net.Http;
using SyveZa.Core;

namespace SyveZa.Services;

internal static class ControlPlaneHttp
{
    internal static ClockSync Clock => _clock.Value;
    internal static HttpMessageHandler CreateHandler() =>
        new ClockObservingHandler(Clock) { InnerHandler = new HttpClientHandler() };

    private static readonly System.Lazy<ClockSync> _clock = new(CreateClock);
    private static ClockSync CreateClock()
    {
        var probe = new HttpDateProbe(new HttpClientHandler(), $"SyveZa-Windows/{Telemetry.AppVersion}");
        var persistence = new ClockStateFile(Path.Combine(AppPaths.DataDir, "clock.json"));
        var sync = new ClockSync(new SystemClock(), persistence, probe);
        sync.OffsetChanged += (before, after) =>
            AppLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"clock: offset {before} -> {after} s"));
        return sync;
    }
}
