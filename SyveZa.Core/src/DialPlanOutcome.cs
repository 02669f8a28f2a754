/*
 * The private constructor limits subtypes to Planned, which carries a plan, and Aborted, which
 * carries a reason.
 */
namespace SyveZa.Core;

/// <summary>撥號計畫結果：成功產出計畫，或中止並附原因。</summary>
public abstract record DialPlanOutcome
{
    private DialPlanOutcome()
    {
    }

    public sealed record Planned(DialPlan Plan) : DialPlanOutcome;

    public sealed record Aborted(string Reason) : DialPlanOutcome;
}
