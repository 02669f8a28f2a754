namespace SyveZa.Core;

/// <summary>Presentation recovery-prompt context; contributes no failure facts.</summary>
public sealed record RecoveryContext(bool LocalNetworkDown, bool HasServersAndCredentials);
