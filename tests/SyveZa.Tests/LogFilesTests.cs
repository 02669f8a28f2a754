/*
 * Checks how LogFiles rotates and prunes per-family log files in a fresh temporary folder. Append
 * takes a family, a per-file size limit, the record bytes and the current time. The live file is
 * index 0 and rolled files count upward from 1. A file rolls before a record would push it past
 * its limit, and also at the first write when its first record is over a week old. Rolled files in
 * every family that were last written over a week ago are deleted. A folder cap then removes the
 * oldest rolled file.
 */
using System.Text;
using SyveZa.Services;

namespace SyveZa.Tests;

// SmokeSelfTest's log cases: 16777216 is a folder cap that never acts.
public class LogFilesTests
{
    /// <summary>
    /// Captured once, so every record in a run shares one timestamp and the week-age checks cannot
    /// move between writes.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;

    private static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "syveza-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Records go through AppLog.FormatLine so the first-record time that LogFiles reads back has
    /// the real prefix format.
    /// </summary>
    private static byte[] Line(DateTimeOffset t, string text) => Encoding.UTF8.GetBytes(AppLog.FormatLine(t, "INFO ", text));

    // The record texts of a file, without their 37-character time prefix.
    private static string Texts(string path) =>
        !File.Exists(path) ? "<missing>"
            : "[" + string.Join(",", File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l[37..])) + "]";

    [Fact]
    public void FileRollsBeforeARecordWouldPassItsSizeLimit_log01()
    {
        // Each record is a 37-character prefix, six characters of text and a line break. Two fit
        // under 100 bytes, and the third would pass the limit, so it starts a new file.
        var logs = new LogFiles(NewDir(), 16777216L);
        foreach (var text in new[] { "line-1", "line-2", "line-3" }) logs.Append("app", 100, Line(Now, text), Now);
        Assert.Equal("[line-3]", Texts(logs.PathOf("app", 0)));
        Assert.Equal("[line-1,line-2]", Texts(logs.PathOf("app", 1)));
    }

    [Fact]
    public void FileWhoseFirstRecordIsAWeekOldRollsAtTheFirstWrite_log03()
    {
        var dir = NewDir();
        File.WriteAllBytes(Path.Combine(dir, "app.log"), Line(Now.AddDays(-8), "old-1"));
        var logs = new LogFiles(dir, 16777216L);
        // The limit is 1 MiB, so only the eight-day-old first record forces this roll.
        logs.Append("app", 1024 * 1024, Line(Now, "new-1"), Now);
        Assert.Equal("[new-1]", Texts(logs.PathOf("app", 0)));
        Assert.Equal("[old-1]", Texts(logs.PathOf("app", 1)));
    }

    [Fact]
    public void RolledFilesLastWrittenOverAWeekAgoAreDeletedInEveryFamily_log04()
    {
        var dir = NewDir();
        void Write(string file, DateTimeOffset firstLine, string text, int lastWriteDaysAgo)
        {
            var path = Path.Combine(dir, file);
            File.WriteAllBytes(path, Line(firstLine, text));
            File.SetLastWriteTimeUtc(path, Now.UtcDateTime.AddDays(-lastWriteDaysAgo));
        }
        // The first file was last written 8 days ago, so it is deleted, while the second stays at
        // index 2 without being renumbered.
        Write("app.1.log", Now.AddDays(-8), "a1", 8);
        Write("app.2.log", Now.AddDays(-1), "a2", 1);
        // The live host file was written recently, but its first record is nine days old, so an
        // app write still rolls it. The stale host.1 is deleted, and host-old takes slot 1.
        Write("host.log", Now.AddDays(-9), "host-old", 1);
        Write("host.1.log", Now.AddDays(-10), "host1", 10);
        var logs = new LogFiles(dir, 16777216L);
        logs.Append("app", 1024 * 1024, Line(Now, "x"), Now);
        Assert.Equal("<missing>", Texts(logs.PathOf("app", 1)));
        Assert.Equal("[a2]", Texts(logs.PathOf("app", 2)));
        Assert.Equal("<missing>", Texts(logs.PathOf("host", 0)));
        Assert.Equal("[host-old]", Texts(logs.PathOf("host", 1)));
        Assert.Equal("<missing>", Texts(logs.PathOf("host", 2)));
    }

    [Fact]
    public void FolderCapRemovesTheOldestRolledFileAfterARoll_log05()
    {
        var dir = NewDir();
        var hostOld = Path.Combine(dir, "host.1.log");
        // The padding makes this one-day-old host file about 100 bytes. After app rolls, the
        // folder holds about 88 + 44 + 100 bytes, which is over 150, so this oldest rolled file is
        // removed.
        File.WriteAllBytes(hostOld, Line(Now.AddDays(-1), "padding-" + new string('x', 55)));
        File.SetLastWriteTimeUtc(hostOld, Now.UtcDateTime.AddDays(-1));
        var logs = new LogFiles(dir, 150L);
        foreach (var text in new[] { "line-1", "line-2", "line-3" }) logs.Append("app", 100, Line(Now, text), Now);
        Assert.Equal("<missing>", Texts(hostOld));
        Assert.Equal("[line-1,line-2]", Texts(logs.PathOf("app", 1)));
        Assert.Equal("[line-3]", Texts(logs.PathOf("app", 0)));
    }
}
