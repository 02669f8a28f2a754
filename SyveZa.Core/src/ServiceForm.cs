namespace SyveZa.Core;

/// <summary>
/// 服务形态。
/// </summary>
public sealed record ServiceForm(IServiceHostLauncher Launcher);
