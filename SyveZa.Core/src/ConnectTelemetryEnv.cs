/*
 * Carries optional telemetry context; every field is nullable, so unknown values stay null.
 */
namespace SyveZa.Core;

public sealed record ConnectTelemetryEnv(
    bool? HasSubscription,
    int? TzOffsetMin,
    string? LocaleRegion,
    string? AppBuild);
