/*
 * Checks HasViolation and IsCode on an exception built by ParseError from a 422 body with a
 * top-level code, a detail and two violations, the second with a null code.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLExceptionTests
{
    [Fact]
    public void HasViolationAndIsCode_FindFieldsAndCodesOfTheError()
    {
        var exc = PayNLApiClient.ParseError(422, null,
            """{"code":"E_VALIDATION","detail":"The issuer is unknown","violations":[{"propertyPath":"idealIssuer[0].bic","message":"bad","code":"E_BIC"},{"propertyPath":"amount","code":null}]}""");

        Assert.True(exc.HasViolation("ideal"));                        // prefix of the first segment
        Assert.True(exc.HasViolation("BIC"));                          // whole deeper segment
        Assert.False(exc.HasViolation("bic", topLevelOnly: true));
        // "ic" is neither a prefix of the first segment nor a whole deeper segment.
        Assert.False(exc.HasViolation("ic"));
        Assert.True(exc.HasViolation("issuer", topLevelOnly: true));   // falls back to the detail
        // A blank name matches nothing.
        Assert.False(exc.HasViolation(" "));

        // Code comparison ignores case.
        Assert.True(exc.IsCode("e_validation"));
        // Any candidate matching the top-level code or a violation's code counts; null and unknown
        // candidates are skipped.
        Assert.True(exc.IsCode(null, "X", "E_BIC"));
        Assert.False(exc.IsCode("E_AMOUNT"));
        // With no candidates there is nothing to match.
        Assert.False(exc.IsCode());
    }
}
