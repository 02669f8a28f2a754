namespace SyveZa.Core;

/// <summary>
/// Windows' binding outcome for the HOST channel: exactly `Ready` or `NotReady`.
/// `NotReady` is either a service reason or a decoded local reason.
/// </summary>
public abstract record HostReadiness
{
    /// <summary>`host_info` parsed.</summary>
    public sealed record Ready(HostInfo Info) : HostReadiness;

    /// <summary>Terminal not-ready answer (service reason or local decode failure).</summary>
    public sealed record NotReady(HostNotReadyReason Reason, string? Detail = null) : HostReadiness;

    /// <summary>
    /// The private constructor limits derivation to the nested records, so the outcome is exactly
    /// Ready or NotReady.
    /// </summary>
    private HostReadiness() { }
}
