namespace SyveZa.Core;

/// <summary>
/// 路由设置相关重连判定。
/// 本类只收纯量.
/// </summary>
public static class RoutingReconnectRule {

    /// <summary>
    /// 重连判定:
    /// 无活动选择 = 不重连;
    /// mode 变 = 真(策略口径本身变了, 直接重连);
    /// country 设置变 = 真(跨境路由目标变了)。
    /// 比较对象是活动 <see cref="RoutingSelection"/> 里记下的设置。
    /// </summary>
    public static bool NeedsReconnect(RoutingSelection? active, RoutingModeSetting currentMode, RoutingCountrySetting currentCountry) {
        if (active is null) return false;
        if (active.ModeSetting != currentMode) return true;
        // This compares settings, not resolved countries. Auto detecting a different country never
        // triggers a reconnect here.
        if (active.CountrySetting != currentCountry) return true;
        return false;
    }
}
