namespace SyveZa.Core;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Builds the plain-text diagnostics export under a byte cap.</summary>
public static partial class DiagnosticsReport
{
    /// <summary>The whole file — every newline counted — never exceeds this.</summary>
    public const int MaxBytes = 2_000_000;

    /// <summary>Host log tail reads are bounded, newest only.</summary>
    public const int HostLogTailBytes = 512 * 1024;

    public const int AppLogTailBytes = 256 * 1024;

    public const string HostNotRunning = "host_not_running";
    public const string HostNoReply = "host_no_reply";
    public const string NotAvailable = "not_available";
    public const string None = "none";
    public const string FirstLine = "Nono VPN diagnostics, format 1";

    /// <summary>
    /// The trim marker lines are not counted in total. This headroom below maxBytes is what pays
    /// for them.
    /// </summary>
    private const int Reserve = 256;
    private const string TruncatedLine = "... truncated at the size limit ...";
    private const int MaxPanicLines = 20;

    /// <summary>"nono-diagnostics-<stamp>.txt" for a local wall-clock moment,
    /// written with invariant digits whatever the culture.</summary>
    public static string FileName(DateTimeOffset at) =>
        "nono-diagnostics-" + at.ToString("yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture) + ".txt";

    /// <summary>"key: value", with an empty value written as
    /// <see cref="NotAvailable"/>.</summary>
    public static string Kv(string key, string value) =>
        key + ": " + (string.IsNullOrEmpty(value) ? NotAvailable : value);

    public static string Compose(IReadOnlyList<DiagSection> sections,
        Func<string, string> redact, int maxBytes = MaxBytes)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(redact);
        // At 1024 or more, both the trim budget and the CapHard limit stay positive.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024);
        var prepared = new List<string[]>(sections.Count);
        var bytes = new List<long[]>(sections.Count);
        // The +2 covers the newline after the first line and the blank line that follows it.
        long total = Utf8(FirstLine) + 2;
        for (var i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            // The header's newline and the blank line closing the section.
            total += Utf8(Header(s.Title)) + 2;
            var lines = new string[s.Lines.Count];
            var sizes = new long[s.Lines.Count];
            for (var j = 0; j < s.Lines.Count; j++)
            {
                var raw = s.Lines[j];
                // Lines are redacted and flattened before they are measured, so the counts match
                // the bytes written.
                var line = OneLine(s.Redact ? redact(raw) : raw);
                lines[j] = line;
                // Newline counted per line.
                sizes[j] = Utf8(line) + 1;
                total += sizes[j];
            }
            prepared.Add(lines);
            bytes.Add(sizes);
        }
        var budget = maxBytes - Reserve;
        var dropped = new int[sections.Count];
        // Trimming starts with the last section. An earlier trimmable section loses lines only
        // once every later one is empty. Sections that cannot be trimmed are left to CapHard.
        for (var i = sections.Count - 1; i >= 0 && total > budget; i--)
        {
            if (!sections[i].Trimmable) continue;
            // Oldest lines go first, so the newest survive.
            for (; total > budget && dropped[i] < prepared[i].Length; dropped[i]++)
                total -= bytes[i][dropped[i]];
        }
        var sb = new StringBuilder();
        sb.Append(FirstLine).Append('\n').Append('\n');
        for (var i = 0; i < sections.Count; i++)
        {
            sb.Append(Header(sections[i].Title)).Append('\n');
            if (dropped[i] > 0)
                sb.Append(FormattableString.Invariant(
                    $"... trimmed {dropped[i]} older lines ...")).Append('\n');
            for (var j = dropped[i]; j < prepared[i].Length; j++)
                sb.Append(prepared[i][j]).Append('\n');
            sb.Append('\n');
        }
        // CapHard catches anything the trimming could not bring under the cap, such as oversized
        // untrimmable sections.
        return CapHard(sb.ToString(), maxBytes);
    }

    /// <summary>Panic records collapse to "ts count=N at=site": stack details
    /// never leave a user's machine. Chronological order preserved; only the
    /// newest <see cref="MaxPanicLines"/> are kept.</summary>
    public static IReadOnlyList<string> PanicLines(IReadOnlyList<string> hostLines)
    {
        ArgumentNullException.ThrowIfNull(hostLines);
        var lines = new List<string>();
        foreach (var line in hostLines)
        {
            var m = PanicRe().Match(line);
            if (!m.Success)
                continue;
            var stamp = StampRe().Match(line);
            var site = m.Groups["site"];
            // A panic line without a stamp is kept, with "?" for the time.
            lines.Add((stamp.Success ? stamp.Value : "?") +
                " count=" + m.Groups["count"].Value +
                (site.Success ? " at=" + site.Value : string.Empty));
        }
        if (lines.Count > MaxPanicLines)
        {
            // With 25 panics, the 5 oldest go and one marker line precedes the remaining 20,
            // giving 21 lines.
            var omitted = lines.Count - MaxPanicLines;
            lines.RemoveRange(0, omitted);
            lines.Insert(0, FormattableString.Invariant($"... omitted {omitted} older lines ..."));
        }
        // An empty result still yields one line, so the section is never blank.
        if (lines.Count == 0)
            lines.Add(None);
        return lines;
    }

    /// <summary>The final bound is a byte cap: the text is cut after the last
    /// complete UTF-8 line that leaves room for the truncation marker line,
    /// which is then appended.</summary>
    private static string CapHard(string text, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= maxBytes)
            return text;
        // Room for the marker and its newline is charged up front.
        var marker = TruncatedLine;
        // With maxBytes 2,000,000 and the 35-byte marker, limit = 2,000,000 − 35 − 1 = 1,999,964.
        var limit = maxBytes - Utf8(marker) - 1;
        // Cut after the rightmost newline inside the budget, so only complete
        // lines are kept.
        var newline = Array.LastIndexOf(bytes, (byte)'\n', limit - 1);
        // If no newline lies inside the budget, only the marker line is written.
        var cut = newline < 0 ? 0 : newline + 1;
        // The cut falls just after a '\n' byte, so no multi-byte UTF-8 character is split.
        return Encoding.UTF8.GetString(bytes, 0, cut) + marker + "\n";
    }

    private static int Utf8(string s) => Encoding.UTF8.GetByteCount(s);

    /// <summary>A report line is ONE line: no embedded newline can fake a
    /// section header or reorder the file.</summary>
    private static string OneLine(string s) =>
        s.Replace('\r', ' ').Replace('\n', ' ');

    private static string Header(string title) => "== " + title + " ==";

    // The leading "yyyy-MM-dd HH:mm:ss.fff +hh:mm" stamp of a host line.
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} [+-][0-9]{2}:[0-9]{2}", RegexOptions.CultureInvariant)]
    private static partial Regex StampRe();

    // A panic marker with its count and, optionally, a source-file site.
    [GeneratedRegex(@"HOST_PREV_PANIC count=(?<count>[0-9]{1,9})(?: at=(?<site>(?:[A-Za-z0-9_-]+[\\/])*[A-Za-z0-9_-]+\.rs:[0-9]{1,9}))?(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex PanicRe();
}
