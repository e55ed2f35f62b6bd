/*
 * Turns a localized string into raw HTML markup, while HTML-encoding the inserted arguments, so
 * resource text may carry markup but argument values are shown as text.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace DalmeBex.Blazor.Localization;

public static class DbMaskingHtmlText
{
    public static MarkupString Html(this DbMaskingText text, string key, params object[] args)
    {
        return new MarkupString(text[key, EncodeArgs(args)]);
    }

    private static object[] EncodeArgs(object[] args)
    {
        if (args is null)
        {
            return Array.Empty<object>();
        }

        var encoded = new object[args.Length];
        for (var i = 0; i < args.Length; i++)
        {
            // Null becomes empty, strings and other objects are encoded from their text, and
            // formattable value types such as numbers pass through unchanged so format specifiers
            // like {0:N0} still apply.
            encoded[i] = args[i] switch
            {
                null => "",
                string s => WebUtility.HtmlEncode(s),
                IFormattable f and ValueType => f,
                var other => WebUtility.HtmlEncode(other.ToString() ?? ""),
            };
        }
        return encoded;
    }
}
