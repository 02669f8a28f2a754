/*
 * Forwards host supervisor output into delegates supplied by the caller. Host stderr lines go to
 * the host log, and notes and incident summaries go to the app log. Each incident also goes to
 * capture, with tags built from the redacted detail and the current host info. Every delegate call
 * is wrapped in Safe, so an exception from any sink is swallowed rather than reaching the
 * supervisor.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using SyveZa.Core;
using SyveZa.Services;

namespace SyveZa.Services;

/// Wires the host supervisor's diagnostics into the app log and capture.
public sealed class AppHostLogSink : IHostLogSink, IHostIncidentSink
{
    private readonly Action<string> _appLine;
    private readonly Action<string> _hostLine;
    private readonly Action<string, IReadOnlyDictionary<string, string>> _capture;
    private readonly Func<HostInfo?> _hostInfo;

    public AppHostLogSink(
        Action<string> appLine,
        Action<string> hostLine,
        Action<string, IReadOnlyDictionary<string, string>> capture,
        Func<HostInfo?> hostInfo)
    {
        _appLine = appLine ?? throw new ArgumentNullException(nameof(appLine));
        _hostLine = hostLine ?? throw new ArgumentNullException(nameof(hostLine));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _hostInfo = hostInfo ?? throw new ArgumentNullException(nameof(hostInfo));
    }

    public void HostStderr(long instance, string line)
    {
        // Instance 0 is labelled as cleanup; any other id is printed in invariant digits, so
        // instance 42 gives "[42] ".
        var prefix = instance == 0 ? "[cleanup] " : "[" + instance.ToString(CultureInfo.InvariantCulture) + "] ";
        Safe(() => _hostLine(prefix + (line ?? string.Empty)));
    }

    public void Note(string line) => Safe(() => _appLine("host-supervisor: " + (line ?? string.Empty)));

    public void Report(HostIncidentKind kind, string detail)
    {
        var clean = AppLog.Redact(detail ?? string.Empty, true);
        var name = HostLogText.IncidentName(kind);

        HostInfo? live = null;
        // A failing host-info lookup leaves live null, so the incident is still tagged and
        // reported.
        try { live = _hostInfo(); } catch { }

        var tags = HostLogText.IncidentTags(
            kind, clean, live,
            TelemetryArch.Name(RuntimeInformation.ProcessArchitecture),
            TelemetryArch.Name(RuntimeInformation.OSArchitecture),
            Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture));

        // The detail was redacted with the strict flag before the log line and capture both use
        // it.
        Safe(() => _appLine("host-supervisor: incident " + name + ": " + clean));
        // The surfaced detail rides capture as a plain message.
        Safe(() => _capture("host incident " + name + ": " + clean, tags));
    }

    private static void Safe(Action a)
    {
        try { a(); } catch { }
    }
}
