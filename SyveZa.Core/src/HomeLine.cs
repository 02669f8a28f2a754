namespace SyveZa.Core;

/// <summary>
/// One decision for the home status text: its kind and whether the retry and manage-devices
/// actions are shown.
/// </summary>
public sealed record HomeLine(HomeLineKind Kind, bool ShowRetry, bool ShowManageDevices);
