using System.Diagnostics;

namespace SyveZa.Services;

/// Account-site links. `ShellExecute` takes whatever string it is handed, so the scheme allowlist
/// lives here and nowhere else. The three account destinations are the whole vocabulary.
public static class ExternalLinks
{
    public const string AllowedHost = "jalneza.net";

    public const string Privacy = "https://jalneza.net/privacy.html";
    public const string Terms = "https://jalneza.net/terms.html";
    public const string Account = "https://jalneza.net/account.html";

    /// `https` on the account host and nothing else. No userinfo, no other port, no lookalike host:
    /// the host is taken from `Uri.Host` and compared case-insensitively.
    public static bool IsAllowed(string? url)
    {
        // Null, empty and relative strings are refused.
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps
            && string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0;
    }

    /// Opens the URL in the default browser. Returns false without opening anything for a
    /// non-allowlisted link or a shell that refuses the start.
    public static bool Open(string? url)
    {
        if (!IsAllowed(url))
        {
            AppLog.Warn("link: refused, only https://jalneza.net/ addresses are opened");
            return false;
        }
        // Only the path is logged, so query strings and fragments stay out of the log.
        var page = new Uri(url!).AbsolutePath;

        try
        {
            // UseShellExecute must be true for a URL to open in the default browser. In .NET it
            // defaults to false.
            Process.Start(new ProcessStartInfo { FileName = url!, UseShellExecute = true });
            AppLog.Info($"link: opened {page}");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"link: open {page} failed ({ex.GetType().Name})");
            return false;
        }
    }
}
