/*
 * Decides which PAY. checkout options a shopper sees and in what order. Filter keeps options with
 * a non-null method tag, keeps only the first option for each tag, and orders them by the billing
 * country's sequence from GetSequence. It then keeps options that the merchant's enabled list
 * allows and whose resolved method id passes IsMethodIdAllowed (bank groups skip this check). An
 * option must also have no members, or at least one member that passes IsMemberAllowed. Tag
 * comparisons ignore case and surrounding whitespace, and ImageUrls separately gathers tile images
 * for a single option.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Filters PAY. checkout tags against merchant configuration and billing country.
/// </summary>
public static class PayNLMethodFilter
{
    public static bool IsMethodEnabled(string enabledMethods, string tag)
    {
        // A blank tag never matches, while a blank enabled list means no restriction, so every
        // non-blank tag is then enabled.
        if (string.IsNullOrWhiteSpace(tag)) return false;
        if (string.IsNullOrWhiteSpace(enabledMethods)) return true;
        // Commas, semicolons and spaces all separate entries, so "ideal, paypal" and
        // "ideal;paypal" both yield two tags; each entry must equal the tag exactly, so "ideal"
        // does not match "idealx".
        var parts = enabledMethods.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Any(p => string.Equals(p.Trim(), tag.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null counts as empty, so SameCode(null, "  ") is true and SameCode(null, "EUR") is false.
    /// </summary>
    private static bool SameCode(string left, string right) =>
        string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bank group is any option whose trimmed tag starts with "bank:" in any case; Filter exempts
    /// such groups from the option-level id check, and ImageUrls adds their member images.
    /// </summary>
    private static bool IsBankGroup(PayNLCheckoutOption option) =>
        (option?.Tag ?? "").Trim().StartsWith("bank:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the id by precedence: the option's own positive Id, then a positive id taken from
    /// its tag, then the first member with a positive id; 0 means none was found, including for a
    /// null option.
    /// </summary>
    public static int GetMethodId(PayNLCheckoutOption option)
    {
        if (option == null) return 0;
        if (option.Id > 0) return option.Id;
        var fromTag = PayNLTextHelper.MethodIdFromTag(option.Tag);
        if (fromTag > 0) return fromTag;
        return option.PaymentMethods?.FirstOrDefault(m => m != null && m.Id > 0)?.Id ?? 0;
    }

    /// <summary>Known Pay. method ids allowed for this merchant context.</summary>
    public static bool IsMethodIdAllowed(int methodId, string currencyCode, bool afterPayment)
    {
        // The rules run in order and any hit rejects the id; an id that no rule names is allowed.
        if (methodId == PayNLDefaults.SandboxMethodId) return false;
        if (afterPayment && methodId == PayNLDefaults.BankTransferMethodId) return false;
        // Currency comparison trims and ignores case, so " eur" satisfies the EUR-only rule while
        // a null currency fails it.
        if (PayNLDefaults.EurOnlyMethodIds.Contains(methodId) && !SameCode(currencyCode, "EUR")) return false;
        if (PayNLDefaults.PlnOnlyMethodIds.Contains(methodId) && !SameCode(currencyCode, "PLN")) return false;
        return true;
    }

    /// <summary>Per Pay. method: block methods with field options + amount limits.</summary>
    public static bool IsMemberAllowed(PayNLMethodConfig method, long amountMinor, string currencyCode, bool afterPayment)
    {
        if (method == null || !IsMethodIdAllowed(method.Id, currencyCode, afterPayment)) return false;

        // A member with any option code starting with "field:" is rejected regardless of amount or
        // currency.
        if ((method.Options ?? new List<PayNLMethodOption>())
            .Any(o => (o?.Code ?? "").Trim().StartsWith("field:", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Limits apply only for EUR with a positive amount, and a limit of 0 or less means
        // unbounded; e.g. MinAmount 100 with amountMinor 99 rejects in EUR, yet passes in PLN.
        if (SameCode(currencyCode, "EUR") && amountMinor > 0)
        {
            if (method.MinAmount > 0 && amountMinor < method.MinAmount) return false;
            if (method.MaxAmount > 0 && amountMinor > method.MaxAmount) return false;
        }
        return true;
    }

    public static IList<string> GetSequence(JToken checkoutSequence, string billingCountry)
    {
        var result = new List<string>();
        // Any exception in this block discards partial results, so callers get either the complete
        // sequence or an empty one.
        try
        {
            // The sequence must be an object keyed by country code; any other shape yields an
            // empty list.
            if (checkoutSequence is not JObject map) return result;
            JObject country = null;
            if (!string.IsNullOrWhiteSpace(billingCountry))
            {
                country = map.Properties().FirstOrDefault(p =>
                    string.Equals(p.Name, billingCountry.Trim(), StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            }
            // Falls back to the "all" entry when the billing country is blank or has no object
            // entry of its own.
            country ??= map.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, "all", StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            if (country == null) return result;
            // External tags come before pay tags; non-string and blank entries are dropped.
            foreach (var bucketName in new[] { "external", "pay" })
            {
                if (country[bucketName] is JArray tags)
                {
                    result.AddRange(tags.Where(t => t.Type == JTokenType.String)
                        .Select(t => (string)t)?.Select(t => t?.Trim()).Where(t => !string.IsNullOrEmpty(t)));
                }
            }
        }
        catch { result.Clear(); }
        return result;
    }

    /// <summary>Returns enabled and allowed checkout options, ordered by the checkout sequence for the billing country.</summary>
    public static IList<PayNLCheckoutOption> Filter(
        PayNLServiceConfig config,
        string enabledMethods,
        long amountMinor,
        string currencyCode,
        string billingCountry,
        bool afterPayment)
    {
        // Duplicate tags, compared trimmed and case-insensitively, collapse to their first
        // occurrence.
        var options = (config?.CheckoutOptions ?? new List<PayNLCheckoutOption>())
            .Where(o => o != null && PayNLTextHelper.IsMethodTag(o.Tag?.Trim()))
            .GroupBy(o => o.Tag.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        var sequence = GetSequence(config?.CheckoutSequence, billingCountry);
        var ordered = options
            .Select((option, index) => (option, index))
            .OrderBy(x =>
            {
                var i = sequence.ToList().FindIndex(t => string.Equals(t, x.option.Tag.Trim(), StringComparison.OrdinalIgnoreCase));
                // Tags missing from the sequence sort last via int.MaxValue, and ThenBy on the
                // original index keeps input order among ties; e.g. sequence [b, a] over options
                // [a, c, b] gives b, a, c.
                return i >= 0 ? i : int.MaxValue;
            })
            .ThenBy(x => x.index)
            .Select(x => x.option);

        return ordered.Where(option =>
        {
            if (!IsMethodEnabled(enabledMethods, option.Tag.Trim())) return false;
            var members = (option.PaymentMethods ?? new List<PayNLMethodConfig>()).Where(m => m != null).ToList();
            // Bank groups skip only this option-level id check; their members are still checked
            // below.
            if (!IsBankGroup(option) && !IsMethodIdAllowed(GetMethodId(option), currencyCode, afterPayment))
            {
                return false;
            }
            // An option without members passes, while one with members needs at least one member
            // passing IsMemberAllowed.
            if (members.Count == 0) return true;
            return members.Any(m => IsMemberAllowed(m, amountMinor, currencyCode, afterPayment));
        }).ToList();
    }

    public static IList<string> ImageUrls(PayNLCheckoutOption option)
    {
        var urls = new List<string>();
        if (option == null) return urls;

        // The option's own image comes first, followed for bank groups by distinct member images
        // compared case-insensitively.
        var own = PayNLTextHelper.ImageUrl(option.Image);
        if (own != null) urls.Add(own);

        if (IsBankGroup(option))
        {
            foreach (var m in option.PaymentMethods ?? new List<PayNLMethodConfig>())
            {
                var url = PayNLTextHelper.ImageUrl(m?.Image);
                if (url == null) continue;
                if (!urls.Contains(url, StringComparer.OrdinalIgnoreCase)) urls.Add(url);
            }
        }
        // The cap keeps the earliest URLs, so the option's own image stays whenever the cap is
        // positive.
        return urls.Take(PayNLDefaults.MaxTileImages).ToList();
    }
}
