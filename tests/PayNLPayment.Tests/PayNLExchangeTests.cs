/*
 * Tests PayNLExchangeParser, which reads an exchange notification from query pairs, form pairs or
 * a raw body plus a header lookup, and PayNLSignature, which computes and compares HMAC
 * signatures. Each parse case supplies a different mix of these inputs to reach one format: Get,
 * Form, TguJson or LegacyJson. The signature test checks results against hashes computed directly
 * with the .NET HMAC classes.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLExchangeTests
{
    /// <summary>
    /// Turns alternating key and value strings into pairs; an odd count leaves a one-item chunk and
    /// throws.
    /// </summary>
    private static KeyValuePair<string, string>[] Pairs(params string[] kv)
        => kv.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToArray();

    [Fact]
    public void Parse_ReadsQueryFormAndTguJsonWithSignatureHeaders()
    {
        const string guid = "6f1c3c1e-9a4b-4c3e-8d2a-0c5b7e9f1a23";

        // With no form and no body the query is read as format Get, and amount "24.06" becomes
        // 2406 minor units.
        var get = PayNLExchangeParser.Parse(Pairs("action", "new_ppt", "id", "51-1", "extra1", "ord-7", "orderId", "51-1", "amount", "24.06"),
            null, null, _ => null);
        Assert.Equal(PayNLExchangeFormat.Get, get.Format);
        Assert.Equal(("new_ppt", "51-1", "ord-7", 2406L), (get.Action, get.PayOrderId, get.Extra1, get.AmountMinor));
        Assert.Null(get.TguOrderId);  // only a GUID is a TGU order id
        Assert.False(get.Signed || get.IsRefund);
        // Without signature headers the exchange is unsigned and the algorithm defaults to
        // hmac-sha256-v1.
        Assert.Equal("hmac-sha256-v1", get.SignatureAlgorithm);

        // Form pairs take over from the query once they are given, and the key "ACTION" is still
        // read, so names ignore case.
        var form = PayNLExchangeParser.Parse(Pairs("action", "new_ppt"), Pairs("ACTION", "refund:received", "orderId", guid), [], _ => null);
        Assert.Equal(PayNLExchangeFormat.Form, form.Format);
        Assert.Equal(("refund:received", guid), (form.Action, form.TguOrderId));
        Assert.True(form.IsRefund);

        var body = Encoding.UTF8.GetBytes("{\"event\":\"status_changed\",\"type\":\"exchange\",\"object\":{\"id\":\"51-2\",\"orderId\":\"" + guid
            + "\",\"reference\":\"R7\",\"custom\":{\"extra1\":\"ord-7\"},\"status\":{\"code\":-71,\"action\":\"chargeback\"},\"amount\":{\"value\":2406,\"currency\":\"EUR\"}}}");
        var headers = new Dictionary<string, string>
        {
            ["X-PayNL-Signature-Present"] = "1", ["X-PayNL-Signature-Alg"] = "hmac-sha512-v1",
            ["X-PayNL-Signature-KeyId"] = "AT-1", ["X-PayNL-Signature"] = "ab12"
        };
        // A JSON body with event, type and object is the TGU format; its signature comes from the
        // headers through the lookup.
        var tgu = PayNLExchangeParser.Parse([], null, body, h => headers.GetValueOrDefault(h));
        Assert.Equal(PayNLExchangeFormat.TguJson, tgu.Format);
        Assert.Equal(("status_changed", "exchange", guid, "51-2", "R7", "ord-7"), (tgu.Event, tgu.Type, tgu.TguOrderId, tgu.PayOrderId, tgu.Reference, tgu.Extra1));
        Assert.Equal((-71, "chargeback", 2406L), (tgu.StatusCode, tgu.Action, tgu.AmountMinor));
        // Status code -71 with action "chargeback" marks the exchange as a chargeback.
        Assert.True(tgu.IsChargeback);
        Assert.Equal((true, "hmac-sha512-v1", "AT-1", "ab12"), (tgu.Signed, tgu.SignatureAlgorithm, tgu.SignatureKeyId, tgu.Signature));
        // The raw body is kept as the same array, so the signature can later be checked over the
        // exact bytes received.
        Assert.Same(body, tgu.RawBody);

        // A flat JSON body with just orderId and action is read as the legacy format.
        var legacy = PayNLExchangeParser.Parse([], null, Encoding.UTF8.GetBytes("{\"orderId\":\"" + guid + "\",\"action\":\"new_ppt\"}"), _ => null);
        Assert.Equal((PayNLExchangeFormat.LegacyJson, "new_ppt", guid), (legacy.Format, legacy.Action, legacy.TguOrderId));
    }

    [Fact]
    public void Signature_MatchesOnlyTheExactBodyWithASupportedAlgorithm()
    {
        var body = Encoding.UTF8.GetBytes("{\"event\":\"x\"}");
        var key = Encoding.UTF8.GetBytes("secret");
        // Expected signatures are hex strings of HMAC over the body with the key, computed
        // independently of PayNLSignature.
        var sent256 = Convert.ToHexString(HMACSHA256.HashData(key, body));
        var sent512 = Convert.ToHexString(HMACSHA512.HashData(key, body));

        Assert.True(PayNLSignature.Matches(PayNLSignature.Compute(body, "secret", "hmac-sha256-v1"), sent256));
        // The algorithm name is matched regardless of case.
        Assert.True(PayNLSignature.Matches(PayNLSignature.Compute(body, "secret", "HMAC-SHA512-V1"), sent512));
        // A different body or a different key gives no match.
        Assert.False(PayNLSignature.Matches(PayNLSignature.Compute(Encoding.UTF8.GetBytes("{\"event\":\"y\"}"), "secret", "hmac-sha256-v1"), sent256));
        Assert.False(PayNLSignature.Matches(PayNLSignature.Compute(body, "other", "hmac-sha256-v1"), sent256));
        // An empty signature never matches.
        Assert.False(PayNLSignature.Matches(PayNLSignature.Compute(body, "secret", "hmac-sha256-v1"), ""));
        // Whitespace around the algorithm name is ignored.
        Assert.True(PayNLSignature.IsSupportedAlgorithm(" hmac-sha512-v1 "));
        Assert.False(PayNLSignature.IsSupportedAlgorithm("hmac-md5-v1"));
    }
}
