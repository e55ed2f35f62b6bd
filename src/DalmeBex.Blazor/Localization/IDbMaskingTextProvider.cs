using Microsoft.Extensions.Localization;

namespace DalmeBex.Blazor.Localization;

/// <summary>A source of the UI texts, registered with <c>UseTexts</c>.</summary>
public interface IDbMaskingTextProvider
{
    IStringLocalizer Localizer { get; }
}

/// <summary>Takes the texts from <c>IStringLocalizer&lt;TResource&gt;</c>, e.g. a .resx beside <typeparamref name="TResource"/>.</summary>
public sealed class StringLocalizerTextProvider<TResource>(IStringLocalizer<TResource> localizer) : IDbMaskingTextProvider
{
    public IStringLocalizer Localizer => localizer;
}
