/*
 * Checks how WechatCardPrice.Build picks the paid price, struck price, savings pill and settle
 * text for a plan when no estimated total is given. The price texts come through a lookup
 * delegate. That delegate indexes a fixed dictionary, so Build asking for any other key would
 * throw KeyNotFoundException and fail the test.
 */
using SyveZa.Core;
using SyveZa.Models;
using Xunit;

namespace SyveZa.Core.Tests;

public class WechatCardPriceTests
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        [WechatCardPrice.KeyApproxPrefix] = "≈",
        [WechatCardPrice.KeyFlagFirstOrder] = "First order",
        [WechatCardPrice.KeyFlagLaunch] = "Launch price until {0}",
        [WechatCardPrice.KeySavePill] = "Save {0}",
        [WechatCardPrice.KeySettleShort] = "Charged {0}",
    };

    [Fact]
    public void WithoutAnEstimatedTotalTheOfferAndRegularPricesComeFromThePlan()
    {
        var week = new PlanDTO
        {
            Id = "week",
            Usd = new PlanPrice { Price = "HK$16.27", AmountMinor = 1627 },
            FirstPurchase = new PlanFirstPurchase { Price = "HK$8.13", AmountMinor = 813 },
        };
        var month = new PlanDTO { Id = "month", Usd = new PlanPrice { Price = "HK$56.97", AmountMinor = 5697 } };
        var quarterly = new PlanDTO { Id = "quarterly", Usd = new PlanPrice { Price = "HK$138.37", AmountMinor = 13837 } };
        var year = new PlanDTO
        {
            Id = "year",
            Usd = new PlanPrice { Price = "HK$347.67", AmountMinor = 34767 },
            Promo = new PlanPromo { Until = 1798732799, RegularPrice = "HK$683.71", RegularAmountMinor = 68371 },
        };

        // A first purchase pays the offer price, and the regular price is struck: 1627 − 813 = 814
        // minor units, shown as HK$8.14.
        var first = WechatCardPrice.Build(week, [week, year], false, false, k => Texts[k]);
        Assert.Equal(("HK$8.13", "HK$16.27", "Save HK$8.14", "Charged HK$8.13"), (first.Pay, first.Struck, first.Pill, first.Settle));

        // A promo strikes its regular price: 68371 − 34767 = 33604, shown as HK$336.04.
        var promo = WechatCardPrice.Build(year, [week, year], false, false, k => Texts[k]);
        Assert.Equal(("HK$347.67", "HK$683.71", "Save HK$336.04"), (promo.Pay, promo.Struck, promo.Pill));

        // With no offer, the struck price here equals three months at the month price: 3 × 5697 =
        // 17091 (HK$170.91). The pill is 17091 − 13837 = 3254, shown as HK$32.54.
        var threeMonths = WechatCardPrice.Build(quarterly, [week, month, quarterly, year], false, false, k => Texts[k]);
        Assert.Equal(("HK$138.37", "HK$170.91", "Save HK$32.54"), (threeMonths.Pay, threeMonths.Struck, threeMonths.Pill));
    }
}
