namespace SyveZa.Core;

/// <summary>
/// Wire spelling of a terminal <see cref="PayOutcome"/>.
/// </summary>
public static class PayOutcomeWire
{
    /// <summary>
    /// Any value outside the four, including a cast of an undefined integer, throws.
    /// </summary>
    public static string ToWire(this PayOutcome outcome) => outcome switch
    {
        PayOutcome.Paid => "paid",
        PayOutcome.Unpaid => "unpaid",
        PayOutcome.RefreshFailed => "refresh_failed",
        PayOutcome.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
    };
}
