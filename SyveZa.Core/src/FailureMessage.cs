using System;

namespace SyveZa.Core;

/// <summary>
/// Locus-keyed UI copy policy: maps a catalog entry to the strings key shown
/// to the user.
/// </summary>
public static class FailureMessage
{
    /// <summary>The one <c>Remote</c> entry routed apart: bad credentials join the auth_rejected
    /// copy family, while every other remote refusal takes the shared hint wording.</summary>
    private const string AuthRejectedId = "auth_rejected";

    /// <summary>
    /// StringsSpec keys for <paramref name="entry"/>'s locus: Local splits at
    /// code -40 (a code of -40 or below is a failure internal to the client
    /// app or Engine; any other code is a local system state the user
    /// corrects), Remote at auth_rejected, Unknown takes the shared hint
    /// wording.
    /// </summary>
    public static string For(FailureEntry entry)
    {
        // A null entry throws here, before locus routing, rather than falling into the default
        // arm.
        ArgumentNullException.ThrowIfNull(entry);
        // Worked split: tun_fd (-20) and every code-0 Host or UI row map to
        // connect.fail.local.system. config_parse (-40) and config_unsupported (-41) map to
        // ourbug. The -99 unknown row is Unknown locus, so the code threshold never applies to it.
        return entry.Locus switch
        {
            FailureLocus.Local => entry.Code <= -40 ? "connect.fail.ourbug" : "connect.fail.local.system",
            FailureLocus.Remote => string.Equals(entry.Id, AuthRejectedId, StringComparison.Ordinal)
                ? "connect.fail.auth_rejected"
                : "connect.fail.hint",
            FailureLocus.Unknown => "connect.fail.hint",
            _ => throw new ArgumentOutOfRangeException(nameof(entry)),
        };
    }
}
