/*
 * Checks the auto-route policy's ordering and escape choices on small hand-built server lists that
 * have no health history. Candidates is asked for a dial order under a given Hy2 state.
 * EscapeTarget, called through the Escape helper, is asked where to go after a line fails, under
 * the escapeBack and autoRecover switches.
 */
using SyveZa.Core;
using Xunit;
using static SyveZa.Core.AutoRoutePolicy;

namespace SyveZa.Core.Tests;

public class AutoRouteEscapeTests
{
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly Dictionary<string, NodeHealthRecord> NoHealth = new();

    /// <summary>
    /// Builds a server whose host is its name plus ".test", with 443 for both ports, so a test
    /// needs to give only the name, rail and region.
    /// </summary>
    private static PlanServer S(string name, string rail, string region) => new(name, rail, name + ".test", 443, 443, region);

    [Fact]
    public void BlockedHy2IsTriedAfterEveryOtherRail()
    {
        var target = S("T-R", "reality", "T");
        var servers = new[] { target, S("T-H", "hy2", "T"), S("T-N", "naive", "T") };
        Rail[] rails = [Rail.Hy2, Rail.Reality, Rail.Naive];

        Assert.Equal(["T-R", "T-H", "T-N"], Candidates(target, servers, NoHealth, Hy2State.Unknown, rails, Now).Select(s => s.Name));
        // Marking Hy2 blocked moves T-H from second place to last, behind T-N, while the target
        // stays first.
        Assert.Equal(["T-R", "T-N", "T-H"], Candidates(target, servers, NoHealth, Hy2State.Blocked, rails, Now).Select(s => s.Name));
    }

    [Fact]
    public void FailedHy2EscapesToOwnRegionFirstAndLeavesItOnlyUnderAutoRecover()
    {
        var failed = S("A-H", "hy2", "A");
        var otherRegion = S("B-R", "reality", "B");

        var both = new[] { failed, otherRegion, S("A-R", "reality", "A") };
        Assert.Equal("A-R", Escape(failed, both, escapeBack: false, autoRecover: false)?.Name);

        var noSibling = new[] { failed, otherRegion };
        // With no other line in region A, escape yields nothing unless autoRecover lets it leave
        // the region.
        Assert.Null(Escape(failed, noSibling, escapeBack: false, autoRecover: false));
        Assert.Equal("B-R", Escape(failed, noSibling, escapeBack: false, autoRecover: true)?.Name);
    }

    [Fact]
    public void FailedRealityGoesBackToHy2OnlyWithEscapeBack()
    {
        var failed = S("A-R", "reality", "A");
        var servers = new[] { failed, S("A-H", "hy2", "A") };

        Assert.Null(Escape(failed, servers, escapeBack: false, autoRecover: false));
        Assert.Equal("A-H", Escape(failed, servers, escapeBack: true, autoRecover: false)?.Name);
    }

    /// <summary>
    /// Holds every other input constant: no health records, the Windows auto rails, no randomness,
    /// and skipping of fresh stale access turned off.
    /// </summary>
    private static PlanServer? Escape(PlanServer failed, PlanServer[] servers, bool escapeBack, bool autoRecover) =>
        EscapeTarget(failed, selectable: servers, health: NoHealth, autoRails: WindowsAutoRails, now: Now,
            skipFreshAccessStale: false, escapeBack: escapeBack, random: null, autoRecoverRules: autoRecover);
}
