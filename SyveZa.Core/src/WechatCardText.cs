namespace SyveZa.Core;

/// <summary>
/// Display text for the WeChat payment card.
/// </summary>
public sealed record WechatCardText(
    string NameKey,
    string Pay,
    string Struck,
    string Flag,
    string Pill,
    string Settle);
