/*
 * Turns failures into FailureAttribution records by three routes. A host_failed payload is looked
 * up by id in FailureCatalog.HostIds. A host crash uses FailureCatalog.HostCrashed. A
 * UI-synthesized case carries only a whitelisted telemetry code. Each route composes the error
 * code through ErrorCodeComposer and picks a FailureExit, and host payloads also get a parsed
 * WinErr and a truncated reason from the detail text. The three synthesized attributions are built
 * once during type initialisation, so a telemetry string missing from the whitelist throws on
 * first use of the class.
 */
using System;
using System.Linq;

namespace SyveZa.Core;

/// <summary>归因三通道的 UI 侧折算（管道契约 §2）：把失败载荷变成错误码 + 反馈真相 + attrib 记录。
/// 引用载荷，零拷贝；无 UI/SCM 依赖（铁律 4）。</summary>
public static class FailureAttributor
{
    private const string HostStartFailedId = "host_start_failed",
        UnknownIdName = "unknown";

    /// <summary>host_failed 折算（由消息处理器先做跨账号鉴权）。</summary>
    public static FailureAttribution FromHostFailed(string id, int wireCode, string wireLocus, string detail)
    {
        ArgumentNullException.ThrowIfNull(id);
        // An id that is absent from the table falls back to the unknown entry and sets UnknownId,
        // while the wire id itself is still kept as WireId.
        var entry = HostEntry(id);
        var unknownId = entry == null;
        entry ??= HostEntry(UnknownIdName)
            ?? throw new InvalidOperationException("FailureCatalog.HostIds 里没有 unknown 这一条");
        // 表缺失统一折叠无 WireMismatch 标志（避免双重归因）。
        var mismatch = !unknownId && (wireCode != entry.Code
            || !string.Equals(wireLocus, FailureLoci.ToWire(entry.Locus), StringComparison.Ordinal));
        // Only host_start_failed routes to ExitBegin with the connect.fail.hint key. Every other
        // host entry, including the unknown fallback, uses its catalog message and OpenRetry.
        var isExitBegin = string.Equals(entry.Id, HostStartFailedId, StringComparison.Ordinal);
        return new FailureAttribution(id, entry,
            ErrorCodeComposer.Compose(entry),
            isExitBegin ? "connect.fail.hint" : FailureMessage.For(entry),
            isExitBegin ? FailureExit.ExitBegin : FailureExit.OpenRetry,
            WinErrParser.Parse(detail),
            FailureReason.Truncate(detail),
            unknownId, mismatch);
    }

    /// <summary>按 id 在 FailureCatalog.HostIds 中查条目；查不到为 null。</summary>
    private static FailureEntry? HostEntry(string id) => FailureCatalog.HostIds.FirstOrDefault(
        e => string.Equals(e.Id, id, StringComparison.Ordinal));

    /// <summary>host_failed 载荷的折算入口。</summary>
    public static FailureAttribution FromHostFailed(HostFailed failed)
    {
        ArgumentNullException.ThrowIfNull(failed);
        return FromHostFailed(failed.Id, failed.Code, failed.Locus, failed.Detail);
    }

    /// <summary>宿主非预期退出（连接态 → 重连）。</summary>
    public static FailureAttribution HostCrashed()
    {
        // A crash has no payload, so WinErr is null, Reason is empty and neither flag is set.
        var entry = FailureCatalog.HostCrashed;
        return new FailureAttribution(entry.Id, entry,
            ErrorCodeComposer.Compose(entry), FailureMessage.For(entry),
            FailureExit.Async, null, string.Empty, false, false);
    }

    /// <summary>UI 合成条线（管道契约）：无载荷、无 attrib；telemetry 必须是白名单。</summary>
    private static FailureAttribution Synthesized(string telemetry, FailureExit exit)
    {
        // The telemetry string must match a whitelist entry exactly by ordinal comparison.
        // Otherwise this throws, which for the static properties below happens at type
        // initialisation.
        var code = FailureCatalog.UiSynthesizedTelemetry.FirstOrDefault(
                       c => string.Equals(c, telemetry, StringComparison.Ordinal))
                   ?? throw new InvalidOperationException(
                       "FailureCatalog.UiSynthesizedTelemetry 里没有 " + telemetry);
        // Synthesized attributions have no wire id, catalog entry or message key.
        return new FailureAttribution(string.Empty, null, code, null,
            exit, null, string.Empty, false, false);
    }

    public static FailureAttribution HostNotReady { get; } =
        Synthesized("ne.host_not_ready", FailureExit.SyncManagerNotReady);

    public static FailureAttribution SwitchTeardownTimeout { get; } =
        Synthesized("ne.switch_teardown_timeout", FailureExit.SilentTeardown);

    /// <summary>用户主动断开：静默拆除，不弹提示（用户行为已自明）。</summary>
    public static FailureAttribution SupersededByDisconnect { get; } =
        Synthesized("ne.superseded_by_disconnect", FailureExit.SilentTeardown);
}

/// <summary>归因载荷；UnknownId/WireMismatch 是谎报与失配标志，不改 UI 归档（铁律 4）。</summary>
public sealed record FailureAttribution(
    string WireId,
    FailureEntry? Entry,
    string ErrorCode,
    string? MessageKey,
    FailureExit Exit,
    uint? WinErr,
    string Reason,
    bool UnknownId,
    bool WireMismatch);
