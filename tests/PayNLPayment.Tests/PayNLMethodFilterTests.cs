/*
 * Tests PayNLMethodFilter: Filter picks the checkout options shown for an enabled list, amount in
 * minor units, currency, country and order mode, ordered by the config's country sequence, and
 * ImageUrls builds an option's image addresses. Options are built with one method each, so the
 * amount limits and option codes of that method decide whether the option shows.
 */
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLMethodFilterTests
{
    /// <summary>
    /// The tag is the id padded to six digits, as in the sequence lists; zero limits put no bound
    /// on the amount in any case below.
    /// </summary>
    private static PayNLCheckoutOption Option(int id, long min = 0, long max = 0, string optionCode = null) => new()
    {
        Tag = id.ToString("000000"),
        Id = id,
        PaymentMethods = new()
        {
            new PayNLMethodConfig { Id = id, MinAmount = min, MaxAmount = max, Options = optionCode == null ? null : new() { new PayNLMethodOption { Code = optionCode } } }
        }
    };

    [Fact]
    public void Filter_KeepsEnabledAllowedMethodsInTheCountrysSequence()
    {
        var config = new PayNLServiceConfig
        {
            CheckoutOptions = new()
            {
                Option(10, 100, 500000),  // iDEAL: EUR only
                Option(706, 100, 1000000),
                Option(PayNLDefaults.Przelewy24MethodId),  // PLN only
                Option(PayNLDefaults.BankTransferMethodId),
                Option(PayNLDefaults.SandboxMethodId),
                Option(999, optionCode: "field:birthdate")
            },
            CheckoutSequence = JObject.Parse("""{"NL":{"pay":["000706","000136"],"external":["000010"]},"all":{"pay":["000136"]}}""")
        };
        // Joins the tags of the shown options, so a case reads as one string.
        string Tags(string enabled, long amount, string currency, string country, bool after = false)
            => string.Join(",", PayNLMethodFilter.Filter(config, enabled, amount, currency, country, after).Select(o => o.Tag));

        // "" enables all; sandbox and methods asking for extra fields never show.
        Assert.Equal("000010,000706,000136", Tags("", 1000, "EUR", "NL"));
        // A semicolon-separated enabled list, spaces allowed, shows only the listed methods.
        Assert.Equal("000706,000136", Tags("000706; 000136", 1000, "EUR", "NL"));
        // In after-payment mode 000136 drops out.
        Assert.Equal("000010,000706", Tags("", 1000, "EUR", "NL", after: true));
        // Unknown country falls back to "all", the rest keep their order.
        Assert.Equal("000136,000010,000706", Tags("", 1000, "EUR", "BE"));
        // Currency-bound methods; amount limits count in EUR only.
        Assert.Equal("000706,000136", Tags("", 50, "USD", "NL"));
        // PLN drops the EUR-only 000010 and adds the PLN-only 002151.
        Assert.Equal("000706,000136,002151", Tags("", 1000, "PLN", "NL"));
        // 50 EUR is below the 100 minimum of both 000010 and 000706.
        Assert.Equal("000136", Tags("", 50, "EUR", "NL"));
        // 600000 is over 000010's 500000 maximum but within 000706's 1000000.
        Assert.Equal("000706,000136", Tags("", 600000, "EUR", "NL"));
    }

    [Fact]
    public void ImageUrls_ShowsABankGroupsMemberImagesUpToTheTileLimit()
    {
        var bank = new PayNLCheckoutOption
        {
            Tag = "bank:nl",
            Image = "/bank.png",
            PaymentMethods = new[] { "1", "2", "2", "3", "4", "5", "6" }.Select(n => new PayNLMethodConfig { Image = n + ".png" }).ToList()
        };
        var single = new PayNLCheckoutOption { Tag = "000010", Image = "/10.png", PaymentMethods = bank.PaymentMethods };
        var imageBase = PayNLDefaults.ImageBaseUrl;

        // A bank group shows its own image, then its members' distinct images, stopping after
        // four; the repeated "2.png" appears once.
        Assert.Equal(new[] { imageBase + "/bank.png", imageBase + "/1.png", imageBase + "/2.png", imageBase + "/3.png", imageBase + "/4.png" }, PayNLMethodFilter.ImageUrls(bank));
        // A single method shows only its own image, even with members listed.
        Assert.Equal(new[] { imageBase + "/10.png" }, PayNLMethodFilter.ImageUrls(single));
        // An absolute image URL is used as it is; only relative ones get ImageBaseUrl in front.
        single.Image = "https://static.pay.nl/10.png";
        Assert.Equal(new[] { single.Image }, PayNLMethodFilter.ImageUrls(single));
    }
}
