/*
 * Turns one or two free-format address lines into street, house number and extension parts. Split
 * tries three anchored patterns in turn: the number at the end of the first line, the number at
 * its start, and finally a second line that holds only the number, with the whole first line taken
 * as the street. The first pattern that matches decides the result. BuildStreetParts then
 * normalises each part through Clip and returns null when the street or number ends up empty.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Splits a free-format address line into street / number / extension.
/// </summary>
public static class PayNLAddressHelper
{
    /// <summary>
    /// Street is lazy, so it stops at the first point where the rest fits the number-and-extension
    /// tail; "Kerkstraat 12 A" gives Street "Kerkstraat", Number "12", Ext "A".
    /// </summary>
    private static readonly Regex StreetNumberAtEnd = new(
        @"^(?<Street>.+?)\s+(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NumberAndExtension = new(
        @"^(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NumberFirst = new(
        @"^(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?\s+(?<Street>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A structured address.
    /// </summary>
    public sealed record StreetParts(string Street, string Number, string Extension);

    private static string Clip(string? value, int max)
    {
        // Null, empty or whitespace-only input becomes the empty string, which BuildStreetParts
        // treats as missing.
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // Whitespace runs collapse to one space before the length check, and TrimEnd removes a
        // space the cut may leave at the end.
        value = Regex.Replace(value.Trim(), @"\s+", " ");
        return value.Length > max ? value[..max].TrimEnd() : value;
    }

    private static StreetParts? BuildStreetParts(string? street, string? number, string? ext)
    {
        street = Clip(street, PayNLDefaults.StreetMaxLength);
        number = Clip(number, PayNLDefaults.StreetNumberMaxLength);
        ext = Clip(ext, PayNLDefaults.StreetNumberExtensionMaxLength);

        if (street.Length == 0 || number.Length == 0)
            return null;

        return new StreetParts(street, number, ext);
    }

    /// <summary>
    /// Splits an address into street / number / extension, or returns null when it cannot.
    /// </summary>
    public static StreetParts? Split(string? address1, string? address2 = null)
    {
        var line1 = (address1 ?? "").Trim();
        if (line1.Length > 0)
        {
            var endMatch = StreetNumberAtEnd.Match(line1);
            if (endMatch.Success)
                return BuildStreetParts(endMatch.Groups["Street"].Value, endMatch.Groups["Number"].Value, endMatch.Groups["Ext"].Value);

            var numberFirstMatch = NumberFirst.Match(line1);
            if (numberFirstMatch.Success)
                return BuildStreetParts(numberFirstMatch.Groups["Street"].Value, numberFirstMatch.Groups["Number"].Value, numberFirstMatch.Groups["Ext"].Value);
        }

        var line2 = (address2 ?? "").Trim();
        // Only reached when the first line is empty or matched neither pattern; the second line
        // counts only if it starts with a digit, so "12 B" gives Number "12" and Ext "B".
        if (line1.Length > 0 && line2.Length > 0 && char.IsAsciiDigit(line2[0]))
        {
            var line2Match = NumberAndExtension.Match(line2);
            if (line2Match.Success)
                return BuildStreetParts(line1, line2Match.Groups["Number"].Value, line2Match.Groups["Ext"].Value);
        }

        return null;
    }
}
