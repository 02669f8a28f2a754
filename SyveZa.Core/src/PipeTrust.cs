/*
 * Judges a pipe server as trusted only when LocalSystem owns the pipe and its process id matches
 * the one the service control manager reports.
 */
using System;

namespace SyveZa.Core;

public readonly record struct ScmRecheck(bool Running, uint ProcessId);

public static class PipeTrust
{
    public const string LocalSystemSid = "S-1-5-18";

    public static PipeTrustVerdict Judge(
        string? ownerSid,
        uint serverProcessId,
        uint scmProcessId,
        ScmRecheck? recheck)
    {
        if (!string.Equals(ownerSid, LocalSystemSid, StringComparison.Ordinal) ||
            serverProcessId == 0)
        {
            return PipeTrustVerdict.Untrusted;
        }

        if (serverProcessId == scmProcessId)
        {
            return PipeTrustVerdict.Trusted;
        }

        // Without a fresh reading from the service control manager, a mismatch is not final, so
        // RecheckScm asks for one. For example, server 4120 with a recheck of (true, 4120) gives
        // Trusted.
        if (recheck is null)
        {
            return PipeTrustVerdict.RecheckScm;
        }

        var scm = recheck.Value;
        if (!scm.Running)
        {
            return PipeTrustVerdict.ScmUnavailable;
        }

        return serverProcessId == scm.ProcessId
            ? PipeTrustVerdict.Trusted
            : PipeTrustVerdict.Untrusted;
    }
}
