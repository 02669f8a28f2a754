namespace SyveZa.Core;

/// <summary>One protocol feature-flag row: its key, optional value, use,
/// kind and owner.</summary>
public sealed record FlagRow(string Key, int? Value, FlagUse Use, FlagKind Kind, FlagOwner Owner);
