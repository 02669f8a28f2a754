/*
 * Maps the exit facts of two directly launched process families onto follow-up verdicts with no
 * side effects. ForCleanup turns an exit code and a timeout flag into a CleanupVerdict, and
 * ForStdio turns an exit code, the pipe's origin and whether hello-ok was seen into a
 * StdioVerdict. Each matches a few specific codes and falls back to a default arm for the rest.
 * Hex formats a code for display.
 */
using System.Globalization;

namespace SyveZa.Core;

/// <summary>
/// Pure mapping from host exit facts to follow-up policy, for the two
/// process families launched directly: cleanup and stdio.
/// </summary>
public static class HostExitPolicy
{
    /// <summary>
    /// A cleanup process's exit code. A timeout or any code outside the
    /// known ones proceeds without logging failed items.
    /// </summary>
    public static CleanupVerdict ForCleanup(int exitCode, bool timedOut) =>
        timedOut
            ? new CleanupVerdict(CleanupNext.Proceed, false, null)
            : exitCode switch
            {
                19971
                    => new CleanupVerdict(CleanupNext.Proceed, true, null),
                19969
                    => new CleanupVerdict(CleanupNext.RunAgain, false, null),
                19972
                    => new CleanupVerdict(CleanupNext.RunAgain, false,
                        HostIncidentKind.CleanupPanicked),
                19970
                    => new CleanupVerdict(CleanupNext.KillStaleThenRunAgain, false, null),
                _ => new CleanupVerdict(CleanupNext.Proceed, false, null),
            };

    /// <summary>
    /// A stdio host's exit code, with the origin its pipe carried.
    /// </summary>
    public static StdioVerdict ForStdio(int exitCode, StdioOrigin origin, bool helloOkSeen)
    {
        // During shutdown or session end the follow-up is always Stop; cleanup first is asked only
        // for a nonzero code, and only 19972 records an incident.
        if (origin is StdioOrigin.Shutdown or StdioOrigin.SessionEnding)
        {
            return new StdioVerdict(
                HostLossKind.Shutdown,
                exitCode != 0,
                StdioFollowUp.Stop,
                exitCode == 19972 ? HostIncidentKind.HostPanicked : null);
        }

        // Outside shutdown, only a Recycle origin counts as Recycled, so a clean exit 0 restarts
        // after a recycle but reads as TakenOver with follow-up Down otherwise.
        var cleanUnlessFailure = origin == StdioOrigin.Recycle;
        var loss = cleanUnlessFailure ? HostLossKind.Recycled : HostLossKind.Unexpected;
        // Code 19970 with hello-ok already seen skips its own arm and lands in the crash default;
        // code 2 is the only arm that neither cleans up first nor restarts.
        return exitCode switch
        {
            0 => cleanUnlessFailure
                ? new StdioVerdict(HostLossKind.Recycled, false, StdioFollowUp.Restart, null)
                : new StdioVerdict(HostLossKind.TakenOver, false, StdioFollowUp.Down, null),
            19969
                => new StdioVerdict(loss, true, StdioFollowUp.Restart, null),
            19972
                => new StdioVerdict(loss, true, StdioFollowUp.Restart,
                    HostIncidentKind.HostPanicked),
            19970 when !helloOkSeen
                => new StdioVerdict(loss, true, StdioFollowUp.KillStaleThenRestart, null),
            1
                => new StdioVerdict(loss, true, StdioFollowUp.Restart,
                    HostIncidentKind.HostOutputFailed),
            2
                => new StdioVerdict(loss, false, StdioFollowUp.Incompatible,
                    HostIncidentKind.HostUsageError),
            _ => new StdioVerdict(loss, true, StdioFollowUp.Restart, HostIncidentKind.HostCrashed),
        };
    }

    /// <summary>
    /// The uint cast prints negative codes by their bits, so -1 becomes 0xFFFFFFFF, and X8 pads 1
    /// to 0x00000001.
    /// </summary>
    public static string Hex(int exitCode) =>
        "0x" + ((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);
}

public sealed record CleanupVerdict(
    CleanupNext Next,
    bool LogFailedItems,
    HostIncidentKind? Incident);

public sealed record StdioVerdict(
    HostLossKind Loss,
    bool CleanupFirst,
    StdioFollowUp FollowUp,
    HostIncidentKind? Incident);
