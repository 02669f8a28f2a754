using System.Security.Cryptography;
using SyveZa.Core;

namespace SyveZa.Services;

/// The Windows platform edge of the credential vault contract: CurrentUser DPAPI over a local file.
/// It stores nothing except the ciphertext; the path is injected.
internal sealed class DpapiCredentialVault : ICredentialVault
{
    private readonly string _path;
    private readonly string _tmpPath;

    public DpapiCredentialVault(string path)
    {
        _path = path;
        // The temp file sits next to the target, so Replace and Move stay on one volume.
        _tmpPath = path + ".tmp";
    }

    /// DPAPI's CurrentUser scope ties the ciphertext to this Windows user: it cannot be decrypted
    /// on another user's profile or machine.
    public byte[]? Read()
    {
        byte[] ciphertext;
        try
        {
            // A missing file means no stored credential: null, not an error.
            if (!File.Exists(_path))
            {
                return null;
            }
            ciphertext = File.ReadAllBytes(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only a reason code leaves the vault; the original exception and its message are
            // dropped.
            throw new CredentialVaultException("io");
        }
        catch (Exception)
        {
            throw new CredentialVaultException("other");
        }

        try
        {
            return ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            throw new CredentialVaultException("unprotect");
        }
        catch (Exception)
        {
            throw new CredentialVaultException("other");
        }
    }

    /// Replaces the file with a fully written sibling, so a kill mid-write leaves the previous
    /// ciphertext intact.
    public void Write(byte[] plaintext)
    {
        try
        {
            var ciphertext = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            // Create truncates any temp file left by an earlier interrupted write.
            using (var stream = new FileStream(_tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(ciphertext, 0, ciphertext.Length);
                // The flush reaches disk before the swap, so the swapped-in file is complete.
                stream.Flush(true);
            }

            if (File.Exists(_path))
            {
                // File.Replace needs an existing destination, hence the Move branch. A null backup
                // name means no backup copy is kept.
                File.Replace(_tmpPath, _path, null);
            }
            else
            {
                File.Move(_tmpPath, _path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // On failure only the temp file is removed, and any existing ciphertext stays as it
            // was.
            TryDelete(_tmpPath);
            throw new CredentialVaultException("write");
        }
        catch (Exception)
        {
            TryDelete(_tmpPath);
            throw new CredentialVaultException("other");
        }
    }

    public void Delete()
    {
        // A stray temp file from a failed write is removed as well.
        TryDelete(_path);
        TryDelete(_tmpPath);
    }

    /// Removal is best-effort.
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
