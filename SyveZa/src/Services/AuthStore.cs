/*
 * Holds the signed-in account as a lazily created process-wide singleton and mirrors the current
 * credential record into observable Email, AccountId and IsSignedIn properties. The constructor
 * picks a vault, loads stored credentials and runs legacy cleanup. SignIn and SignOut write
 * through the CredentialStore, clear account-bound subscription data, then refresh the properties
 * through ApplyCurrent. A counter tracks overlapping sign-out flows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyveZa.Core;
using System;
using System.IO;

namespace SyveZa.Services;

public partial class AuthStore : ObservableObject
{
    private static readonly Lazy<AuthStore> _instance = new(() => new AuthStore());
    public static AuthStore Instance => _instance.Value;

    [ObservableProperty] private string? _email;
    [ObservableProperty] private long _accountId;
    [ObservableProperty] private bool _isSignedIn;

    private static string AuthFile => Path.Combine(AppPaths.DataDir, "auth.dat");

    private AuthStore()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // When SmokeScreenMode.Active is set, credentials come from SmokeScreenVault instead of
        // the DPAPI-backed auth.dat file.
        ICredentialVault vault = SmokeScreenMode.Active == null
            ? new DpapiCredentialVault(AuthFile)
            : (ICredentialVault)new SmokeScreenVault(SmokeScreenData.Credential()!);
        _store = new CredentialStore(vault, () => DateTimeOffset.UtcNow);
        var load = _store.Load();
        // 记录载入结果；保险库失败时附上原因
        AppLog.Info(load.VaultFailureKind is { } v
            ? $"auth: credential file {load.Kind}, vault {v}"
            : $"auth: credential file {load.Kind}");
        ApplyCurrent();
        LegacyCleanup.Run("startup");
    }

    private readonly CredentialStore _store;

    /// <summary>凭据库。</summary>
    public CredentialStore Credentials => _store;

    public string? GetCurrentToken() => _store.Current?.SessionToken;

    /// <summary>给定 token 是否为当前会话。</summary>
    public bool IsCurrentSession(string? token) => _store.Current?.IsSession(token) ?? false;

    /// <summary>登录成功后调用。</summary>
    public void SignIn(string token, long accountId, string? email)
    {
        // The previous owner must be read before SignIn replaces the record. It is null when no
        // record existed, and null also differs from accountId, so the snapshot is cleared. A
        // failed write is only logged, and ApplyCurrent still runs.
        var owner = _store.Current?.CredOwner;
        var write = _store.SignIn(token, accountId, email);
        if (write.Status == CredentialWriteStatus.WriteFailed)
            AppLog.Warn("auth: credential file not saved at sign-in, vault " + write.FailureKind);
        // 账号变更时清除订阅快照
        if (owner != accountId) SubSnapshotStore.Clear();
        ApplyCurrent();
    }

    public SignOutReason LastSignOutReason { get; private set; }

    /// <summary>退出登录，清除本地凭据。</summary>
    public void SignOut(SignOutReason reason = SignOutReason.User)
    {
        LastSignOutReason = reason;
        _store.SignOut();
        ApplyCurrent();
        LegacyCleanup.Run("sign-out");
        // 订阅快照是账户绑定数据：退出后不可保留
        SubSnapshotStore.Clear();
        DeviceStore.ClearPersisted();
    }

    /// <summary>是否有退出登录流程正在进行。</summary>
    public bool IsSigningOut => _signOutsPending > 0;
    /// <summary>
    /// Calls nest: IsSigningOut stays true until every BeginSignOut has a matching EndSignOut.
    /// Extra EndSignOut calls cannot push the count below zero.
    /// </summary>
    public void BeginSignOut() => ++_signOutsPending;
    public void EndSignOut()
    {
        if (_signOutsPending > 0) --_signOutsPending;
    }
    private int _signOutsPending;

    /// <summary>服务端绑定身份；无可用凭据时为 null。</summary>
    public string? UserUuid
    {
        get
        {
            var r = _store.Current;
            // This property and Hy2KeyWrapped return null unless the record reports usable
            // credentials, even when a record exists.
            return r is { HasUsableCredentials: true } ? r.UserUuid : null;
        }
    }

    /// <summary>包装后的 Hy2 密钥；无可用凭据时为 null。</summary>
    public string? Hy2KeyWrapped
    {
        get
        {
            var r = _store.Current;
            return r is { HasUsableCredentials: true } ? r.Hy2KeyWrapped : null;
        }
    }

    private void ApplyCurrent()
    {
        var r = _store.Current;
        Email = r?.Email;
        AccountId = r?.AccountId ?? 0;
        // A record with an empty session token counts as signed out, while Email and AccountId are
        // still taken from it.
        IsSignedIn = r is not null && r.SessionToken.Length > 0;
    }
}
