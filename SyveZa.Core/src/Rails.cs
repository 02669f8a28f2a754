/*
 * Names the four transport rails as string constants and gathers them in a fixed read-only list,
 * in the order Hy2, Reality, Naive, Cdn.
 */
using System;
using System.Collections.Generic;

namespace SyveZa.Core;

/// <summary>The transport rail names.</summary>
public static class Rails
{
    public const string Hy2 = "hy2";
    public const string Reality = "reality";
    public const string Naive = "naive";
    public const string Cdn = "cdn";

    public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[] { Hy2, Reality, Naive, Cdn });
}
