using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>诊断报告的一个展示用分节。</summary>
/// <param name="Redact">本节原始行内含隐私内容（域/内网端点）须脱敏。</param>
/// <param name="Trimmable">整段单行超长时可局部丢弃（铁律 11）。</param>
public sealed record DiagSection(
    string Title,
    IReadOnlyList<string> Lines,
    bool Redact = false,
    bool Trimmable = false);
