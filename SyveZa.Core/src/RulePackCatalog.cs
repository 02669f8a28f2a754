/*
 * Holds static naming and lookup data for per-country rule packs: a directory name, a file name
 * built from the country tag, a fixed hex key string, and per-country domestic DNS resolver
 * addresses.
 */
using System;
using System.Collections.Generic;

namespace SyveZa.Core;

public static class RulePackCatalog
{
    public const string DirectoryName = "nsrules";

    private const string PubkeyRaw =
        "8c5db3a770ff9e710bb628d6d991dfc08985d94d1c5d214ed93871c5c1c3a5c5";

    public static string RulesPubkeyHex => PubkeyRaw;

    public static string FileName(PackCountry country) =>
        "nsrules-" + CountryResolver.Tag((PackCountry?)country) + ".bin";

    /// <summary>
    /// Only Cn, Ru and Ir are accepted and any other value throws; Ir returns an empty list, so
    /// callers must handle having no resolvers.
    /// </summary>
    public static IReadOnlyList<string> DomesticDns(PackCountry country) => country switch
    {
        PackCountry.Cn => CnDns,
        PackCountry.Ru => RuDns,
        PackCountry.Ir => IrDns,
        _ => throw new ArgumentOutOfRangeException(nameof(country)),
    };

    private static readonly IReadOnlyList<string> CnDns =
        Array.AsReadOnly(new[] { "223.5.5.5", "119.29.29.29" });

    private static readonly IReadOnlyList<string> RuDns =
        Array.AsReadOnly(new[] { "77.88.8.8", "77.88.8.1" });

    private static readonly IReadOnlyList<string> IrDns = Array.AsReadOnly(Array.Empty<string>());
}
