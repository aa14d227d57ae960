/*
 * Checks that PayNLProductBuilder.Build turns a cart snapshot into payment product lines whose Sum
 * equals the requested charge in minor units. Any gap it has to cover is added as a rounding line
 * and reported through the out parameter.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLProductBuilderTests
{
    [Fact]
    public void Build_AddsRoundingLineSoLinesSumToTheCharge()
    {
        var snapshot = new PayNLCartSnapshot
        {
            SubTotalInclTax = 10m,
            SubTotalExclTax = 8.26m,
            Items = { new PayNLSnapshotItem { ProductId = 1, Name = "Mug", Quantity = 3, UnitPriceInclTax = 3.3333m, PriceInclTax = 10m, PriceExclTax = 8.26m } }
        };

        // No whole-cent unit price times 3 gives 10.00, so the lines before the rounding line come
        // to 999 and the expected rounding of 1 brings them to 1000. The currency goes in
        // lowercase as "eur" to show that every line carries it upper-cased.
        var lines = PayNLProductBuilder.Build(snapshot, 1m, "eur", 1000, out var rounding);

        Assert.Equal(1, rounding);
        Assert.Equal(PayNLProductBuilder.TypeRounding, lines[^1].Type);
        Assert.Equal(1000, PayNLProductBuilder.Sum(lines));
        Assert.All(lines, l => Assert.Equal("EUR", l.Price.Currency));
    }

    [Fact]
    public void Build_AddsTrimmedItemsAsHandlingAndReductionsAsNegativeLines()
    {
        var snapshot = new PayNLCartSnapshot
        {
            SubTotalInclTax = 30m,
            SubTotalExclTax = 24.79m,
            SubTotalDiscountInclTax = 5m,
            SubTotalDiscountExclTax = 4.13m,
            OrderDiscount = 2m,
            GiftCards = { 3m, 0m },
            RewardPointsAmount = 1m,
            TaxRatesMinor = { 900, 2100 },
            Items = { new PayNLSnapshotItem { ProductId = 1, Sku = "MUG", Name = "Mug", Quantity = 2, UnitPriceInclTax = 10m, PriceInclTax = 20m, PriceExclTax = 16.53m } }
        };

        // Sum counts the article line's 1000 twice for quantity 2. That 2000, plus 1000 handling
        // for the part of the 30.00 subtotal the items do not cover, minus 500, 200, 300 and 100,
        // gives 1900, so rounding is 0. The zero gift card adds no line.
        var lines = PayNLProductBuilder.Build(snapshot, 1m, "EUR", 1900, out var rounding);

        Assert.Equal(0, rounding);
        Assert.Equal(new[]
        {
            ("MUG", PayNLProductBuilder.TypeArticle, 1000L),
            ("cart-handling", PayNLProductBuilder.TypeHandling, 1000L),
            ("cart-discount", PayNLProductBuilder.TypeDiscount, -500L),
            ("order-discount", PayNLProductBuilder.TypeDiscount, -200L),
            ("gift-card", PayNLProductBuilder.TypeGiftCard, -300L),
            ("reward-points", PayNLProductBuilder.TypeDiscount, -100L)
        }, lines.Select(l => (l.Id, l.Type, l.Price.Value)));
        // The handling line is expected at 21 percent, matching the 2100 entry of TaxRatesMinor.
        Assert.Equal(21m, lines[1].VatPercentage);
        Assert.Equal(1900, PayNLProductBuilder.Sum(lines));
    }
}
