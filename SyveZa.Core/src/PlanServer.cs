namespace SyveZa.Core;

/// <summary>
/// Display-ready facts for one sing-box outbound tag, extracted from the cached
/// config plan (§8).
/// </summary>
public sealed record PlanServer(
    string Name,
    string Rail,   // one kind token: hy2|reality|direct|others
    string Host,
    int Port,
    int ProbePort, // probe port; 0 = unannounced, never probed
    string BaseName,
    PlanServerHint? Hint = null);
