/*
 * Values load lazily on the first get or set through LoadFromDisk, which classifies each read
 * through TryRead, and every public call holds one lock. If the file was unreadable at load,
 * SetString records changes in _pending and calls TryRebase. TryRebase replays those changes over
 * a fresh disk read. SaveToDisk then writes a temp file and moves it over settings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SyveZa.Services;

/// <summary>
/// Windows 端设置文件：JSON 对象，值统一按字符串存取（数字取原文，bool 为 "true"/"false"）。
///
/// 写入先写 .tmp 再替换，失败时上一版文件保持完整；
/// 磁盘不可读时改动只留在内存，文件可读后自动 rebase 并回写。
/// </summary>
internal sealed class SettingsFile
{
    /// <summary>
    /// Loading tries three times with linear backoff: it sleeps 100 ms after the first failure and
    /// 200 ms after the second, then gives up.
    /// </summary>
    private const int ReadAttempts = 3;
    private const int RetryDelayMs = 100;

    private readonly string _path;
    private readonly bool _writeLog;

    // 值集合在首次读取或首次写入时装入内存。
    private Dictionary<string, string>? _values;

    // 装入时磁盘不可读（并非不存在，也非 JSON 损坏），内存值是之后变更的唯一来源。
    private bool _diskUnread;
    /// <summary>
    /// Never reset, so the still-unreadable warning is written at most once per instance.
    /// </summary>
    private bool _stillUnreadLogged;
    private readonly object _lock = new();

    // _diskUnread 期间的变更，重建时重放到磁盘上读出的文件之上。
    // 只有脏键会记录；绝不复制启动快照，否则占用处于不可读窗口的旧值
    // ——那恰恰是 rebase 要以磁盘为准恢复的内容。
    // 值为 null 表示该键被删除：不能用 dictionary.Remove(key) 的返回值
    // 判断"是否有改动"——key 磁盘上本来就没有时 false 会被误判为无改动。
    private readonly Dictionary<string, string?> _pending = new(StringComparer.Ordinal);

    public SettingsFile(string path, bool writeLog)
    {
        _path = path;
        _writeLog = writeLog;
    }

    /// <summary>
    /// First access performs the disk load, which may sleep through retries; both callers reach it
    /// while holding _lock.
    /// </summary>
    private Dictionary<string, string> Values => _values ??= LoadFromDisk();

    public string? GetString(string key)
    {
        lock (_lock)
        {
            return Values.TryGetValue(key, out var v) ? v : null;
        }
    }

    /// <summary>
    /// 先改内存再 flush 到磁盘；serialize/IO 失败时上一版 settings.json 保持完整。
    /// _diskUnread 期间先把本次修改记入 _pending 并改内存，再尝试按磁盘重建：
    /// 重建成功则 _pending 重放到磁盘内容之上并写一次；仍不可读则只保留在内存。
    /// value 为 null 表示删除 key。
    /// </summary>
    public void SetString(string key, string? value)
    {
        lock (_lock)
        {
            var vals = Values;
            if (_diskUnread)
            {
                // 记录用 post-state 短路：等值重复写入（如启动时的默认值落盘）
                // 不进 pending，"自动 rebase"报告的就是真实改动。
                if (!_pending.TryGetValue(key, out var prev) || prev != value)
                {
                    _pending[key] = value;
                    if (value is null) vals.Remove(key);
                    else vals[key] = value;
                }
                // 同步重试一次：重试本身就是"文件何时恢复"的探测信号。
                if (TryRebase()) SaveToDisk(Values);
                return;
            }
            if (value is null)
            {
                // Removing an absent key, or writing an unchanged value below, returns without
                // touching the disk.
                if (!vals.Remove(key)) return;
            }
            else
            {
                if (vals.TryGetValue(key, out var cur) && cur == value) return;
                vals[key] = value;
            }
            SaveToDisk(vals);
        }
    }

    private Dictionary<string, string> LoadFromDisk()
    {
        // 不可读（瞬时锁 / 杀软 / 半写）时退避重试；仍不可读则标记 _diskUnread，之后的写入不覆盖磁盘文件。
        for (int attempt = 1; ; attempt++)
        {
            // Loaded, Missing and Corrupt return at once; only Unreadable falls through to the
            // retry code below.
            var (kind, vals, reason) = TryRead();
            switch (kind)
            {
                case ReadKind.Loaded:
                    Info($"settings: loaded {vals!.Count} keys from settings.json");
                    return vals;
                case ReadKind.Missing:
                    Info("settings: no settings.json yet, using defaults");
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                case ReadKind.Corrupt:
                    // JSON 损坏是终态文件，重试无意义；下一次成功 SetString 会完整覆盖它。
                    Warn("settings: settings.json is corrupted, using defaults (" + reason + ")");
                    return new Dictionary<string, string>(StringComparer.Ordinal);
            }
            // Unreadable：多数是瞬时的（另一进程持有 / 写入中途），退避重试。
            if (attempt < ReadAttempts)
            {
                System.Threading.Thread.Sleep(RetryDelayMs * attempt);
                continue;
            }
            // Set before returning, so the very first SetString already takes the pending path
            // instead of writing defaults over the unread file.
            _diskUnread = true;
            Warn($"settings: settings.json could not be read ({reason}, tried {ReadAttempts} times), " +
                 "using defaults for now; it will not be overwritten until it can be read again");
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private (ReadKind kind, Dictionary<string, string>? vals, string reason) TryRead()
    {
        string raw;
        try
        {
            // A file deleted between this check and the read throws inside ReadAllText and is
            // reported as Unreadable, not Missing.
            if (!File.Exists(_path)) return (ReadKind.Missing, null, "");
            raw = File.ReadAllText(_path);
        }
        catch (Exception e)
        {
            return (ReadKind.Unreadable, null, e.GetType().Name);
        }
        try
        {
            var vals = new Dictionary<string, string>(StringComparer.Ordinal);
            using var doc = JsonDocument.Parse(raw);
            // A valid JSON root that is an array or a scalar is reported as Corrupt, not loaded as
            // an empty set.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException("settings.json root is not an object");
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                switch (prop.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        vals[prop.Name] = prop.Value.GetString() ?? "";
                        break;
                    case JsonValueKind.Number:
                        // Numbers keep their raw JSON text, so 1.50 is stored as "1.50" rather
                        // than reformatted.
                        vals[prop.Name] = prop.Value.GetRawText();
                        break;
                    case JsonValueKind.True:
                        vals[prop.Name] = "true";
                        break;
                    case JsonValueKind.False:
                        vals[prop.Name] = "false";
                        break;
                    // null / array / object：忽略（不应出现）
                }
            }
            return (ReadKind.Loaded, vals, "");
        }
        catch (Exception e)
        {
            return (ReadKind.Corrupt, null, e.GetType().Name);
        }
    }

    /// <summary>
    /// _diskUnread 期间由 SetString 同步触发的自动 rebase。
    ///
    /// 单次读取、不退避：拿着 _lock 睡眠会冻结并发的 GetString。
    /// 仍不可读（锁冲突 / IO 错误）时返回 false、不覆盖文件。
    /// 成功时以本次磁盘读取为基础（JSON 损坏时以空集为基础），把 _pending 重放其上；
    /// 内存值替换为重建结果，冻结期间的变更跨过边界存活。
    /// </summary>
    private bool TryRebase()
    {
        var (kind, vals, reason) = TryRead();
        if (kind == ReadKind.Unreadable)
        {
            // 仍被锁住：保持仅内存并记一次，下一次变更继续尝试——不做定时器重试。
            if (!_stillUnreadLogged)
            {
                _stillUnreadLogged = true;
                Warn("settings: settings.json still unreadable (" + reason + "), keeping changes in memory only for now");
            }
            return false;
        }
        // Loaded 正常重放；Corrupt 以空集为基础 + pending 重放 = 损坏文件的自动清障
        var fresh = kind == ReadKind.Loaded && vals != null
            ? vals
            : new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in _pending)
        {
            if (v is null) fresh.Remove(k);
            else fresh[k] = v;
        }
        Info($"settings: settings.json readable again ({kind}), merged {_pending.Count} change(s) made meanwhile");
        _pending.Clear();
        // Clearing the flag sends later SetString calls down the normal compare-and-save path.
        _diskUnread = false;
        _values = fresh;
        return true;
    }

    private void SaveToDisk(Dictionary<string, string> vals)
    {
        // 温和的本地持久化即可：崩溃时本次变更最坏丢失一次（默认值/上次取值），
        // 绝不反过来损坏 settings.json。

        var tmp = _path + ".tmp";
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole dictionary is serialized, indented, on each save.
            var json = JsonSerializer.SerializeToUtf8Bytes(vals, new JsonSerializerOptions { WriteIndented = true });
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(json, 0, json.Length);
                fs.Flush(flushToDisk: true);
            }
            // The move happens only after the temp file is fully written and flushed to disk, so a
            // failure before this point leaves settings.json untouched.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e)
        {
            // 失败不清内存，下次变更/重启时会再试。
            Warn($"settings: save failed ({e.GetType().Name}: {e.Message})");
            // Removing the temp file is best effort, and its own failure is swallowed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    // 仅在 writeLog 为 true 时写日志。
    private void Info(string msg) { if (_writeLog) AppLog.Info(msg); }
    private void Warn(string msg) { if (_writeLog) AppLog.Warn(msg); }

    /// <summary>
    /// Missing means no file exists. Corrupt means the file was read but is not a JSON object.
    /// Unreadable means the read itself threw.
    /// </summary>
    private enum ReadKind
    {
        Loaded,
        Missing,
        Corrupt,
        Unreadable,
    }
}
