/*
 * Carries the wrapped key and clock offset that EngineConfigBuilder writes into the hy2 block.
 */
using System.Globalization;

namespace SyveZa.Core;

/// <summary>Signed hy2 credential material (fields only).</summary>
public sealed record Hy2SignedMaterial(string KeyWrapped, int ClockOffsetSecs)
{
    /// <summary>
    /// Prints only the wrapped key's length, or -1 when null, never the key text itself.
    /// </summary>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"Hy2SignedMaterial {{ key_wrapped len={KeyWrapped?.Length ?? -1} }}");
}
