namespace SyveZa.Core;

/// <summary>
/// One immutable reading of the pay-state store: the merged state plus the two view flags every
/// renderer needs. Callers hold this as a single value and update atomically, so "state put"
/// cannot be observed without its "refreshing" flag being observed too.
/// </summary>
public readonly record struct PayStoreView(
    PayState State,
    bool LastErrorTransport = false,
    bool IsRefreshing = false);
