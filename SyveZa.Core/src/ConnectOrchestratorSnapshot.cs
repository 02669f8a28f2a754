/*
 * Immutable record of the connect orchestrator's state at one moment: tunnel status, busy flag,
 * notice, connected server, error and phase.
 */
namespace SyveZa.Core;

public sealed record ConnectOrchestratorSnapshot(
    TunnelStatus Status,
    NSStatus Presented,
    bool Busy,
    string NoticeKey,
    ConnectOrchestratorSnapshot.NoticeTone Tone,
    string ConnectedServer,
    string ErrorKey,
    ConnectOrchestrator.Phase Phase)
{
    public enum NoticeTone { None, Muted, Warning, Error }
    /// <summary>
    /// Only Connected and Degraded carry a start time; every other status yields null.
    /// </summary>
    public DateTimeOffset? ConnectedSince => Status switch
    {
        TunnelStatus.Connected c => c.Since,
        TunnelStatus.Degraded d => d.Since,
        _ => null,
    };
}
