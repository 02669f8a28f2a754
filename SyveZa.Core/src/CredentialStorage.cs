using System.Buffers;
using System.Globalization;

namespace SyveZa.Core;

/// The stored credential state. Every UUID the lifecycle compares gets an
/// ordinal string compare.
/// Equality is the compiler's member-wise record equality, so spelling the
/// operator out would only invert into its own generated counterpart.
public sealed record CredentialRecord(
    string SessionToken,
    long AccountId,
    string Email,
    string? UserUuid,
    string? Hy2KeyWrapped,
    long? CredOwner,
    long? SignedInAt)
{
    /// A user UUID is present and the pair is bound to this account, so an
    /// account switch cannot reuse another account's wrapped secret.
    public bool HasUsableCredentials =>
        !string.IsNullOrEmpty(UserUuid)
        && CredOwner == AccountId;

    /// <summary>
    /// An empty argument never matches, even against an empty stored token.
    /// </summary>
    public bool IsSession(string sessionToken) =>
        !string.IsNullOrEmpty(sessionToken) && string.Equals(sessionToken, SessionToken, StringComparison.Ordinal);

    /// Publish and durable write share this one value. A pair bound to
    /// another account is cleared with the fresh identity it was not issued
    /// for; the same account carries its pair over unchanged.
    public static CredentialRecord SignedIn(
        CredentialRecord? previous,
        string sessionToken,
        long accountId,
        string email,
        long signedInAt)
    {
        ArgumentNullException.ThrowIfNull(sessionToken);
        ArgumentNullException.ThrowIfNull(email);
        // A null previous record or a pair with no owner never matches, so the pair is dropped.
        // With owner 42, signing in as 42 keeps the pair and signing in as 7 clears it.
        bool samePair = previous?.CredOwner == accountId;
        return new CredentialRecord(
            sessionToken,
            accountId,
            email,
            samePair ? previous!.UserUuid : null,
            samePair ? previous!.Hy2KeyWrapped : null,
            samePair ? previous!.CredOwner : null,
            signedInAt);
    }

    /// An empty string in either slot stores as cleared.
    public CredentialRecord WithCredentials(string? userUuid, string? hy2KeyWrapped) =>
        this with
        {
            UserUuid = string.IsNullOrEmpty(userUuid) ? null : userUuid,
            Hy2KeyWrapped = string.IsNullOrEmpty(hy2KeyWrapped) ? null : hy2KeyWrapped,
            CredOwner = AccountId,
        };

    public CredentialRecord WithoutCredentials() =>
        this with { UserUuid = null, Hy2KeyWrapped = null, CredOwner = null };

    /// Redacted: a UUID or token reaching a log entry or a support bundle is
    /// a stolen credential.
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
        $"CredentialRecord {{ session_token len={SessionToken.Length}, " +
        $"account_id set={AccountId != 0}, email len={Email.Length}, " +
        $"user_uuid len={UserUuid?.Length ?? -1}, " +
        $"hy2_key_wrapped len={Hy2KeyWrapped?.Length ?? -1}, " +
        $"cred_owner set={CredOwner is not null}, " +
        $"signed_in_at set={SignedInAt is not null} }}");
}

/// What the seal adapter raises. A PCP communication failure and generic
/// access denial are distinct kinds; Platform classifies the native failure
/// onto these and their stable strings, so the kinds must not drift with the
/// untyped status the native code returns.
public sealed class CredentialVaultException : Exception
{
    /// <summary>
    /// The kind is kept verbatim, as the failure string that store results report.
    /// </summary>
    public CredentialVaultException(string kind)
        : base($"credential vault failed: {kind}") => Kind = kind;

    public string Kind { get; }
}
