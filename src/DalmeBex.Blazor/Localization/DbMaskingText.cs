using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Localization;
using DalmeBex.Models;
using DalmeBex.Services;

namespace DalmeBex.Blazor.Localization;

public sealed class DbMaskingText
{
    private readonly IStringLocalizer _localizer;
    private readonly IOptions<DalmeBexOptions> _options;

    /// <summary>
    /// Falls back to "DbMasking" when the options or their value are null.
    /// </summary>
    private string DomainPrefix => _options?.Value?.LocalizationDomainPrefix ?? "DbMasking";

    public DbMaskingText(
        IStringLocalizer localizer,
        IOptions<DalmeBexOptions> options)
    {
        _localizer = localizer;
        _options = options;
    }

    public string this[string key]
    {
        get
        {
            var localized = _localizer[$"{DomainPrefix}.{key}"];
            // A missing key renders as the bracketed full key, for example
            // "[DbMasking.Common.Save]", so gaps stay visible in the UI.
            return localized.ResourceNotFound ? $"[{DomainPrefix}.{key}]" : localized.Value;
        }
    }

    public string this[string key, params object[] args]
    {
        get
        {
            var formatKey = $"{DomainPrefix}.{key}";
            // The arguments are formatted into the localized string by the localizer.
            var localized = _localizer[formatKey, args];
            return localized.ResourceNotFound ? $"[{formatKey}]" : localized.Value;
        }
    }

    /// <summary>
    /// Translation for text that may be an English phrase used as a key. Falls
    /// back to the text itself when its words are not in this library's
    /// dictionary. Use for strings we defined but did not originate (user notes,
    /// masking technology, requirements), not for numbers, dates, names or SQL.
    /// </summary>
    public string Phrase(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Null becomes an empty string; whitespace is returned unchanged.
            return text ?? "";
        }

        return TranslatableText.Apply(text, new LocalizedTextSource(_localizer));
    }

    /// <summary>The text of an enum value, key <c>Enum.&lt;TypeName&gt;.&lt;Name&gt;</c>.</summary>
    public string Enum(System.Enum value) => this[$"Enum.{value.GetType().Name}.{value}"];

    /// <summary>
    /// A <see cref="MaskingException"/> as <c>Errors.&lt;Code&gt;</c> with its arguments, falling back to
    /// its message; any other exception gives its message.
    /// </summary>
    public string Error(Exception exception) =>
        exception is MaskingException masking
            ? Texts.Find($"Errors.{masking.Code}", masking.Args) ?? masking.Message
            : exception.Message;

    /// <summary>The text's key with its arguments, falling back to its English text.</summary>
    public string Message(TranslatableText text) => TranslatableText.Apply(text, Texts);

    private LocalizedTextSource Texts => new(_localizer, $"{DomainPrefix}.");
}
