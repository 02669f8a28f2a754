using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SyveZa.Services;
using Sentry;

namespace SyveZa.Services;

/// <summary>
/// Static wrapper around the Sentry SDK. _started is the one latch that Start, Stop and the Capture
/// calls share.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// 0 while Sentry is off and 1 once Start has claimed it. It is only read or written through
    /// Interlocked.
    /// </summary>
    private static int _started;

    public static void Start()
    {
        // The preference is checked before the latch is claimed, so a call made while diagnostics
        // are off leaves _started at 0 and a later Start can still run.
        if (!DiagnosticsPreference.Enabled) return;

        // Only the caller that flips 0 to 1 goes on, so concurrent or repeated calls cannot
        // initialise Sentry twice.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        // The DSN comes from the assembly metadata, and it is empty when that entry is absent or
        // unreadable.
        var dsn = SentryDsn;
        if (string.IsNullOrWhiteSpace(dsn))
            return;

        try
        {
            SentrySdk.Init(o =>
            {
                o.Dsn = dsn;
                o.Environment = "production";
                o.Release = $"com.syveza.vpn@{ThisAssemblyVersion}";
                // No performance traces are sampled, so only errors and messages are sent.
                o.TracesSampleRate = 0.0;
                o.AttachStacktrace = true;
                o.AutoSessionTracking = false;
                o.SendDefaultPii = false;
                // Runs for every event. The whole body shares one error policy:
                // an event the scrub fails on is dropped rather than sent unscrubbed.
                o.SetBeforeSend((e, h) =>
                {
                    try
                    {
                        // Identity is not part of crash reporting.
                        e.User = null;

                        // Request cookies and credentials never leave the client.
                        e.Request.Cookies = null;
                        if (e.Request.Headers is { } headers)
                        {
                            headers.Remove("Authorization");
                            headers.Remove("Cookie");
                        }

                        // Only the file name of each debug image is kept, never
                        // the directory it was built or installed in.
                        if (e.DebugImages is not null)
                        {
                            foreach (var img in e.DebugImages)
                            {
                                if (img.CodeFile is { } cf)
                                    img.CodeFile = cf[(cf.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
                                if (img.DebugFile is { } df)
                                    img.DebugFile = df[(df.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
                            }
                        }

                        // The machine name stays on the machine.
                        e.ServerName = null;

                        // Nor is the hostname taken from the device context.
                        e.Contexts.Device.Name = null;

                        // The free text of exceptions and messages is redacted as well.
                        RedactEventText(e);
                    }
                    catch (Exception)
                    {
                        // Whatever the scrub could not make safe to send is not
                        // sent.
                        return null;
                    }

                    return e;
                });
                // Breadcrumbs go through the same redaction before they are attached to an event.
                o.SetBeforeBreadcrumb((b, h) =>
                {
                    try
                    {
                        return RedactBreadcrumb(b);
                    }
                    catch (Exception)
                    {
                        // One breadcrumb with the wrong shape is dropped, never
                        // sent verbatim.
                        return null;
                    }
                });
            });
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("platform", "windows");
            });
        }
        catch (Exception)
        {
            // A reporter that throws would take the tray app down on
            // startup; a later Start() may try again.
            Interlocked.Exchange(ref _started, 0);
        }
    }

    public static void Stop()
    {
        // Exchange returns the old value, so only the call that turns 1 into 0 closes the SDK and
        // a second Stop does nothing.
        if (Interlocked.Exchange(ref _started, 0) == 0) return;
        try
        {
            SentrySdk.Close();
        }
        catch (Exception)
        {
            // Final flush on teardown is best-effort.
        }
    }

    /// <summary>
    /// Redacts the free text and data of one event, the exception mechanism data included.
    /// </summary>
    internal static void RedactEventText(SentryEvent e)
    {
        if (e.SentryExceptions is not null)
        {
            foreach (var ex in e.SentryExceptions)
            {
                // Both the exception text and its mechanism data are redacted, because either can
                // carry caller-supplied strings.
                if (ex.Value is { } v) ex.Value = AppLog.Redact(v, false);
                AppLog.RedactCrashDataInPlace(ex.Mechanism?.Data);
            }
        }

        if (e.Message is { } message)
        {
            // Message and Formatted are redacted separately, because either one may be what gets
            // sent.
            if (message.Message is { } m) message.Message = AppLog.Redact(m, false);
            if (message.Formatted is { } f) message.Formatted = AppLog.Redact(f, false);
        }

    }

    /// <summary>
    /// Redacts the message and data of one breadcrumb; returns the same instance when nothing
    /// had to change.
    /// </summary>
    internal static Breadcrumb RedactBreadcrumb(Breadcrumb b)
    {
        var message = AppLog.RedactBreadcrumbMessage(b.Message);
        var data = AppLog.RedactBreadcrumbData(b.Data);
        // Ordinal text comparison and reference identity on the data: an unchanged breadcrumb is
        // returned as is instead of being rebuilt.
        if (string.Equals(message, b.Message, StringComparison.Ordinal) && ReferenceEquals(data, b.Data))
        {
            return b;
        }

        // The rebuilt breadcrumb keeps the type, category and level of the original.
        return new Breadcrumb(message, b.Type, data, b.Category, b.Level);
    }

    public static void Capture(Exception ex)
    {
        // Swapping 1 for 1 never changes the value, so this is an atomic read of the latch.
        if (Interlocked.CompareExchange(ref _started, 1, 1) == 1)
        {
            SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Captures a non-fatal message, only when Sentry is live.
    /// </summary>
    public static void CaptureMessage(string message, SentryLevel level = SentryLevel.Warning)
    {
        if (Interlocked.CompareExchange(ref _started, 1, 1) == 1)
        {
            SentrySdk.CaptureMessage(message, level);
        }
    }

    private static string SentryDsn
    {
        get
        {
            try
            {
                foreach (AssemblyMetadataAttribute a in typeof(CrashReporter).Assembly
                             .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    // The first SentryDsn entry with a non-empty value wins.
                    if (a.Key == "SentryDsn" && !string.IsNullOrEmpty(a.Value))
                        return a.Value;
                }
            }
            catch
            {
            }

            // Empty here makes Start return before Sentry is initialised.
            return string.Empty;
        }
    }

    private static string ThisAssemblyVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Captures a non-fatal message with custom tags (e.g. op="payment", outcome="failed") so
    /// Sentry groups our user-facing failures separately from the framework's own exceptions.
    /// </summary>
    public static void CaptureMessage(string message, IReadOnlyDictionary<string, string> tags, SentryLevel level)
    {
        if (Interlocked.CompareExchange(ref _started, 1, 1) != 1) return;
        try
        {
            SentrySdk.CaptureMessage(message, scope =>
            {
                // The tags are set on the scope of this one capture, not on the global scope.
                foreach (var (key, value) in tags) scope.SetTag(key, value);
            }, level);
        }
        catch (Exception)
        {
            // Fire-and-forget.
        }
    }
}

/// <summary>
/// Routes the client's credential refresh through <see cref="SyveZa.Core.CredentialRefreshFlow"/>:
/// the refresh itself goes through <see cref="SubscriptionStore.RefreshAsync(string)"/>, the clock
/// through <see cref="ControlPlaneHttp.Clock"/>.
/// </summary>
internal sealed class CredentialRefresher : SyveZa.Core.ICredentialRefresher
{
    private readonly SyveZa.Core.CredentialRefreshFlow _flow;

    /// <summary>
    /// onUi decides where the subscription refresh runs. The flow never calls the store directly.
    /// </summary>
    public CredentialRefresher(Func<Func<Task<bool>>, Task<bool>>? onUi = null)
    {
        // No dispatcher runs the work on the calling thread.
        Func<Func<Task<bool>>, Task<bool>> dispatch = onUi ?? (work => work());
        _flow = new SyveZa.Core.CredentialRefreshFlow(
            _ => dispatch(async () =>
            {
                await SubscriptionStore.Instance.RefreshAsync("refresh");
                // The flow is told whether the last refresh reached the server.
                return SubscriptionStore.Instance.LastRefreshReachedServer;
            }),
            ct => ControlPlaneHttp.Clock.RefreshIfStaleAsync(TimeSpan.Zero, ct: ct),
            () => !string.IsNullOrEmpty(AuthStore.Instance.Hy2KeyWrapped));
    }

    public Task<bool> RefreshAsync(CancellationToken ct) => _flow.RefreshAsync(ct);
}
