/*
 * Decides whether to leave the current server after a subscription list refresh. PoolFacts reads
 * the old and new lists to tell whether the connected server is in the slow pool and whether the
 * new list has a main line. Those two flags feed ShouldReconnect and Reason. Latest picks the
 * newest of three timestamps, and ListRefreshWanted says whether the next poll should fetch the
 * list again.
 */
using SyveZa.Models;

namespace SyveZa.Core;

/// 订阅刷新后当前服务器消失时的重连决策。
public static class SubscriptionReconnectPolicy
{
    /// 自动服务器切换上限：这个窗口内最多一次。
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(120);

    public static bool ShouldReconnect(string? currentServerId,
        bool serving,
        IReadOnlyCollection<string> newServerIds,
        DateTimeOffset? lastSwitchAt,
        DateTimeOffset now,
        bool currentIsSlowPool = false,
        bool newHasMainLine = false)
    {
        // 隧道没在跑或当前服务器仍在列表里：无事可做。
        if (!serving || currentServerId is null || newServerIds.Count == 0 ||
            newServerIds.Contains(currentServerId, StringComparer.Ordinal))
        {
            return false;
        }
        // 慢池被吞且新号有主线：无条件迁移，不受 120 s 上限约束。
        if (currentIsSlowPool && newHasMainLine)
        {
            return true;
        }
        // 客户端自动换服务器：距上次切换不足 Cooldown 则不换。
        return lastSwitchAt is not { } last || now - last >= Cooldown;
    }

    /// 自动切服务器的原因只有两个。
    public static string Reason(bool currentIsSlowPool, bool newHasMainLine)
    {
        return currentIsSlowPool && newHasMainLine ? "slow_pool_lifted" : "server_gone";
    }

    /// 列表刷新前后的事实：被连着的号是否慢池，新列表里是否有非慢池的号，旧列表是否全是慢池而新列表有主线。
    /// 被连着的号（按 Id 匹配）不在旧列表里时第一项为 false：无从判断。
    public static (bool currentIsSlowPool, bool newHasMainLine, bool leftSlowPool) PoolFacts(
        IReadOnlyList<ServerInfo> oldInfos,
        string? connectedName,
        IReadOnlyList<ServerInfo> newInfos)
    {
        // current stays null when connectedName is null or no old entry has that Id, and
        // IsSlow(null) is false.
        var current = connectedName is null
            ? null
            : oldInfos.FirstOrDefault(s => string.Equals(s.Id, connectedName, StringComparison.Ordinal));
        var newHasMainLine = newInfos.Any(s => !IsSlow(s.Pool));
        return (IsSlow(current?.Pool), newHasMainLine,
            newHasMainLine && oldInfos.Count > 0 && oldInfos.All(s => IsSlow(s.Pool)));
    }

    /// 取三个时间中最晚的一个；都为空时返回 null。
    public static DateTimeOffset? Latest(DateTimeOffset? signedIn, DateTimeOffset? claimed, DateTimeOffset? leftSlowPool)
    {
        DateTimeOffset? latest = null;
        foreach (var candidate in new[] { signedIn, claimed, leftSlowPool })
        {
            // Null candidates are skipped, and on equal values the earlier one is kept.
            if (candidate is { } v && (latest is null || v > latest.Value))
            {
                latest = v;
            }
        }

        return latest;
    }

    /// true = 下一轮轮询取新列表：免费用户，或已有信息但状态不是 active 或已到期。
    public static bool ListRefreshWanted(bool isFree, bool hasInfo, string? state, long expiresAt, long nowUnix)
    {
        return isFree || (hasInfo && (!string.Equals(state, "active", StringComparison.Ordinal) || expiresAt <= nowUnix));
    }

    /// 慢池自报。false = 主线。
    private static bool IsSlow(string? pool)
    {
        return string.Equals(pool, "slow", StringComparison.Ordinal);
    }
}
