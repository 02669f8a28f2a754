/*
 * Checks that a credential refresh counts as done only when a wrapped key is present. It also
 * checks that the clock refresh, attempted on both calls, can throw without failing the refresh.
 */
using SyveZa.Core;
using Xunit;

namespace SyveZa.Core.Tests;

public class CredentialRefreshFlowTests
{
    [Fact]
    public async Task RefreshCountsOnlyWithAWrappedKeyAndSurvivesAFailedClockRefresh()
    {
        var clockRuns = 0;
        var hasKey = false;
        var flow = new CredentialRefreshFlow(
            _ => Task.FromResult(true),
            _ => { clockRuns++; throw new HttpRequestException("offline"); },
            () => hasKey);

        Assert.False(await flow.RefreshAsync(CancellationToken.None));
        hasKey = true;
        Assert.True(await flow.RefreshAsync(CancellationToken.None));
        Assert.Equal(2, clockRuns);
    }
}
