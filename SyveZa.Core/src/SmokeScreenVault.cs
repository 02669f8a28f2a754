/*
 * Holds one encoded credential in memory, starting from the record given to the constructor. Read
 * returns a copy, or null once Delete has run. Write and Delete zero the old buffer before
 * dropping it. Write stores its own copy, so later changes to the caller's array never reach the
 * vault.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace SyveZa.Core;

/// <summary>An in-memory credential vault under a lock; reads hand back copies and removed buffers are zeroed.</summary>
public sealed class SmokeScreenVault : ICredentialVault
{
    private readonly Lock _gate = new();
    private byte[]? _plaintext;

    /// <summary>Starts holding the encoded <paramref name="record"/>.</summary>
    public SmokeScreenVault(CredentialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _plaintext = CredentialCodec.EncodeV2(record);
    }

    public byte[]? Read()
    {
        using var lockScope = _gate.EnterScope();
        return _plaintext == null ? null : (byte[])_plaintext.Clone();
    }

    public void Write(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        using var lockScope = _gate.EnterScope();
        // Clear takes no lock itself, so it must only run while _gate is held, as it is here and
        // in Delete.
        Clear();
        _plaintext = (byte[])plaintext.Clone();
    }

    public void Delete()
    {
        using var lockScope = _gate.EnterScope();
        Clear();
    }

    private void Clear()
    {
        if (_plaintext == null) return;
        CryptographicOperations.ZeroMemory(_plaintext);
        _plaintext = null;
    }
}
