using System.Globalization;

namespace SyveZa.Core;

// Splits "the host went away" into the two halves this codebase can tell apart reliably, per
// NetworkExtension-Lifecycle.md ("How an abnormal exit is classified and reported") and the gob's
// SyveZaUpdate.ExitDiag on the accepted event. "We asked for the stop" and "the engine process
// vanished" are not the same fact: the first is a tunnel transition like any other, the second means
// the engine's own recovery did not run. Only "crashed" reaches this code; an acknowledged stop, a
// start timeout and a recoverable fault are reported by the engine's own UpdateEvents.
public static class TunnelExit
{
    public const string LostAfterConnect = "lost_after_connect";
    public const string DiedConnecting = "died_connecting";
    public const string DiedStopping = "died_stopping";

    // The one closed-taxonomy domain a host exit maps onto. Everything natively observable about a
    // vanished engine is host_exit#<code>. A CLI-only stage is never invented for a host that has
    // none, so there is no other engine-side domain.
    public const string HostExitDomain = "host_exit";

    // The exit code is the only panic signal available here: 19972 is the engine's panic exit.
    public static Dictionary<string, object?>? Metadata(
        HostLossKind loss,
        int exitCode,
        string exitKind,
        string? attemptId,
        string? proto,
        DateTimeOffset? startedAt,
        DateTimeOffset? connectedAt,
        HostInfo? host,
        string? currentBuild)
    {
        // Checked before the loss kind, so a null exitKind throws even for a loss that is not a
        // crash.
        ArgumentNullException.ThrowIfNull(exitKind);
        if (loss != HostLossKind.Crashed)
        {
            return null;
        }
        // Confidence is stated once, here, so a reader can tell diagnosed facts from inferred ones.
        // A panic or a known exit stage is high; an unexplained loss after connecting is low and
        // says exactly that.
        bool panic = exitCode == 19972;
        (string cause, string conf) = (exitKind, panic) switch
        {
            // Gone after connecting without anything recognisable: the cause is unknown.
            (LostAfterConnect, false) => ("unknown", "low"),
            // A recognised panic exit code, not an assumption.
            (LostAfterConnect, true) => ("engine_panic", "high"),
            (DiedConnecting, _) => (DiedConnecting, "high"),
            (DiedStopping, _) => (DiedStopping, "high"),
            _ => throw new ArgumentOutOfRangeException(nameof(exitKind), exitKind, "不认得的退出阶段"),
        };
        // These seven keys are always present; the rest appear only when their inputs do. ne_err
        // embeds the code in invariant digits, so exit -1 gives "host_exit#-1".
        Dictionary<string, object?> decisive = new(StringComparer.Ordinal)
        {
            ["kind"] = exitKind,
            ["cause"] = cause,
            ["conf"] = conf,
            ["src"] = "host_lost",
            ["panic"] = panic ? 1 : 0,
            ["sentry"] = 0,
            ["ne_err"] = "host_exit#" + exitCode.ToString(CultureInfo.InvariantCulture),
        };
        if (attemptId != null)
        {
            decisive["attempt"] = attemptId;
        }
        if (proto != null)
        {
            decisive["proto"] = proto;
        }
        if (currentBuild != null)
        {
            decisive["cur_build"] = currentBuild;
        }
        // A null host leaves out both build and eb.
        if (host != null)
        {
            // The build numbers and the stable engine-binary id ride with the facts that came with
            // them, so a part replay (telemetry-reporting.md §"Replay") reconstructs the same
            // first-class columns a fresh host_info carries, rather than having to remember which
            // host a given attempt belonged to.
            decisive["build"] = host.HostVersion;
            decisive["eb"] = host.EngineBuildId;
        }
        if (startedAt is { } start)
        {
            // Seconds with a millisecond fraction: 123456 ms becomes 123.456.
            decisive["started_at"] = start.ToUnixTimeMilliseconds() / 1000.0;
        }
        if (connectedAt is { } reached)
        {
            decisive["connected_at"] = reached.ToUnixTimeMilliseconds() / 1000.0;
            // Set only when both times exist and the connect did not precede the start. A gap of
            // 1234.5 ms rounds away from zero to 1235.
            if (startedAt is { } begin && reached >= begin)
            {
                decisive["connect_ms"] = (long)Math.Round((reached - begin).TotalMilliseconds, MidpointRounding.AwayFromZero);
            }
        }
        return decisive;
    }

    /// <summary>
    /// Every key Metadata can emit, in a fixed order. A new key added there belongs here too.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
        Array.AsReadOnly(["kind", "cause", "conf", "src", "attempt", "build", "cur_build", "eb", "proto", "started_at", "connected_at", "connect_ms", "panic", "sentry", "ne_err"]);
}
