namespace SyveZa.Services;

/// <summary>Why the session ended: the user asked, or the server no longer accepts the token.</summary>
public enum SignOutReason
{
    User,
    TokenExpired,
}
