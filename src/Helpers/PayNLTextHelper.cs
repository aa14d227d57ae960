/*
 * Normalizes and checks values before they go into PAY. API requests. It caps text to field
 * limits, picks a valid e-mail, and reduces phone numbers and references to allowed characters. It
 * also recognizes method tags and order ids through regexes built once from PayNLDefaults
 * patterns, and checks API, public and image URLs. Members hold no state beyond those compiled
 * regexes, and they signal unusable input by returning null, false, 0 or an empty string.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Nop.Core;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

public static class PayNLTextHelper
{
    private static readonly Regex MethodTagRegex =
        new(PayNLDefaults.MethodTagPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PayOrderIdRegex =
        new(PayNLDefaults.PayOrderIdPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ReferenceRegex =
        new(PayNLDefaults.ReferencePattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Trims and caps a value to a PAY. API field limit.</summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        // Cutting can end on whitespace, which TrimEnd removes, so the result may be shorter than
        // maxLength.
        return value.Length > maxLength ? value[..maxLength].TrimEnd() : value;
    }

    /// <summary>First valid e-mail address from the candidates, so a bad value is never sent.</summary>
    public static string PickEmail(params string[] candidates)
    {
        foreach (var candidate in candidates ?? Array.Empty<string>())
        {
            var value = candidate?.Trim();

            // Over-long or blank candidates are skipped before validation, so a later candidate
            // can still win; a null array yields null.
            if (string.IsNullOrEmpty(value) || value.Length > PayNLDefaults.EmailMaxLength)
            {
                continue;
            }

            if (CommonHelper.IsValidEmail(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>Normalizes a phone number to its digits with an optional leading plus sign.</summary>
    public static string Phone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        var value = phone.Trim();
        var hasPlus = value.StartsWith('+');
        // Every non-digit is dropped, including spaces, dashes and brackets; e.g. "+31 (0)6-1234"
        // becomes "+31061234".
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());

        // 00 international prefix.
        if (!hasPlus && digits.StartsWith("00", StringComparison.Ordinal))
        {
            // Applies only when no plus was typed; e.g. "0031 6 12345678" becomes "+31612345678".
            hasPlus = true;
            digits = digits[2..];
        }

        var normalized = (hasPlus ? "+" : "") + digits;

        // The minimum of 5 counts the plus sign, so "+1234" passes while "1234" is rejected.
        return digits.Length == 0 || normalized.Length < 5 || normalized.Length > PayNLDefaults.PhoneMaxLength
            ? null
            : normalized;
    }

    public static string Zip(string zipCode) => Truncate(zipCode, PayNLDefaults.ZipCodeMaxLength);

    /// <summary>Alphanumeric-and-dash PAY. transaction reference; null when nothing usable remains.</summary>
    public static string Reference(string value, string fallback = null)
    {
        var builder = new StringBuilder();

        foreach (var c in (value ?? "").Trim())
        {
            // Each non-alphanumeric character becomes a dash, and runs of dashes collapse to one.
            // For example, "Order #12 / A" ends as "Order-12-A" once the outer dashes are trimmed.
            var safeChar = char.IsAsciiLetterOrDigit(c) ? c : '-';

            if (safeChar == '-' && builder.Length > 0 && builder[^1] == '-')
            {
                continue;
            }

            builder.Append(safeChar);
        }

        var reference = builder.ToString().Trim('-');

        if (reference.Length > PayNLDefaults.ReferenceMaxLength)
        {
            // Dashes are trimmed again after cutting, so the result never ends in a dash.
            reference = reference[..PayNLDefaults.ReferenceMaxLength].TrimEnd('-');
        }

        if (reference.Length == 0 || !ReferenceRegex.IsMatch(reference))
        {
            // The fallback goes through the same cleaning with no fallback of its own, so
            // recursion stops after one level.
            return string.IsNullOrWhiteSpace(fallback) ? null : Reference(fallback, null);
        }

        return reference;
    }

    /// <summary>Transaction description with the order number token replaced and truncated.</summary>
    public static string Description(string template, string orderNumber)
        => Truncate((string.IsNullOrWhiteSpace(template) ? PayNLDefaults.DefaultTransactionDescription : template)
            .Replace(PayNLDefaults.OrderNumberToken, orderNumber ?? "", StringComparison.OrdinalIgnoreCase),
            PayNLDefaults.DescriptionMaxLength);

    public static bool IsMethodTag(string value) => !string.IsNullOrEmpty(value) && MethodTagRegex.IsMatch(value);

    /// <summary>
    /// Returns 0 unless the tag matches the method pattern, starts with the prefix, and the rest
    /// parses as a plain int. NumberStyles.None rejects signs and spaces, and TryParse also rejects
    /// overflow.
    /// </summary>
    public static int MethodIdFromTag(string tag)
        => IsMethodTag(tag) && tag.StartsWith(PayNLDefaults.PaymentMethodTagPrefix, StringComparison.Ordinal)
            && int.TryParse(tag[PayNLDefaults.PaymentMethodTagPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

    public static bool IsPayOrderId(string value) => !string.IsNullOrWhiteSpace(value) && PayOrderIdRegex.IsMatch(value.Trim());

    public static bool IsTguOrderId(string value)
        => !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out _);

    /// <summary>Masks a secret, keeping only the first and last two characters.</summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return "";
        }

        secret = secret.Trim();

        // Secrets of six characters or fewer are fully starred. The fixed eight stars hide the
        // real length, e.g. "abcdefgh" becomes "ab********gh".
        return secret.Length > 6 ? secret[..2] + new string('*', 8) + secret[^2..] : new string('*', 8);
    }

    /// <summary>True when the URL is an absolute https URL on an official PAY. host.</summary>
    public static bool IsAllowedApiUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // IsDefaultPort rejects an explicit non-443 port. Only host names listed exactly in
        // AllowedApiHosts pass, so unlisted subdomains are refused.
        return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
            && PayNLDefaults.AllowedApiHosts.Any(host => string.Equals(host, uri.Host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Official https://host/ base of an allowed PAY. API URL; null when not allowed.</summary>
    public static string ApiBaseOf(string url)
        => IsAllowedApiUrl(url)
            ? "https://" + new Uri(url.Trim()).Host.ToLowerInvariant() + "/"
            : null;

    /// <summary>True for an absolute http(s) URL that is not loopback or unspecified.</summary>
    public static bool IsPublicUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        // Uri.Host keeps brackets around IPv6 literals, so they are stripped before comparing with
        // "::".
        var host = uri.Host.Trim('[', ']');

        return !uri.IsLoopback && !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(host, "0.0.0.0", StringComparison.Ordinal)
            && !string.Equals(host, "::", StringComparison.Ordinal);
    }

    /// <summary>Returns an absolute image URL, or null when the image is not supported.</summary>
    public static string ImageUrl(string image)
    {
        if (string.IsNullOrWhiteSpace(image))
        {
            return null;
        }

        image = image.Trim().Replace('\\', '/');

        if (image.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || image.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return Uri.TryCreate(image, UriKind.Absolute, out _) ? image : null;
        }

        // Data URIs and any path mentioning base64 are refused before the path is made rooted.
        if (image.StartsWith("data:", StringComparison.Ordinal) || image.Contains("base64", StringComparison.Ordinal))
        {
            return null;
        }

        if (!image.StartsWith('/'))
        {
            image = "/" + image;
        }

        // The path may contain only letters, digits, dot, underscore, slash and dash before
        // ImageBaseUrl is prefixed.
        if (!ImagePathRegex.IsMatch(image))
        {
            return null;
        }

        return PayNLDefaults.ImageBaseUrl + image;
    }

    /// <summary>
    /// Static initializers run before any static method of the class, so declaring this after
    /// ImageUrl does not matter.
    /// </summary>
    private static readonly Regex ImagePathRegex = new(@"^/[A-Za-z0-9._/-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
