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

        var lines = PayNLProductBuilder.Build(snapshot, 1m, "eur", 1000, out var rounding);

        Assert.Equal(1, rounding);
        Assert.Equal(PayNLProductBuilder.TypeRounding, lines[^1].Type);
        Assert.Equal(1000, PayNLProductBuilder.Sum(lines));
        Assert.All(lines, l => Assert.Equal("EUR", l.Price.Currency));
    }
}
