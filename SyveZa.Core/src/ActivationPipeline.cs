namespace SyveZa.Core;

/// <summary>Provider hints for the hy2 signing request (no fields).</summary>
public sealed record Hy2Hints
{
}

/// <summary>
/// The per-entry activation request: the entry name, the quiet flag and the
/// in-memory provider hints.
/// </summary>
public sealed record EngineConfigRequest(string EntryName, bool Quiet, Hy2Hints Hints);
