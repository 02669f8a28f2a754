/*
 * Assembles the local diagnostics report text from a snapshot of tunnel, host, account, settings
 * and registry state, plus the tails of the host and app logs. Host diagnostics are queried only
 * when the host reports ready, with a three-second limit. Connection and routing lines pass
 * through a light redactor first. Compose then runs the sections through the strict redactor and
 * bounds the output at the report's maximum size. Log file reads run on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SyveZa.Core;
using SyveZa.Models;

namespace SyveZa.Services;

/// Builds the local diagnostics report. Two logs travel: the host's (bigger tail) and the app's.
internal static class DiagnosticsExport
{
    /// <summary>
    /// Upper bound passed to the host diagnostics query in BuildAsync.
    /// </summary>
    private static readonly TimeSpan HostWait = TimeSpan.FromSeconds(3);

    internal static async Task<string> BuildAsync(DateTimeOffset now, CancellationToken ct)
    {
        var tm = TunnelManager.Instance;
        var readiness = tm.HostReadinessNow;
        // Info is non-null only for the Ready state, and every later host-dependent step keys off
        // it.
        var info = (readiness as HostReadiness.Ready)?.Info;

        var header = Header(now, readiness, info);
        var account = Account();
        var settings = Settings();
        var (proxyOn, pac) = ReadProxy();
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        // Both redactors take the machine and user names; they differ only in the flag passed to
        // AppLog.Redact.
        var strict = new DiagnosticsRedactor(s => AppLog.Redact(s, true), machine, user);
        var light = new DiagnosticsRedactor(s => AppLog.Redact(s, false), machine, user);
        var (connections, routing) = (Light(light, tm.RecentConnections), Light(light, tm.RecentRouting));

        // Stays null when the host is not ready or no diagnostics connection exists; the formatter
        // then gets null together with whether info was present.
        HostDiagResult diag = null;
        if (info is not null && tm.HostDiagnostics is { } conn)
        {
            diag = await conn.QueryDiagnosticsAsync(HostWait, ct);
        }
        var (network, route) = HostDiagFormat.Lines(diag, info is not null);

        var networkLines = new List<string>(network) { HostDiagFormat.ProxyLine(proxyOn, pac) };
        // File reads run inside Task.Run with the caller's token, keeping them off the calling
        // thread.
        return await Task.Run(() =>
        {
            var hostTail = LogTail.Read(HostLogPaths(), DiagnosticsReport.HostLogTailBytes);
            var appTail = LogTail.Read(Paths("app"), DiagnosticsReport.AppLogTailBytes);
            // Sections are passed in the listed order; Compose applies strict.Redact and caps the
            // result at DiagnosticsReport.MaxBytes. The crash-marks section rescans the host logs
            // with an 8 MiB limit (8 << 20) rather than the tail size.
            return DiagnosticsReport.Compose(
                new List<DiagSection>
                {
                    new DiagSection("1 header", header),
                    new DiagSection("2 account", account, true),
                    new DiagSection("3 settings", settings),
                    new DiagSection("4 recent connections", connections),
                    new DiagSection("5 routing stats", routing),
                    new DiagSection("6 crash marks", DiagnosticsReport.PanicLines(LogTail.Read(HostLogPaths(), 8 << 20))),
                    new DiagSection("8 network", networkLines),
                    new DiagSection("9 default route", route),
                    new DiagSection("7 host log tail", hostTail, true, true),
                    new DiagSection("7b app log tail", appTail, true, true),
                }, strict.Redact, DiagnosticsReport.MaxBytes);
        }, ct);
    }

    /// <summary>
    /// Host fields come from info and are null when the host is not ready. tz_offset uses the zzz
    /// pattern, giving for example +02:00, and generated_utc is the UTC instant with a literal Z.
    /// </summary>
    private static List<string> Header(DateTimeOffset now, HostReadiness readiness, HostInfo? info) => new()
    {
        DiagnosticsReport.Kv("app_version", Telemetry.TelemetryVersion),
        DiagnosticsReport.Kv("engine_build_id", info?.EngineBuildId),
        DiagnosticsReport.Kv("host_version", info?.HostVersion),
        DiagnosticsReport.Kv("host_adapter", info?.Adapter),
        DiagnosticsReport.Kv("wintun_version", info?.WintunVersion),
        DiagnosticsReport.Kv("host_arch", info?.ProcessArch),
        DiagnosticsReport.Kv("process_arch", TelemetryArch.Name(RuntimeInformation.ProcessArchitecture)),
        DiagnosticsReport.Kv("os_arch", TelemetryArch.Name(RuntimeInformation.OSArchitecture)),
        DiagnosticsReport.Kv("os_version", OsVersion()),
        DiagnosticsReport.Kv("app_language", Localization.Instance.CodeForCurrent),
        DiagnosticsReport.Kv("tz_offset", now.ToString("zzz", CultureInfo.InvariantCulture)),
        DiagnosticsReport.Kv("generated_utc", now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
        DiagnosticsReport.Kv("elevated", Environment.IsPrivilegedProcess ? "true" : "false"),
        DiagnosticsReport.Kv("host", HostState(readiness)),
        DiagnosticsReport.Kv("diagnostics_sharing", DiagnosticsPreference.Enabled ? "on" : "off"),
    };

    /// <summary>
    /// Ready maps to ready, NotReady adds its reason's wire name, and any other value, null
    /// included, reports host_not_running.
    /// </summary>
    private static string HostState(HostReadiness readiness) => readiness switch
    {
        HostReadiness.Ready => "ready",
        HostReadiness.NotReady n => "not_ready reason=" + ReasonName(n.Reason),
        _ => "host_not_running",
    };

    /// Wire names for the host reasons: stable, metric-safe ids, not the enum spelling.
    private static string ReasonName(HostNotReadyReason reason) => reason switch
    {
        HostNotReadyReason.Preparing => "preparing",
        HostNotReadyReason.CrashLoop => "crash_loop",
        HostNotReadyReason.HostMissing => "host_missing",
        HostNotReadyReason.TakenOver => "taken_over",
        HostNotReadyReason.Incompatible => "incompatible",
        HostNotReadyReason.ShuttingDown => "shutting_down",
        HostNotReadyReason.ServiceMissing => "service_missing",
        HostNotReadyReason.ServiceStopped => "service_stopped",
        HostNotReadyReason.ServiceCannotStart => "service_cannot_start",
        HostNotReadyReason.PipeUntrusted => "pipe_untrusted",
        HostNotReadyReason.OtherSession => "other_session",
        HostNotReadyReason.UiUntrusted => "ui_untrusted",
        _ => "other",
    };

    /// <summary>
    /// The non-service form reads the rotated host logs under the app log directory. The service
    /// form reads service.log and service-old.log from the common application data folder. Because
    /// IsService returns true, the service branch is the one taken.
    /// </summary>
    private static List<string> HostLogPaths()
    {
        if (!HostFormChoice.IsService)
        {
            return Paths("host");
        }
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JalneZa", "Host", "logs");
        return new List<string> { Path.Combine(dir, "service.log"), Path.Combine(dir, "service-old.log") };
    }

    private static List<string> Paths(string name)
    {
        // The 16 MiB size (16L << 20) is passed to the rotation helper; only its path mapping is
        // used here.
        var rotation = new LogFiles(AppLog.Dir, 16L << 20);
        var paths = new List<string>();
        // Generations 0 through 3 inclusive, so four candidate paths per name, in generation
        // order.
        for (int g = 0; g <= 3; g++)
        {
            paths.Add(rotation.PathOf(name, g));
        }
        return paths;
    }

    private static string OsVersion()
    {
        var v = Environment.OSVersion.Version;
        // The update build revision is appended when readable, so a revision of 123 yields a
        // four-part version ending in .123; otherwise the three-part version is used.
        if (ReadUbr() is { } ubr)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Windows {v.Major}.{v.Minor}.{v.Build}.{ubr}");
        }
        return string.Create(CultureInfo.InvariantCulture, $"Windows {v.Major}.{v.Minor}.{v.Build}");
    }

    private static int? ReadUbr()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cv = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // The 64-bit registry view is opened explicitly. A missing key or a non-integer value
            // yields null, as do the access and IO errors caught below.
            return cv?.GetValue("UBR") is int ubr ? ubr : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// Returns (ON?, PAC configured?) or unknowns when the registry key is absent or unreadable.
    private static (bool? ProxyOn, bool? Pac) ReadProxy()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            if (k is null)
            {
                return (null, null);
            }
            // ProxyEnable counts only as an integer: 0 is off, any other number is on, and an
            // absent or differently typed value is unknown. Pac is true only for a non-empty
            // string, so a missing value reads as false, not unknown.
            var on = k.GetValue("ProxyEnable") is int n ? n != 0 : (bool?)null;
            var pac = k.GetValue("AutoConfigURL") as string;
            return (on, pac is { Length: > 0 });
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return (null, null);
        }
    }

    private static List<string> Account()
    {
        var auth = AuthStore.Instance;
        var lines = new List<string> { "signed_in: " + (auth.IsSignedIn ? "true" : "false") };
        if (auth.AccountId > 0)
        {
            lines.Add("account_id: " + auth.AccountId.ToString(CultureInfo.InvariantCulture));
        }
        var sub = SubscriptionStore.Instance.Subscription;
        // Without a subscription only plan: none is written; expiry and grace appear only
        // alongside a plan.
        if (sub is null)
        {
            lines.Add("plan: none");
        }
        else
        {
            lines.Add(DiagnosticsReport.Kv("plan", sub.PlanType));
            lines.Add("expires_at: " + sub.ExpiresAt.ToString(CultureInfo.InvariantCulture));
            lines.Add("grace: " + (SubscriptionStore.Instance.IsGrace ? "true" : "false"));
        }
        return lines;
    }

    /// <summary>
    /// Stored routing mode and country strings are parsed and then rewritten in wire form, so the
    /// report shows the normalised value rather than the raw setting.
    /// </summary>
    private static List<string> Settings() => new()
    {
        "routing_mode: " + RoutingSettings.Wire(RoutingSettings.ParseMode(AppSettings.GetString("ns.routingMode"))),
        "routing_region: " + RoutingSettings.Wire(RoutingSettings.ParseCountry(AppSettings.GetString("ns.routingCountry"))),
        DiagnosticsReport.Kv("auto_switch", null),
        DiagnosticsReport.Kv("auto_connect", null),
    };

    /// Connections and routing run through the light redactor.
    private static IReadOnlyList<string> Light(DiagnosticsRedactor light, IReadOnlyList<string> lines)
    {
        // An empty list becomes a single none line, so the section is never blank.
        if (lines.Count == 0)
        {
            return new[] { "none" };
        }
        var out_ = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            out_.Add(light.Redact(line));
        }
        return out_;
    }
}
