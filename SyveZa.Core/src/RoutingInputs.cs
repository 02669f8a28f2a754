using System;

namespace SyveZa.Core;

/// <summary>
/// 判定入参快照:只读数据。
/// <c>Windows→IANA</c> 时区映射在判定时按 <see cref="WindowsTimeZoneId"/> 与 <see cref="Territory"/> 做。
/// </summary>
/// <param name="Mode">路由模式设置(Smart/Global)。</param>
/// <param name="Country">国家设置(Auto 或手动)。</param>
/// <param name="Language">UI 语言(短名或完整名)。</param>
/// <param name="WindowsTimeZoneId">Windows 时区 ID;未知则 <c>null</c>。</param>
/// <param name="Territory">地区码,供 <c>Windows→IANA</c> 映射使用;未知则 <c>null</c>。</param>
/// <param name="Geo">Geo 观测(国家码, pollAt);未过滤过期的 Geo。</param>
/// <param name="Node">订阅节点国家(国家码, updatedAt);无已知节点则 <c>null</c>。</param>
public sealed record RoutingInputs(RoutingModeSetting Mode, RoutingCountrySetting Country, string Language, string? WindowsTimeZoneId, string? Territory, (string Iso, DateTimeOffset At)? Geo, (string Iso, DateTimeOffset At)? Node);
