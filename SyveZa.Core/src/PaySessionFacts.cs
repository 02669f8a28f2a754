namespace SyveZa.Core;

/// <summary>
/// The facts a browser session snapshots before it touches the network and re-checks at every
/// step afterwards. Pure so the predicate is tested sharply; the owning controller snapshots
/// whether the account's token is current, its signing-out flag and the host's exiting flag,
/// and hands them over here.
/// </summary>
public readonly record struct PaySessionFacts(
    bool TokenCurrent,
    bool SigningOut,
    bool Exiting)
{
    /// <summary>True while the session may finalise its outcome.</summary>
    public bool Ok => TokenCurrent && !SigningOut && !Exiting;
}
