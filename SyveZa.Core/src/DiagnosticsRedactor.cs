namespace SyveZa.Core;

using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The second redaction pass of the diagnostics export: after the caller's
/// base redaction, masks UUIDs, non-loopback IP literals, MAC addresses and
/// the machine and user names. A leading timestamp passes verbatim.
/// </summary>
/// <remarks>All patterns run with <see cref="RegexOptions.CultureInvariant"/> so
/// masking does not vary by machine.</remarks>
public sealed partial class DiagnosticsRedactor
{
    /// <summary>What a line that could not be redacted degrades to: nothing
    /// of the line survives it.</summary>
    public const string Dropped = "<line dropped: redact failed>";

    private readonly Func<string, string> baseRedact;
    private readonly string? machine;
    private readonly string? user;

    public DiagnosticsRedactor(Func<string, string> baseRedact,
        string? machineName, string? userName)
    {
        ArgumentNullException.ThrowIfNull(baseRedact);
        this.baseRedact = baseRedact;
        // Names shorter than 3 characters are never masked.
        machine = machineName is { Length: >= 3 } ? machineName : null;
        user = userName is { Length: >= 3 } ? userName : null;
    }

    /// <summary>One line out. The leading stamp is kept; the rest has its
    /// control characters (bar tab) stripped, UUIDs masked, the base
    /// redaction applied, IP literals other than loopback and the unspecified
    /// address masked, MACs masked, and names of 3+ characters replaced as
    /// whole words. Any failure degrades the line to <see cref="Dropped"/>.</summary>
    public string Redact(string line)
    {
        if (string.IsNullOrEmpty(line))
            return string.Empty;
        try
        {
            var stamp = StampRe().Match(line);
            var head = stamp.Success ? stamp.Value : string.Empty;
            // Control characters are stripped only after the stamp is split off, so the stamp is
            // kept byte for byte.
            var body = StripControl(line[head.Length..]);
            // UUIDs go first. Otherwise their last 12-hex group would match the bare MAC form and
            // leave the rest of the UUID behind.
            body = UuidRe().Replace(body, "<redacted>");
            body = baseRedact(body);
            body = Ipv4Re().Replace(body, m => MaskV4(m.Value));
            body = Ipv6Re().Replace(body, m => MaskV6(m.Value));
            // This runs after both IP passes, so it only sweeps text next to an "<ip>" those
            // passes produced.
            body = LeftoverRe().Replace(body, "<ip>");
            body = MacRe().Replace(body, "<mac>");
            // Names are replaced last, after every structured mask has run.
            body = ReplaceWord(body, machine, "<pc>");
            body = ReplaceWord(body, user, "<user>");
            return head + body;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A throw from any step, including the caller's base redaction, drops the whole line
            // rather than emit it half-redacted.
            return Dropped;
        }
    }

    private static string StripControl(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (c is '\t' || !char.IsControl(c))
                sb.Append(c);
        return sb.ToString();
    }

    // Only loopback and the unspecified address stay; every other literal
    // that parses as an address is masked. Text that does not parse is left
    // as it is.
    private static string MaskV4(string text)
    {
        if (!IPAddress.TryParse(text, out var a)
            || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return text;
        return IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) ? text : "<ip>";
    }

    private static string MaskV6(string text)
    {
        // The "%eth0" zone is cut off only for parsing. When the address is masked, the whole
        // match, zone included, is replaced.
        var zone = text.IndexOf('%', StringComparison.Ordinal);
        if (!IPAddress.TryParse(zone < 0 ? text : text[..zone], out var a)
            || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            return text;
        return IPAddress.IsLoopback(a) || a.Equals(IPAddress.IPv6Any) ? text : "<ip>";
    }

    // Case-insensitive, word-bounded: NEVER substring replacement —
    // replacing user bob inside lobbyist is wrong forever.
    private static string ReplaceWord(string s, string? word, string mark)
    {
        // A missing name, or text shorter than the name, returns the input unchanged.
        if (word is null || s.Length < word.Length)
            return s;
        var sb = new StringBuilder(s.Length);
        var start = 0;
        while (true)
        {
            var at = s.IndexOf(word, start, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                break;
            sb.Append(s, start, at - start);
            var end = at + word.Length;
            // '-' and '_' count as word characters, so user "bob" is masked in "bob." but not in
            // "bob-smith" or "lobbyist".
            var bounded = (at == 0 || !IsWordChar(s[at - 1]))
                && (end == s.Length || !IsWordChar(s[end]));
            // An occurrence that is not bounded is copied back with its original casing.
            sb.Append(bounded ? mark : s.Substring(at, word.Length));
            // Scanning resumes after the whole occurrence, so overlapping matches are never
            // retried.
            start = end;
        }
        sb.Append(s, start, s.Length - start);
        return sb.ToString();
    }

    private static bool IsWordChar(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '-';

    // The leading "yyyy-MM-dd HH:mm:ss.fff +hh:mm " stamp, kept verbatim.
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} [+-][0-9]{2}:[0-9]{2} ", RegexOptions.CultureInvariant)]
    private static partial Regex StampRe();

    /// <summary>
    /// Three forms are covered: colon- or dash-separated pairs, dotted groups of four, and a bare
    /// run of 12 hex digits. The lookarounds keep longer hex runs, such as hashes, from matching.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Za-z])(?:[0-9A-Fa-f]{2}(?:[:-][0-9A-Fa-f]{2}){5}|[0-9A-Fa-f]{4}(?:\.[0-9A-Fa-f]{4}){2}|[0-9A-Fa-f]{12})(?![0-9A-Za-z])", RegexOptions.CultureInvariant)]
    private static partial Regex MacRe();

    [GeneratedRegex(@"(?<![0-9A-Za-z])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![0-9A-Za-z])", RegexOptions.CultureInvariant)]
    private static partial Regex UuidRe();

    /// <summary>
    /// The lookarounds reject dotted runs longer than four parts, so "1.2.3.4.5" is not treated as
    /// an address.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.])(?:[0-9]{1,3}\.){3}[0-9]{1,3}(?![0-9]|\.[0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Re();

    /// <summary>
    /// At least two colons are needed. A clock time like "12:30:45" matches here but fails to parse
    /// in MaskV6, so it stays.
    /// </summary>
    [GeneratedRegex(
        @"(?<![0-9A-Za-z.])(?<![^A-Za-z]:)(?:[0-9A-Fa-f]{0,4}:){2,7}(?:(?:[0-9]{1,3}\.){3}[0-9]{1,3}|[0-9A-Fa-f]{0,4})(?:%[0-9A-Za-z]+)?(?![0-9A-Za-z:])",
        RegexOptions.CultureInvariant)]
    private static partial Regex Ipv6Re();

    /// <summary>A literal the deny-list replaced can leave its shape behind
    /// ("<ip>%wlan0", "<ip>.23.4"): the leftover is swept with it.</summary>
    [GeneratedRegex(
        @"<ip>(?:%[0-9A-Za-z]+|(?:\.[0-9]{1,3}){1,3}(?![0-9]))",
        RegexOptions.CultureInvariant)]
    private static partial Regex LeftoverRe();
}
