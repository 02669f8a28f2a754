/*
 * Keeps the ordered list of control-plane hosts the client tries: fixed seed hosts, hosts learned
 * and stored as a JSON list in AppSettings, and the last host that succeeded. HostPool rebuilds
 * that order on every call, while RecordSuccess and Learn update the stored state. ShouldRotate
 * tells a caller whether a failed request should move on to the next host in the pool. IsValidHost
 * filters learned and last-good hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace SyveZa.Services;

/// <summary>
/// 控制面一主双备 + 学习主机名单。
/// </summary>
public static class ControlPlane
{
    public const int MaxHostsPerRequest = 3;

    private const string KeyLearned = "ns.controlPlane.learnedHosts";
    private const string KeyLastGood = "ns.controlPlane.lastGoodHost";

    public static readonly string[] SeedHosts = ["https://cp-primary.example", "https://cp-backup.example"];

    /// <summary>
    /// 请求顺序：上次成功的主机（须在种子或已学习名单内）→ 种子 → 已学习，去重。
    /// </summary>
    public static List<string> HostPool()
    {
        var pool = new List<string>(4);
        var learned = LearnedHosts();
        var lastGood = AppSettings.GetString(KeyLastGood);
        // The stored last-good host goes first only if it still validates and is a seed or learned
        // host, so a dropped host is not tried ahead of the rest. Example: if lastGood equals the
        // second seed, the order after Distinct is second seed, first seed, then learned hosts.
        if (!string.IsNullOrEmpty(lastGood) && IsValidHost(lastGood)
            && (SeedHosts.Contains(lastGood) || learned.Contains(lastGood)))
            pool.Add(lastGood);
        pool.AddRange(SeedHosts);
        pool.AddRange(learned);
        return pool.Distinct().ToList();
    }

    /// <summary>
    /// The pool is never empty because the seeds are always added. Its first entry is normally the
    /// last-good host.
    /// </summary>
    public static string PrimaryApiBase() => HostPool()[0] + "/api/v2";

    public static void RecordSuccess(string host)
    {
        if (AppSettings.GetString(KeyLastGood) != host)
            AppLog.Info("control-plane: last good host is now " + host);
        AppSettings.SetString(KeyLastGood, host);
    }

    private static List<string> LearnedHosts()
    {
        try
        {
            var raw = AppSettings.GetString(KeyLearned);
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            // Any parse failure, including a stored value that is not a string array, yields an
            // empty list rather than an exception. Null and invalid entries are dropped.
            return (JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>())
                .Where(h => h != null && IsValidHost(h))
                .Distinct()
                .ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>把新的合法主机并入已学习名单（种子主机不入名单）。</summary>
    public static void Learn(IEnumerable<string> hosts)
    {
        var fresh = hosts.Where(IsValidHost).ToList();
        if (fresh.Count == 0) return;
        var merged = LearnedHosts().Concat(fresh)
            .Where(h => !SeedHosts.Contains(h))
            .Distinct()
            .ToList();
        // The stored list is read again only to compare counts for the log line. The merged list
        // is saved even when its contents did not change.
        var before = LearnedHosts().Count;
        AppSettings.SetString(KeyLearned, JsonSerializer.Serialize(merged));
        if (merged.Count != before)
            AppLog.Info($"control-plane: learned hosts {before} -> {merged.Count}");
    }

    // 只接受 https 的纯主机地址：无路径、无查询、无片段。
    private static bool IsValidHost(string s)
    {
        if (!s.StartsWith("https://", StringComparison.Ordinal)) return false;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return false;
        return !string.IsNullOrEmpty(uri.Host)
            && (uri.AbsolutePath == "" || uri.AbsolutePath == "/")
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// 该异常是否应换下一台主机重试。取消/超时与 IO 错误只对 GET 轮换；
    /// TLS 认证失败总是轮换；套接字错误只在连接类错误时轮换。
    /// </summary>
    public static bool ShouldRotate(Exception e, HttpMethod method)
    {
        var isGet = method == HttpMethod.Get;
        // Cancellation is checked only on the outer exception. In the walk, the first
        // AuthenticationException, SocketException or IOException found decides. Example:
        // HttpRequestException wrapping IOException wrapping a ConnectionReset SocketException
        // stops at the IOException, so it rotates for GET but not for POST.
        if (e is OperationCanceledException) return isGet;
        for (Exception? cur = e; cur != null; cur = cur.InnerException)
        {
            if (cur is AuthenticationException) return true;
            if (cur is SocketException se)
                return se.SocketErrorCode is SocketError.NetworkUnreachable
                    or SocketError.ConnectionReset
                    or SocketError.ConnectionRefused
                    or SocketError.HostUnreachable
                    or SocketError.HostNotFound
                    or SocketError.TryAgain;
            if (cur is IOException) return isGet;
        }
        return false;
    }
}
