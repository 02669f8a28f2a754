/*
 * Builds a failure entry's error code as an origin prefix plus the unchanged Id: engine. for
 * EngineTable and ne. for Host and Ui; any other origin value throws.
 */
using System;

namespace SyveZa.Core;

/// <summary>失败归因语汇的唯一组码规则（冻结契约）：前缀 + 原 snake。</summary>
public static class ErrorCodeComposer
{
    public static string Compose(FailureEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var prefix = entry.Origin switch
        {
            FailureOrigin.EngineTable => "engine.",
            FailureOrigin.Host => "ne.",
            // UI 来源的条目与宿主条目共用 ne. 前缀。
            FailureOrigin.Ui => "ne.",
            _ => throw new ArgumentOutOfRangeException(nameof(entry)),
        };
        // For example, a Host entry with Id host_start_failed gives ne.host_start_failed.
        return prefix + entry.Id;
    }
}
