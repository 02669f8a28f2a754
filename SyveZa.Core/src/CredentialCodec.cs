/*
 * Converts a CredentialRecord to and from the bytes kept in the credential vault. EncodeV2 writes
 * a flat JSON object into a pooled buffer that is zeroed before the pool gets it back, and returns
 * a fresh array that the caller owns. DecodeV2 runs a streaming reader over that JSON and turns
 * any malformed, mistyped or incomplete blob into null instead of an exception. DecodeV1 and
 * IsV1EmptyToken read the older pipe-delimited text form, so a caller can migrate a record by
 * decoding it with DecodeV1 and encoding it again with EncodeV2.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyveZa.Core;

/// Serializes the plaintext credential blob stored behind the OS seal.
public static partial class CredentialCodec
{
    /// Blob format generation this codec reads and writes.
    public const int Version = 2;

    /// v2 JSON keys.
    public const string KeyVersion = "v";
    /// <summary>
    /// EncodeV2 and ReadV2 share each key. Renaming one makes blobs written under the old name skip
    /// that field on read, and for session_token or account_id the whole blob then decodes as null.
    /// </summary>
    public const string KeySessionToken = "session_token";
    public const string KeyAccountId = "account_id";
    public const string KeyEmail = "email";
    public const string KeyUserUuid = "user_uuid";
    public const string KeyHy2KeyWrapped = "hy2_key_wrapped";
    public const string KeyCredOwner = "cred_owner";
    public const string KeySignedInAt = "signed_in_at";

    public static byte[] EncodeV2(CredentialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The JSON holds the session token, so it is built in a pooled buffer that Dispose zeroes,
        // and only the array copied out in the return leaves this method.
        using var body = new PooledBytes(256);
        using var writer = new Utf8JsonWriter(body, default);
        writer.WriteStartObject();
        writer.WriteNumber(KeyVersion, Version);
        writer.WriteString(KeySessionToken, record.SessionToken);
        writer.WriteNumber(KeyAccountId, record.AccountId);
        writer.WriteString(KeyEmail, record.Email);
        // Absent optional fields are written as JSON null, which TryString and TryNumber read back
        // as absent, so nulls round-trip.
        WriteStringOrNull(writer, KeyUserUuid, record.UserUuid);
        WriteStringOrNull(writer, KeyHy2KeyWrapped, record.Hy2KeyWrapped);
        WriteNumberOrNull(writer, KeyCredOwner, record.CredOwner);
        WriteNumberOrNull(writer, KeySignedInAt, record.SignedInAt);
        writer.WriteEndObject();
        // Flush advances body past everything the writer has produced; before it, WrittenSpan may
        // not yet include the pending bytes.
        writer.Flush();
        return body.WrittenSpan.ToArray();
    }

    /// Decodes a v2 blob. Returns null on any corruption; unknown keys are
    /// ignored for forward compatibility.
    public static CredentialRecord? DecodeV2(ReadOnlySpan<byte> plaintext)
    {
        // Exceptions the reader raises on malformed JSON end here as null, the same result ReadV2
        // returns for its own checks, so callers handle one failure shape.
        try
        {
            return ReadV2(plaintext);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    /// Decodes a pre-4.0 `|`-delimited record: session token, numeric
    /// account id, email, and an optional trailing UUID user_uuid. Null on
    /// any shape violation so corruption presents as an expired session
    /// instead of authenticating against a forged account.
    public static CredentialRecord? DecodeV1(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // Splits on every '|', so an email containing '|' spans several parts and is joined again
        // below.
        var parts = plaintext.Split('|');
        if (parts.Length < 3) return null;

        string token = parts[0];
        if (token.Length == 0) return null;

        // NumberStyles.None accepts only digits, so a sign, whitespace, a separator or a value
        // beyond long range rejects the record.
        if (!long.TryParse(
                parts[1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out long userId))
        {
            return null;
        }

        string tail = parts[^1];
        // A last field containing '@' is taken as the email and never as a UUID. For example,
        // "tok|42|x|y@z" gives the email "x|y@z" and no UUID.
        bool tailIsEmail = tail.Contains('@', StringComparison.Ordinal);
        bool hasTail = parts.Length >= 4 && !tailIsEmail;
        // With exactly four parts, any non-email last field is kept as the UUID. With five or
        // more, it is kept only when it is empty or UUID-shaped.
        bool hasUuid = hasTail
            && (parts.Length == 4 || tail.Length == 0 || UuidShape().IsMatch(tail));

        // Whenever a non-email tail exists it is cut from the email, whether or not it was kept as
        // the UUID.
        int payloadEnd = hasTail ? parts.Length - 1 : parts.Length;
        string? userUuid = hasUuid && tail.Length > 0 ? tail : null;
        string joined = string.Join('|', parts, 2, payloadEnd - 2);
        // CredOwner is set to the account id only alongside a UUID, which makes
        // HasUsableCredentials true for a migrated record that carried one. The wrapped key and
        // the sign-in time start as null.
        return new CredentialRecord(token, userId, joined, userUuid, null, userUuid is null ? null : userId, null);
    }

    /// True for a v1 record whose session token is empty. A v2 payload
    /// never starts with `|`.
    public static bool IsV1EmptyToken(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // A leading '|' means an empty first field, which DecodeV1 rejects, so a caller can tell
        // this case apart from other corruption.
        return plaintext.Length > 0 && plaintext[0] == '|';
    }

    private static CredentialRecord? ReadV2(ReadOnlySpan<byte> plaintext)
    {
        // A blob containing comments fails the read, and so does nesting deeper than 16 levels,
        // even inside skipped unknown values.
        var reader = new Utf8JsonReader(plaintext, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 16,
        });
        // The root must be an object; an array or scalar blob decodes as null.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;

        long? version = null;
        long? accountId = null;
        long? credOwner = null;
        long? signedInAt = null;
        string? token = null;
        string? email = null;
        string? userUuid = null;
        string? hy2KeyWrapped = null;

        // Each pass reads one property name and then its value. A repeated key overwrites the
        // earlier value, and a later JSON null sets it back to null.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string key = reader.GetString()!;
            if (!reader.Read()) return null;
            // A known key with the wrong JSON type, such as a quoted account_id, fails the whole
            // decode instead of being ignored.
            bool ok = key switch
            {
                KeyVersion => TryNumber(ref reader, out version),
                KeyAccountId => TryNumber(ref reader, out accountId),
                KeyCredOwner => TryNumber(ref reader, out credOwner),
                KeySignedInAt => TryNumber(ref reader, out signedInAt),
                KeySessionToken => TryString(ref reader, out token),
                KeyEmail => TryString(ref reader, out email),
                KeyUserUuid => TryString(ref reader, out userUuid),
                KeyHy2KeyWrapped => TryString(ref reader, out hy2KeyWrapped),
                _ => SkipValue(ref reader),
            };
            if (!ok) return null;
        }
        // After the closing brace the reader must find nothing more. Any further value either
        // makes Read return true or throws, and both end as null.
        if (reader.TokenType != JsonTokenType.EndObject || reader.Read()) return null;
        // Trailing non-whitespace content is a corrupt blob.

        if (version != Version || string.IsNullOrEmpty(token) || accountId is null)
        {
            // Only version 2 is accepted, the session token must be non-empty and account_id must
            // be present; a missing email decodes as an empty string.
            return null;
        }
        return new CredentialRecord(
            token,
            accountId.Value,
            email ?? string.Empty,
            userUuid,
            hy2KeyWrapped,
            credOwner,
            signedInAt);
    }

    private static bool TryNumber(ref Utf8JsonReader reader, out long? value)
    {
        value = null;
        if (reader.TokenType == JsonTokenType.Null) return true;
        // Fractional or out-of-range numbers fail TryGetInt64 and so reject the blob.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long number))
        {
            value = number;
            return true;
        }
        return false;
    }

    private static bool TryString(ref Utf8JsonReader reader, out string? value)
    {
        value = null;
        if (reader.TokenType == JsonTokenType.Null) return true;
        if (reader.TokenType == JsonTokenType.String)
        {
            value = reader.GetString();
            return true;
        }
        return false;
    }

    private static bool SkipValue(ref Utf8JsonReader reader)
    {
        // On an object or array, Skip reads to the matching end, so unknown keys of any shape are
        // tolerated.
        reader.Skip();
        return true;
    }

    private static void WriteStringOrNull(Utf8JsonWriter w, string key, string? value)
    {
        if (value is null) { w.WriteNull(key); } else { w.WriteString(key, value); }
    }

    private static void WriteNumberOrNull(Utf8JsonWriter w, string key, long? value)
    {
        if (value is null) { w.WriteNull(key); } else { w.WriteNumber(key, value.Value); }
    }

    /// <summary>
    /// Matches 8-4-4-4-12 hex groups in either case, and \z forbids anything after them, including
    /// a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\z")]
    private static partial Regex UuidShape();

    /// Pooled buffer writer that zeroes every buffer before handing it back
    /// to the shared pool.
    private sealed class PooledBytes : IBufferWriter<byte>, IDisposable
    {
        /// <summary>
        /// The pool may hand back a longer array than requested, so capacity checks use its actual
        /// length.
        /// </summary>
        private byte[] _array;
        /// <summary>
        /// Count of bytes committed through Advance; WrittenSpan exposes exactly this prefix.
        /// </summary>
        private int _written;

        public PooledBytes(int initialCapacity) =>
            _array = ArrayPool<byte>.Shared.Rent(initialCapacity);

        public ReadOnlySpan<byte> WrittenSpan => _array.AsSpan(0, _written);

        public void Advance(int count)
        {
            if (count < 0 || _written + count > _array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            _written += count;
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            Ensure(sizeHint);
            return _array.AsMemory(_written);
        }

        public Span<byte> GetSpan(int sizeHint = 0)
        {
            Ensure(sizeHint);
            return _array.AsSpan(_written);
        }

        /// Clears before returning, so an unhandled serializer exception
        /// cannot leave reusable credential bytes in the shared pool.
        public void Dispose()
        {
            var array = _array;
            // Swapping in an empty array makes a second Dispose do nothing, so an array is never
            // zeroed or returned to the pool twice.
            _array = [];
            _written = 0;
            if (array.Length > 0)
            {
                CryptographicOperations.ZeroMemory(array);
                ArrayPool<byte>.Shared.Return(array);
            }
        }

        private void Ensure(int sizeHint)
        {
            // A hint of zero still guarantees at least one free byte.
            int wanted = Math.Max(sizeHint, 1);
            if (_array.Length - _written >= wanted) return;
            // Growth at least doubles. With a full 256-byte array and a hint of 10, this rents
            // max(512, 266) bytes.
            var bigger = ArrayPool<byte>.Shared.Rent(Math.Max(_array.Length * 2, _written + wanted));
            _array.AsSpan(0, _written).CopyTo(bigger);
            // The old array is zeroed before it goes back to the pool, because it still holds the
            // bytes just copied.
            CryptographicOperations.ZeroMemory(_array);
            ArrayPool<byte>.Shared.Return(_array);
            _array = bigger;
        }
    }
}
