using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Maps the store locale (e.g. <c>en-US</c>) to TGU's language/country JSON-map keys (<c>en_US</c>, <c>nl_NL</c>,
/// <c>de_DE</c>, …) and picks the best translation for a <c>{field: {lang_COUNTRY: value}}</c> map.
/// </summary>
public static class PayNLLocaleHelper
{
    /// <summary><c>en-US</c> → <c>en_US</c>; a single part → the language only; empty → null.</summary>
    public static string? ToLocale(string? languageCulture)
    {
        var culture = (languageCulture ?? "").Trim();
        if (culture.Length == 0)
            return null;

        var parts = culture.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;

        var language = parts[0].ToLowerInvariant();
        if (parts.Length == 1)
            return language;

        return $"{language}_{parts[1].ToUpperInvariant()}";
    }

    /// <summary>
    /// Picks a translation: the exact locale key, then the same language in another country, then EN variants;
    /// otherwise null.
    /// </summary>
    public static string? Pick(JToken? translations, string field, string? languageCulture)
    {
        if (translations is not JObject map || map[field] is not JObject variants || !variants.HasValues)
            return null;

        var locale = ToLocale(languageCulture);
        if (locale != null)
        {
            foreach (var variant in variants.Properties())
                if (string.Equals(variant.Name, locale, StringComparison.OrdinalIgnoreCase) && StringValue(variant) is var text && !string.IsNullOrEmpty(text))
                    return text;

            var language = locale.Split('_')[0];
            foreach (var variant in variants.Properties())
                if (variant.Name.Split('_')[0].Equals(language, StringComparison.OrdinalIgnoreCase) && StringValue(variant) is var text && !string.IsNullOrEmpty(text))
                    return text;
        }

        foreach (var fallback in new[] { "en_GB", "en_US" })
            foreach (var variant in variants.Properties())
                if (string.Equals(variant.Name, fallback, StringComparison.OrdinalIgnoreCase) && StringValue(variant) is var text && !string.IsNullOrEmpty(text))
                    return text;

        return null;
    }

    internal static string? StringValue(JProperty? property) => property?.Value?.Type == JTokenType.String ? ((string?)property.Value)?.Trim() : null;
}
