/*
 * Collects the newest lines of a set of log files under one byte budget. Read walks the paths
 * newest first, giving each file whatever budget remains, then reverses the per-file results so
 * the output runs oldest to newest. ReadOne reads only the last maxBytes of a file, drops any
 * partial first line and any unterminated last line, and reports the bytes it consumed so the
 * budget shrinks. A missing file yields nothing, and other read errors yield one note line that
 * uses no budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyveZa.Core;

/// <summary>诊断报告"最近日志"摘录（冻结契约）：只读新近记录，读失败只留一条注记，
/// 不影响诊断报告其余部分。FileShare.ReadWrite | Delete——写入方持有同一记录文件时，
/// 诊断读取不得因之拿不到。</summary>
public static class LogTail
{
    /// <summary>按最新在前的路径依次读取，总字节数不超过 maxBytes；输出按时间顺序。</summary>
    public static IReadOnlyList<string> Read(
        IReadOnlyList<string> pathsNewestFirst, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(pathsNewestFirst);
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        var perFile = new List<IReadOnlyList<string>>();
        var remaining = maxBytes;
        foreach (var path in pathsNewestFirst)
        {
            // Once the budget is spent, older files are not opened at all, so maxBytes of 0
            // returns an empty list.
            if (remaining <= 0) break;
            var (lines, used) = ReadOne(path, remaining);
            perFile.Add(lines);
            remaining -= used;
        }
        // 调用方传入最新在前；输出时最新仍在末尾,文件之间按时间顺序衔接。
        var result = new List<string>();
        for (var i = perFile.Count - 1; i >= 0; i--) result.AddRange(perFile[i]);
        return result;
    }

    internal static (IReadOnlyList<string> Lines, int Used) ReadOne(string path, int maxBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            // start>0 时多取 1 字节当哨兵: 它恰为 '\n'（或起始字节恰为行首）说明 start 切在
            // 完整行边界——丢它就整行"静默消失"(诊断是事后工具,吞行=蒙蔽)。
            var start = Math.Max(0, length - maxBytes);
            var lead = start > 0 ? 1 : 0;
            // For example, with length 1000 and maxBytes 200: start is 800, lead is 1, want is
            // 201, and reading begins at offset 799.
            var want = (int)(length - start) + lead;
            var buffer = new byte[want];
            stream.Seek(start - lead, SeekOrigin.Begin);
            // Passing false means a file that shrank after Length was read yields fewer bytes, and
            // got then bounds every later step.
            var got = stream.ReadAtLeast(buffer, want, throwOnEndOfStream: false);
            // start>0 可能切在字符/行中间:丢到首个换行之后,绝不摘半截行。
            var from = start > 0 ? FirstLineStart(buffer, got) : 0;
            var to = got;
            // 最后一条记录可能正被写着，截在其前缀会摘进半条记录：
            // 摘录一律丢掉从末个换行往后的尾巴。
            while (to > from && buffer[to - 1] != (byte)'\n') to--;
            var text = Encoding.UTF8.GetString(buffer, from, to - from);
            var lines = new List<string>();
            foreach (var line in text.Split('\n'))
            {
                // Stripping a trailing carriage return makes CRLF logs give the same lines as LF
                // ones.
                lines.Add(line.EndsWith('\r') ? line[..^1] : line);
            }
            while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            // Used counts bytes read excluding the sentinel, even bytes later dropped as partial
            // lines; for example, a 300-byte file under a 100-byte budget uses 100.
            return (lines, Math.Max(0, got - lead));
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // 历史文件还没产生:正常支路,无注记。
            return (Array.Empty<string>(), 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 行内只记文件名与异常类型名,绝不含异常消息。
            return (new[] { "read_failed file=" + Path.GetFileName(path) + " kind=" + e.GetType().Name }, 0);
        }
    }

    private static int FirstLineStart(byte[] buffer, int got)
    {
        // 首个'\n'之后。从未出现则整段丢弃,绝不摘半截行。
        var nl = Array.IndexOf(buffer, (byte)'\n', 0, got);
        return nl >= 0 ? nl + 1 : got;
    }
}
