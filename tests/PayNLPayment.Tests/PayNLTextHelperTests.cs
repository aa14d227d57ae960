/*
 * Pins how PayNLTextHelper cleans order references and phone numbers and which URLs it accepts for
 * API calls and callbacks. Also pins how PayNLAddressHelper.Split breaks an address into street,
 * number and extension.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLTextHelperTests
{
    [Fact]
    public void ReferenceAndPhone_AreCleanedToWhatPayAccepts()
    {
        // Outer spaces and signs such as # and ! are removed, and a run of separators like "/_"
        // becomes one hyphen. The 127-character cap also drops the hyphen left at the cut. The
        // second argument is used when nothing remains; without it the result is null.
        Assert.Equal("Order-12-34", PayNLTextHelper.Reference(" #Order 12/_34! "));
        Assert.Equal(new string('a', 127), PayNLTextHelper.Reference(new string('a', 127) + "-" + new string('b', 10)));
        Assert.Equal("55", PayNLTextHelper.Reference("###", "55"));
        Assert.Null(PayNLTextHelper.Reference("###"));

        // The 0 inside (0) is kept as a digit, while a leading 00 becomes +. Numbers as short as
        // four digits, or as long as 31, give null.
        Assert.Equal("+310612345678", PayNLTextHelper.Phone("+31 (0)6 1234-5678"));
        Assert.Equal("+31612345678", PayNLTextHelper.Phone("0031 6 12345678"));
        Assert.Null(PayNLTextHelper.Phone("12-34"));
        Assert.Null(PayNLTextHelper.Phone(new string('1', 31)));
    }

    [Fact]
    public void Urls_OnlyPayHostsForTheApiAndNoLocalHostsForCallbacks()
    {
        // Host matching ignores case, but the URL must be absolute and use https, the default port
        // and the exact host.
        Assert.True(PayNLTextHelper.IsAllowedApiUrl("https://REST-API.pay.nl/v2/transactions/1"));
        Assert.False(PayNLTextHelper.IsAllowedApiUrl("http://rest-api.pay.nl/v2"));
        Assert.False(PayNLTextHelper.IsAllowedApiUrl("https://rest-api.pay.nl:8443/v2"));
        Assert.False(PayNLTextHelper.IsAllowedApiUrl("https://rest-api.pay.nl.evil.example/v2"));
        Assert.False(PayNLTextHelper.IsAllowedApiUrl("/v2/transactions/1"));

        Assert.True(PayNLTextHelper.IsPublicUrl("https://shop.example/exchange"));
        Assert.All(new[] { "http://localhost:5000/x", "https://127.0.0.1/x", "http://[::1]/x", "http://0.0.0.0/x", "ftp://shop.example/x", "/x" },
            url => Assert.False(PayNLTextHelper.IsPublicUrl(url)));
    }

    [Fact]
    public void Split_FindsStreetNumberAndExtension()
    {
        // An extension can follow a hyphen or a space, and a number written before the street is
        // still found. A separate number field like "Floor 2" gives null.
        Assert.Equal(new PayNLAddressHelper.StreetParts("Kalverstraat", "12", "A"), PayNLAddressHelper.Split(" Kalverstraat  12-A "));
        Assert.Equal(new PayNLAddressHelper.StreetParts("Rue de la Paix", "5", "bis"), PayNLAddressHelper.Split("Rue de la Paix 5 bis"));
        Assert.Equal(new PayNLAddressHelper.StreetParts("Main Street", "221b", ""), PayNLAddressHelper.Split("221b Main Street"));
        Assert.Equal(new PayNLAddressHelper.StreetParts("Kalverstraat", "12", "3"), PayNLAddressHelper.Split("Kalverstraat", "12-3"));
        Assert.Null(PayNLAddressHelper.Split("Kalverstraat", "Floor 2"));
    }
}
