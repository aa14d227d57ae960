/*
 * Converts between decimal amounts and integer minor units (hundredths) and derives VAT rates as
 * basis points. ToMinor and FromMinor scale by 100, and Format renders invariant two-decimal text
 * with an uppercase currency suffix. The VAT helpers compute a rate from gross and net amounts,
 * optionally snapping it to a configured rate parsed by ParseTaxRates, and ToVatPercentage turns
 * basis points back into a clamped percentage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>Minor-unit conversion.</summary>
public static class PayNLMoney
{
    public static long ToMinor(decimal amount)
    {
        // Rounds half away from zero, so 1.005 becomes 101 and -1.005 becomes -101; amounts beyond
        // the long range make the cast throw OverflowException.
        return (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal FromMinor(long minor)
    {
        return minor / 100m;
    }

    public static string Format(long minor, string currencyCode = "EUR")
    {
        var amount = FromMinor(minor).ToString("0.00", CultureInfo.InvariantCulture);
        // A blank currency omits the suffix; e.g. Format(1234, " pln ") gives "12.34 PLN".
        return string.IsNullOrWhiteSpace(currencyCode) ? amount : $"{amount} {currencyCode.Trim().ToUpperInvariant()}";
    }

    /// <summary>VAT in basis points (2300 = 23.00%). 0 when unknown.</summary>
    public static long VatPercentMinor(decimal incl, decimal excl)
    {
        // Non-positive amounts return 0, which also avoids dividing by a zero net amount.
        if (excl <= 0m || incl <= 0m) return 0;
        var percent = Math.Round((incl / excl - 1m) * 100m, 2);
        // Rates within 0.05 of a whole percent snap to it; e.g. incl 122.96 and excl 100 give
        // 22.96, which snaps to 23 and returns 2300.
        if (Math.Abs(percent - Math.Round(percent)) <= 0.05m) percent = Math.Round(percent);
        // Gross below net would give a negative rate, so it is clamped to 0.
        if (percent < 0m) percent = 0m;
        return (long)Math.Round(percent * 100m);
    }

    /// <summary>
    /// Prefers the closest known rate when it lies within one percentage point of the computed rate.
    /// </summary>
    public static long VatPercentMinor(decimal incl, decimal excl, IList<long> knownRatesMinor)
    {
        var computed = VatPercentMinor(incl, excl);
        if (knownRatesMinor == null || knownRatesMinor.Count == 0) return computed;
        var closest = knownRatesMinor.OrderBy(r => Math.Abs(r - computed)).First();
        // Only a known rate within 100 basis points wins; e.g. computed 2250 with known [2300,
        // 800] returns 2300, while computed 2150 stays 2150; on equal distance the earlier listed
        // rate wins because OrderBy is stable.
        return Math.Abs(closest - computed) <= 100 ? closest : computed;
    }

    public static decimal ToVatPercentage(long vatPercentMinor)
    {
        // Input is clamped to 0..10000, that is 0% to 100%.
        if (vatPercentMinor < 0) vatPercentMinor = 0;
        if (vatPercentMinor > 100_00) vatPercentMinor = 100_00;
        return Math.Round(vatPercentMinor / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Parse tax-rate strings into basis points.
    /// Accepts "23:23.00" or "23.00" per item, separated by ';'.
    /// </summary>
    public static IList<long> ParseTaxRates(string taxRates)
    {
        var result = new List<long>();
        if (string.IsNullOrWhiteSpace(taxRates)) return result;

        foreach (var token in taxRates.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the part before the first ':' is parsed, values must lie in [0, 100), and
            // duplicates are skipped; e.g. "9;23:23.00;9" gives [900, 2300].
            var head = token.Split(':')[0].Trim();
            if (decimal.TryParse(head, NumberStyles.Number, CultureInfo.InvariantCulture, out var percent)
                && percent >= 0m && percent < 100m)
            {
                var basisPoints = (long)Math.Round(percent * 100m);
                if (!result.Contains(basisPoints)) result.Add(basisPoints);
            }
        }
        return result;
    }
}
