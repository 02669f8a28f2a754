/*
 * Builds the subtitle text for a plan's membership card: a shown price, an optional struck-through
 * price, a corner flag, a savings pill and a settle line. Build picks the currency block by
 * language and resolves all display text through the caller's lookup function. It then tries the
 * branches in order: first-order price, then promo, then quarterly against three monthly payments,
 * then price only. Savings always go through SavePill, so a failed subtraction just drops the
 * pill.
 */
using System;
using System.Collections.Generic;
using SyveZa.Models;

namespace SyveZa.Core;

/// <summary>
/// 会员卡副标题的价格换算。
///
/// 套餐折扣用「立省 ¥ xx」做角标。
/// 所有展示文案都从调用方传入的字符串表取，本类只拼装数字和换算。
/// </summary>
public static class WechatCardPrice
{
    /// <summary>
    /// Keys handed to the caller's text lookup in Build; these strings are never shown directly.
    /// </summary>
    public const string KeyApproxPrefix = "plans.approx.prefix";
    public const string KeyFlagFirstOrder = "plans.flag.first_order";
    public const string KeyFlagLaunch = "plans.flag.launch";
    public const string KeySavePill = "plans.save.pill";
    public const string KeySettleShort = "plans.settle.short";

    /// <summary>称呼的 String Table 键；只有当前在用卡面的档位才有（见 <see cref="PlanNames"/>）。</summary>
    public static string? NameKeyOf(string planId) => planId switch
    {
        "year" => "plans.yearly",
        "quarterly" => "plans.quarterly",
        "month" => "plans.monthly",
        "week" => "plans.sevendays",
        _ => null
    };

    /// <summary>分享码里的 plan_type 对应的称呼键；没有对应卡面的档位没有键。</summary>
    public static string? PaidNameKeyOf(string infoPlanType) =>
        NameKeyOf(CurrentPlanCard.CardIdOfNameKey(PlanNames.NameKey(infoPlanType)));

    /// <summary>
    /// 把一句 String Table 模板里的 <c>{0}</c> 换成价格。
    /// Fill 只认这一个占位符：模板里多出来 C# 数字格式符 {0:P0} 之类的会原样漏出来。
    /// </summary>
    internal static string Fill(string template, string value) =>
        template.Replace("{0}", value, StringComparison.Ordinal);

    /// <summary>
    /// 促销截止日，按北京时间（UTC+8）走。
    /// 中文写成「6月1日」，英文缩成「Jun 1」。
    /// </summary>
    private static readonly string[] EnglishMonths =
    {
        "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
    };

    internal static string PromoDeadline(long untilUnixSeconds, bool zh)
    {
        // The timestamp is shifted to UTC+8 before reading the day, so an instant late in the UTC
        // day can land on the next calendar day. FromUnixTimeSeconds throws for values outside
        // DateTimeOffset's range.
        var d = DateTimeOffset.FromUnixTimeSeconds(untilUnixSeconds).ToOffset(TimeSpan.FromHours(8));
        string day = d.Day.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return zh
            ? d.Month.ToString(System.Globalization.CultureInfo.InvariantCulture) + "月" + day + "日"
            : EnglishMonths[d.Month - 1] + " " + day;
    }

    /// <summary>
    /// 价目里的价格换算成当前用户的「预计应收」；bare 时用 ApproxPriceText.Bare 去掉前缀。
    /// 没有预计应收就原样返回价目价。
    /// </summary>
    internal static string ApproxOf(string? approxTotal, int amountMinor, string price, int minor, bool bare, string prefix)
    {
        // A null estimate skips scaling entirely; a null result from Scaled falls back to the list
        // price as well.
        var approx = approxTotal is null ? null
            : ApproxPriceText.Scaled(approxTotal, minor, amountMinor);
        if (approx is null) return price;
        return bare ? ApproxPriceText.Bare(approx, prefix) : approx;
    }

    /// <summary>
    /// 立省是划线价与实付价的差；算不出就省略（返回 null），
    /// 不凭空编一个省多少。
    /// </summary>
    internal static string? SavePill(string struckText, string payText, string prefix, string pillTemplate)
    {
        // Only the paid side has its prefix stripped before subtracting; a null from Saving means
        // no pill, not a zero saving.
        var saving = ApproxPriceText.Saving(struckText, ApproxPriceText.Bare(payText, prefix), prefix);
        return saving is null ? null : Fill(pillTemplate, saving);
    }

    /// <summary>
    /// 组出一张订阅计划的会员卡副标题。按优先级：
    ///  （一）有首单价且没用过 7 天试用 → 首单价、划线价、首单角标和立省；
    ///  （二）有促销 → 现价、原价划线、截止日角标和立省；
    ///  （三）季付、价目里有月付且三个月月付比季付贵 → 三个月月付做划线价，再给立省；
    ///  （四）其余只给价格。
    /// </summary>
    public static WechatCardText Build(PlanDTO plan, IReadOnlyList<PlanDTO> plans,
        bool? trial7Used, bool zh, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(plans);
        ArgumentNullException.ThrowIfNull(text);

        // Chinese display uses the CNY block and every other language the USD block, for every
        // branch below.
        var money = zh ? plan.Cny : plan.Usd;
        string prefix = text(KeyApproxPrefix);
        string pillTemplate = text(KeySavePill);
        string settle = text(KeySettleShort);
        string? name = NameKeyOf(plan.Id);
        // An empty estimate counts as missing, so the shown price falls back to the list price.
        string payText = string.IsNullOrEmpty(money.ApproxTotal) ? money.Price : money.ApproxTotal;
        // Scales the price the card shows, so without an estimate the list price is scaled.
        string Approx(int minor, bool bare = false)
            => ApproxOf(payText, money.AmountMinor, money.Price, minor, bare, prefix);
        string? Save(string struckText, string paidText) => SavePill(struckText, paidText, prefix, pillTemplate);

        PlanFirstPurchase? fp = plan.FirstPurchase;
        // A null trial flag is treated as not used, so unknown users still get the first-order
        // offer.
        if (fp is not null && trial7Used != true)
        {
            // The first-order price is scaled against the raw estimate rather than payText, so
            // without an estimate the first-order list price is shown unchanged.
            string firstText = ApproxOf(money.ApproxTotal, money.AmountMinor, fp.Price, fp.AmountMinor, false, prefix);
            return new(name, firstText, ApproxPriceText.Bare(payText, prefix),
                text(KeyFlagFirstOrder), Save(payText, firstText), Fill(settle, fp.Price));
        }

        PlanPromo? promo = plan.Promo;
        if (promo is not null)
        {
            // The regular price is scaled against the estimate and stripped of its prefix, because
            // it is shown struck through next to payText.
            string regularText = ApproxOf(money.ApproxTotal, money.AmountMinor, promo.RegularPrice, promo.RegularAmountMinor, true, prefix);
            return new(name, payText, regularText,
                Fill(text(KeyFlagLaunch), PromoDeadline(promo.Until, zh)),
                Save(regularText, payText), Fill(settle, money.Price));
        }

        // Only the plan whose id is exactly "quarterly" is compared; a missing monthly plan or a
        // cheaper three-month total falls through to price only.
        if (string.Equals(plan.Id, "quarterly", StringComparison.Ordinal))
        {
            PlanDTO? month = FindMonth(plans);
            if (month is not null)
            {
                var monthly = zh ? month.Cny : month.Usd;
                // For example, a monthly price of 3000 minor units gives 9000, which beats a
                // quarterly price of 8000, so 9000 is shown struck through.
                int monthsMinor = monthly.AmountMinor * 3;
                if (monthsMinor > money.AmountMinor)
                {
                    string struckText = Approx(monthsMinor, bare: true);
                    return new(name, payText, struckText, null,
                        Save(struckText, payText), Fill(settle, money.Price));
                }
            }
        }

        // Fallback: there is no struck price, flag or pill, and the settle line still carries the
        // list price.
        return new(name, payText, null, null, null, Fill(settle, money.Price));
    }

    private static PlanDTO? FindMonth(IReadOnlyList<PlanDTO> plans)
    {
        // Returns the first plan with id "month" and ignores any later duplicates.
        foreach (var p in plans)
            if (string.Equals(p.Id, "month", StringComparison.Ordinal)) return p;
        return null;
    }
}
