using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// Log and capture text for the host supervisor, shared by the core and the app's log sink.
/// Only facts the host reported in fixed fields are written; no free text from the host beyond
/// the incident detail the caller has already redacted.
/// </summary>
public static class HostLogText
{
    /// <summary>Sentry-style tag values are cut to this many characters.</summary>
    private const int TagValueMax = 200;

    /// <summary>一次 --cleanup 的结果一行: 第几次、超时或退出码, 有报告时带报告的定型字段。</summary>
    public static string Cleanup(int cleanupRuns, int exitCode, bool timedOut, CleanupReport? report)
    {
        var text = timedOut
            ? string.Create(CultureInfo.InvariantCulture, $"--cleanup 第 {cleanupRuns} 次: 超时")
            : string.Create(CultureInfo.InvariantCulture, $"--cleanup 第 {cleanupRuns} 次: 退出 {HostExitPolicy.Hex(exitCode)}");
        if (report is null) return text + ", 没有报告";
        // The report's own detail texts are left out; only typed fields and counts are logged.
        text += string.Create(CultureInfo.InvariantCulture,
            $", ok={report.CleanupOk} ms={report.CleanupMs} removed={report.Removed.Count} failed={report.Failed.Count} busy={report.Busy}");
        if (report.StateStatus is { } status) text += " state=" + status;
        if (report.MovedAside) text += " moved_aside";
        return text;
    }

    /// <summary>宿主就绪一行: 实例、协议版本、各组件版本与架构、适配器、清掉的残留。</summary>
    public static string Ready(HostInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        return string.Create(CultureInfo.InvariantCulture,
            $"宿主实例 {info.Instance} 就绪: v={info.V} host={info.HostVersion} engine={info.EngineBuildId} " +
            $"os_arch={info.OsArch} process_arch={info.ProcessArch} wintun={info.WintunVersion} adapter={info.Adapter} " +
            $"cleaned=[{string.Join(",", info.Cleaned)}]");
    }

    /// <summary>
    /// The incident's wire name. An undefined value throws rather than producing a name.
    /// </summary>
    public static string IncidentName(HostIncidentKind kind) => kind switch
    {
        HostIncidentKind.CleanupPanicked => "cleanup_panicked",
        HostIncidentKind.HostPanicked => "host_panicked",
        HostIncidentKind.HostOutputFailed => "host_output_failed",
        HostIncidentKind.HostUsageError => "host_usage_error",
        HostIncidentKind.HostCrashed => "host_crashed",
        HostIncidentKind.HostMissing => "host_missing",
        HostIncidentKind.ProtocolMismatch => "protocol_mismatch",
        HostIncidentKind.PipeUntrusted => "pipe_untrusted",
        HostIncidentKind.ServiceCannotStart => "service_cannot_start",
        HostIncidentKind.UiUntrusted => "ui_untrusted",
        HostIncidentKind.PipeProtocolViolation => "pipe_protocol_violation",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Capture tags for one incident: its name, the redacted detail, this process and OS, and the
    /// live host's versions when one is known. Values are single-line and at most 200 characters.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IncidentTags(HostIncidentKind kind, string detail,
        HostInfo? live, string processArch, string osArch, string osBuild)
    {
        var tags = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["host_incident"] = IncidentName(kind),
            ["detail"] = TagValue(detail),
            ["process_arch"] = TagValue(processArch),
            ["os_arch"] = TagValue(osArch),
            ["os_build"] = TagValue(osBuild),
        };
        // Without a live host the host keys are left out rather than written empty.
        if (live is not null)
        {
            tags["host_version"] = TagValue(live.HostVersion);
            tags["engine_build"] = TagValue(live.EngineBuildId);
            tags["host_arch"] = TagValue(live.ProcessArch);
            tags["wintun"] = TagValue(live.WintunVersion);
        }
        return tags;
    }

    private static string TagValue(string? value)
    {
        var flat = (value ?? string.Empty).ReplaceLineEndings(" ");
        return flat.Length <= TagValueMax ? flat : flat[..TagValueMax];
    }
}
