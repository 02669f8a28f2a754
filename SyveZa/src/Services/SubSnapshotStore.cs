using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyveZa.Services
{
    /// <summary>
    /// Last-known-good subscription cache in the app data directory,
    /// encrypted with DPAPI CurrentUser. This is resilience state only: the
    /// access token is not stored here.
    /// </summary>
    public static class SubSnapshotStore
    {
        public sealed class PlanSnap
        {
            public string PlanType { get; set; } = "";
            public long ExpiresAt { get; set; }
            public int MaxDevices { get; set; }
        }

        public sealed class SubSnapshot
        {
            public int V { get; set; } = 1;
            public List<SyveZa.Models.ServerInfo> Servers { get; set; } = new();
            public string? SelectedServerId { get; set; }
            public PlanSnap? Plan { get; set; }
            public long? Owner { get; set; }
            public string? Caps { get; set; }
            public string? SelectionMode { get; set; }
        }

        private const int CurrentVersion = 1;

        /// <summary>DPAPI additional entropy: a same-user attacker without the VPN assembly
        /// cannot unwrap the blob by calling ProtectedData.Unprotect(scope: CurrentUser).</summary>
        internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyveZa.SubCache.v1");

        private static string SnapshotFile => Path.Combine(AppPaths.DataDir, "ns-sub-cache.dat");

        /// <summary>
        /// Every failure here is swallowed, including directory creation, DPAPI and the write, so
        /// callers cannot tell whether a snapshot was stored, and an older file may still be in
        /// place.
        /// </summary>
        public static void Save(SubSnapshot snap)
        {
            try
            {
                string? dir = Path.GetDirectoryName(SnapshotFile);
                if (dir != null) Directory.CreateDirectory(dir);
                byte[] plain = JsonSerializer.SerializeToUtf8Bytes(snap);
                // This must use the same Entropy and scope as the Unprotect call in Load. Changing
                // either makes every existing file fail to decrypt, which Load turns into Clear
                // and null.
                byte[] enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(SnapshotFile, enc);
            }
            // Encrypted local cache only: no log entry that names the path.
            catch { }
        }

        /// <summary>
        /// Returns null when the file is absent. Every other rejection (decrypt, JSON, version or
        /// server check) also deletes the file, so a bad cache is not tried again on the next
        /// launch.
        /// </summary>
        public static SubSnapshot? Load()
        {
            try
            {
                if (!File.Exists(SnapshotFile)) return null;
                byte[] enc = File.ReadAllBytes(SnapshotFile);
                byte[] plain = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                var snap = JsonSerializer.Deserialize<SubSnapshot>(plain);
                // V defaults to 1, so JSON without a V field still passes. Raising CurrentVersion
                // drops every file written with the old value.
                if (snap == null || snap.V != CurrentVersion) { Clear(); return null; }
                // Decoded data is untrusted even when it was ours: the server list must pass
                // the strict decode checks, else no restore and no stale cache.
                if (snap.Servers == null || SyveZa.Core.StrictDecode.CheckServers(snap.Servers).Count > 0)
                { Clear(); return null; }
                return snap;
            }
            catch
            {
                // One explicit cache-corruption path: drop the local file on decode/version
                // failure and return null.
                Clear();
                return null;
            }
        }

        /// <summary>
        /// Delete failures are ignored, so the file can outlive a Clear call.
        /// </summary>
        public static void Clear()
        {
            try
            {
                if (File.Exists(SnapshotFile)) File.Delete(SnapshotFile);
            }
            catch { }
        }
    }
}
