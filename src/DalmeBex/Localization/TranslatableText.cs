using System.Globalization;
using Microsoft.Extensions.Localization;

namespace DalmeBex.Localization;

/// <summary>A text with its key, its English form and the arguments of both.</summary>
public sealed class TranslatableText(string key, string english, params object[] args)
{
    public string Key { get; } = key;
    public string English { get; } = english;
    public object[] Args { get; } = args;

    /// <summary>An English phrase that is its own key.</summary>
    public static implicit operator TranslatableText(string text) => new(text, text);

    /// <summary>The text's entry in the source, else the English text formatted with the arguments.</summary>
    public static string Apply(TranslatableText text, LocalizedTextSource source) =>
        source.Find(text.Key, text.Args)
        ?? (text.Args.Length == 0 ? text.English : string.Format(CultureInfo.CurrentCulture, text.English, text.Args));
}

/// <summary>Looks texts up in an <see cref="IStringLocalizer"/>, each key behind an optional prefix.</summary>
public sealed class LocalizedTextSource(IStringLocalizer localizer, string prefix = "")
{
    /// <summary>The formatted entry, or null when the localizer has none.</summary>
    public string? Find(string key, object[] args)
    {
        var localized = localizer[prefix + key, args];
        return localized.ResourceNotFound ? null : localized.Value;
    }
}
