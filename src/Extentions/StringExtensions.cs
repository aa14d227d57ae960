/*
 * String helpers for view and script output: one wraps text as HtmlString, written unencoded, with
 * line breaks turned into <br>; the other escapes single quotes for a quoted JavaScript string.
 */
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.PayNLPayment.Extentions;

public static class StringExtensions
{
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new HtmlString(string.Empty);
        }

        // Only \r\n pairs are converted; a lone \n is left as is.
        text = text.Replace("\r\n", "<br>");

        return new HtmlString(text);
    }

    /// <summary>
    /// Fix for setting string as javascript var
    /// </summary>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = text.Replace("'", "\\'");

        return text;
    }
}
