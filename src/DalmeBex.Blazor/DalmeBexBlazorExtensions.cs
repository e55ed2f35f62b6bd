using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using DalmeBex.Blazor.Localization;
using DalmeBex.Configuration;
using DalmeBex.Services;

namespace DalmeBex.Blazor;

/// <summary>Extension methods to add the admin UI to the masking builder.</summary>
public static class DalmeBexBlazorExtensions
{
    /// <summary>
    /// Adds the Razor-component admin UI. The BlazorUserAccessor (user from the
    /// AuthenticationState) is registered by default. To localize the texts use
    /// <see cref="UseTexts{TProvider}"/> or <see cref="UseTextsFrom{TResource}"/>.
    /// <code>
    /// builder.AddDbMasking()
    ///        .MapHubInterface&lt;PersonDbMasked&gt;(hub, "/sessions", table: "Persons")   // UI at /dbmasking
    ///        .AddBlazorUi()
    ///        .UseTextsFrom&lt;MyDbTexts&gt;();                                            // optional
    /// </code>
    /// </summary>
    public static DalmeBexBuilder AddBlazorUi(this DalmeBexBuilder builder)
    {
        // TryAdd keeps a single DbMaskingText registration whether AddBlazorUi or UseTexts runs
        // first, or both run.
        builder.Services.TryAddScoped<DbMaskingText>();
        AddTextSource(builder.Services);
        return builder.UseUserAccessor<BlazorUserAccessor>();
    }

    /// <summary>Registers a class implementing <see cref="IDbMaskingTextProvider"/> as the text source (IStringLocalizer, factory...).</summary>
    public static DalmeBexBuilder UseTexts<TProvider>(this DalmeBexBuilder builder)
        where TProvider : class, IDbMaskingTextProvider
    {
        // Lets UseTexts work on its own, without AddBlazorUi.
        builder.Services.TryAddScoped<DbMaskingText>();
        AddTextSource(builder.Services);
        // Plain AddScoped adds a registration on every call; resolving a single
        // IDbMaskingTextProvider yields the last one registered.
        builder.Services.AddScoped<IDbMaskingTextProvider, TProvider>();
        return builder;
    }

    /// <summary>Uses <c>IStringLocalizer&lt;TResource&gt;</c> (.resx) as the text source.</summary>
    public static DalmeBexBuilder UseTextsFrom<TResource>(this DalmeBexBuilder builder)
        => builder.UseTexts<StringLocalizerTextProvider<TResource>>();

    /// <summary>
    /// The localizer <see cref="DbMaskingText"/> takes: the registered provider's, else the built-in
    /// English texts (Localization/DbMaskingText.resx).
    /// </summary>
    private static void AddTextSource(IServiceCollection services)
    {
        services.AddLocalization();
        services.TryAddScoped<IStringLocalizer>(sp =>
            sp.GetService<IDbMaskingTextProvider>()?.Localizer ?? sp.GetRequiredService<IStringLocalizer<DbMaskingText>>());
    }
}
