using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace SyveZa.Core;

/// Why a load landed where it did. v1 migration outcomes stay distinct from
/// a clean read.
public enum CredentialLoadKind
{
    Missing,
    Loaded,
    V1Migrated,
    V1MigrateWriteFailed,
    V1EmptyToken,
    Unreadable,
    VaultFailed,
}

/// Result of a load, with the vault's failure kind when the read failed.
public readonly record struct CredentialLoadResult(
    CredentialLoadKind Kind,
    string? VaultFailureKind);

public enum CredentialWriteStatus
{
    Written,
    WriteFailed,
    /// The request's session was not the stored one when it landed.
    NotCurrentSession,
    /// The same credential state was already stored; no write was attempted.
    Unchanged,
}

/// Result of a write. Failure is a returned state, never a thrown exception.
public readonly record struct CredentialWriteResult(
    CredentialWriteStatus Status,
    string? FailureKind)
{
    /// False only when the request's session changed in flight and the
    /// refresh result was dropped rather than applied.
    public bool Applied => Status != CredentialWriteStatus.NotCurrentSession;
}

/// The one home of all credential state: one record, one published
/// value read without a lock, every mutation serialized under one gate with a
/// vault write that reports its failure kind. `System.Threading.Lock` with an
/// explicit `Scope` is the analyzer-blessed equivalent of Swift's `OSAllocatedUnfairLock`.
public sealed class CredentialStore
{
    private readonly ICredentialVault _vault;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Written only through Set under the gate. Readers use Current without locking.
    /// </summary>
    private CredentialRecord? _current;
    private readonly Lock _gate = new();

    public CredentialStore(ICredentialVault vault, Func<DateTimeOffset> utcNow)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(utcNow);
        _vault = vault;
        _utcNow = utcNow;
    }

    /// The last published credential state. Not locked, so a caller on the
    /// request path never waits behind a vault write.
    public CredentialRecord? Current => Volatile.Read(ref _current);

    /// Reads and publishes the stored record, migrating a v1 blob forward.
    /// A vault failure publishes signed-out so a credential read while the
    /// vault reported failure cannot authenticate.
    public CredentialLoadResult Load()
    {
        using (_gate.EnterScope())
        {
            byte[]? stored;
            try
            {
                // A null read is treated as no stored item.
                stored = _vault.Read();
            }
            catch (CredentialVaultException ex)
            {
                // Only the vault's own exception is caught here, and any other exception
                // propagates.
                Set(null);
                return new CredentialLoadResult(
                    CredentialLoadKind.VaultFailed, ex.Kind);
            }

            if (stored is null)
            {
                Set(null);
                return Result(CredentialLoadKind.Missing);
            }
            // The finally zeroes the vault's bytes on every return path, including after the
            // migration write.
            try
            {
                CredentialRecord? record;
                // v2 is JSON.
                if (stored.Length > 0 && stored[0] == (byte)'{')
                {
                    record = CredentialCodec.DecodeV2(stored);
                    // A corrupt v2 blob publishes signed-out, but the sealed item itself is kept.
                    Set(record);
                    return Result(
                        record is null
                            ? CredentialLoadKind.Unreadable
                            : CredentialLoadKind.Loaded);
                }

                // A `|` payload is ASCII, so strict UTF-8 agrees byte for byte
                // with Swift's lenient decode wherever a v1 record can sit.
                string legacy;
                try
                {
                    legacy = new UTF8Encoding(false, true).GetString(stored);
                }
                catch (ArgumentException)
                {
                    // DecoderFallbackException derives from ArgumentException, so invalid byte
                    // sequences land here.
                    Set(null);
                    return Result(CredentialLoadKind.Unreadable);
                }
                record = CredentialCodec.DecodeV1(legacy);
                if (record is null)
                {
                    Set(null);
                    if (CredentialCodec.IsV1EmptyToken(legacy))
                    {
                        // Only this case removes the sealed item. Other unreadable blobs stay in
                        // place.
                        _vault.Delete();
                        return Result(CredentialLoadKind.V1EmptyToken);
                    }
                    return Result(CredentialLoadKind.Unreadable);
                }

                // Published before the v2 write. If the write fails, the session still works in
                // memory and the v1 blob remains, so the next Load migrates again.
                Set(record);
                var failure = TryWrite(record);
                return failure is null
                    ? Result(CredentialLoadKind.V1Migrated)
                    : new CredentialLoadResult(
                        CredentialLoadKind.V1MigrateWriteFailed, failure);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(stored);
            }
        }
    }

    /// Publishes and writes a fresh sign-in. The device ownership pair
    /// carries over only when the stored record already belongs to this
    /// account; another account's cached pair is cleared with the write.
    public CredentialWriteResult SignIn(
        string sessionToken, long accountId, string email)
    {
        using (_gate.EnterScope())
        {
            // The sign-in time comes from the injected clock, in Unix seconds.
            var next = CredentialRecord.SignedIn(
                _current, sessionToken, accountId, email, _utcNow().ToUnixTimeSeconds());
            // Published even when the vault write then fails, so a WriteFailed result arrives with
            // the new session already current.
            Set(next);
            return Written(TryWrite(next));
        }
    }

    /// Clears the published state and the sealed item.
    public void SignOut()
    {
        using (_gate.EnterScope())
        {
            // Cleared before the delete, so a delete that throws still leaves signed-out in
            // memory.
            Set(null);
            _vault.Delete();
        }
    }

    /// Conditional write: Applied is false, with nothing written, when
    /// the stored session is no longer the request's. An effectively equal
    /// target skips the write.
    public CredentialWriteResult TryStoreCredentials(
        string sessionTokenAtRequest, string? userUuid, string? hy2KeyWrapped)
    {
        using (_gate.EnterScope())
        {
            var current = _current;
            // A response for an earlier session, landing after sign-out or a new sign-in, is
            // dropped here. An empty request token never matches.
            if (current is null || !current.IsSession(sessionTokenAtRequest))
            {
                return new CredentialWriteResult(
                    CredentialWriteStatus.NotCurrentSession, null);
            }
            return Replace(current, current.WithCredentials(userUuid, hy2KeyWrapped));
        }
    }

    /// Conditional pair clear. Called after an ownership mismatch or a
    /// reactive 401 that must not let the next request reuse the pair.
    public CredentialWriteResult TryClearCredentials(string sessionTokenAtRequest)
    {
        using (_gate.EnterScope())
        {
            var current = _current;
            if (current is null || !current.IsSession(sessionTokenAtRequest))
            {
                return new CredentialWriteResult(
                    CredentialWriteStatus.NotCurrentSession, null);
            }
            return Replace(current, current.WithoutCredentials());
        }
    }

    /// Residency: a snapshot with no owner is pre-1.10 cache and is
    /// owned by whoever is signed in now.
    public static bool SnapshotBelongsTo(long? snapshotOwner, long currentAccount) =>
        snapshotOwner is null || snapshotOwner.Value == currentAccount;

    /// A snapshot fetched under different caps is replaced.
    public static bool SnapshotNeedsRefresh(string? snapshotCaps, string currentCaps) =>
        !string.Equals(snapshotCaps, currentCaps, StringComparison.Ordinal);

    private static CredentialLoadResult Result(CredentialLoadKind kind) =>
        new(kind, null);

    private static CredentialWriteResult Written(string? failureKind) =>
        failureKind is null
            ? new CredentialWriteResult(CredentialWriteStatus.Written, null)
            : new CredentialWriteResult(CredentialWriteStatus.WriteFailed, failureKind);

    private CredentialWriteResult Replace(
        CredentialRecord current, CredentialRecord next)
    {
        // Member-wise record equality with ordinal strings, so storing the same pair twice skips
        // the vault write.
        if (next == current)
        {
            return new CredentialWriteResult(CredentialWriteStatus.Unchanged, null);
        }
        // Published before the write, so WriteFailed still counts as Applied.
        Set(next);
        return Written(TryWrite(next));
    }

    private void Set(CredentialRecord? record) => Volatile.Write(ref _current, record);

    private string? TryWrite(CredentialRecord record)
    {
        // Encoded outside the try, so an encode exception propagates rather than becoming a
        // failure kind.
        byte[] bytes = CredentialCodec.EncodeV2(record);
        try
        {
            _vault.Write(bytes);
            return null;
        }
        catch (CredentialVaultException ex)
        {
            return ex.Kind;
        }
        finally
        {
            // Zeroed whether or not the vault accepted the write.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
