namespace SyveZa.Core;

/// <summary>
/// The credential refresh run after an hy2 auth rejection: the subscription (which carries the
/// wrapped key) and the server-clock estimate are refreshed together, since a skewed clock spoils
/// the signed fields as surely as a stale key. The refresh counts only when the subscription
/// refresh reached the server and a wrapped key is present afterwards.
/// </summary>
public sealed class CredentialRefreshFlow : ICredentialRefresher
{
    private readonly Func<CancellationToken, Task<bool>> refreshSubscription;
    private readonly Func<CancellationToken, Task> refreshClock;
    private readonly Func<bool> hasHy2KeyWrapped;

    public CredentialRefreshFlow(Func<CancellationToken, Task<bool>> refreshSubscription,
        Func<CancellationToken, Task> refreshClock, Func<bool> hasHy2KeyWrapped)
    {
        this.refreshSubscription = refreshSubscription ?? throw new ArgumentNullException(nameof(refreshSubscription));
        this.refreshClock = refreshClock ?? throw new ArgumentNullException(nameof(refreshClock));
        this.hasHy2KeyWrapped = hasHy2KeyWrapped ?? throw new ArgumentNullException(nameof(hasHy2KeyWrapped));
    }

    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        // Both run at once. A failed clock refresh never fails the credential refresh; a failed
        // subscription refresh propagates to the caller.
        var clock = RefreshClockAsync(ct);
        var reached = await refreshSubscription(ct).ConfigureAwait(false);
        await clock.ConfigureAwait(false);
        // The key is read after both, so a refresh that removed it reports false.
        return reached && hasHy2KeyWrapped();
    }

    private async Task RefreshClockAsync(CancellationToken ct)
    {
        try { await refreshClock(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { }
    }
}
