using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using DalmeBex.Providers;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Configuration;

/// <summary>Returned by <see cref="DalmeBexHostingExtensions.AddDbMasking"/> to chain further registrations.</summary>
public sealed class DalmeBexBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;

    /// <summary>Replaces the registered <see cref="IMaskingUserAccessor"/>.</summary>
    public DalmeBexBuilder UseUserAccessor<T>() where T : class, IMaskingUserAccessor
    {
        Services.Replace(ServiceDescriptor.Scoped<IMaskingUserAccessor, T>());
        return this;
    }
}

public static class DalmeBexHostingExtensions
{
    /// <summary>
    /// Binds <see cref="DalmeBexOptions"/> from the <c>DalmeBex</c> section and registers the masking
    /// service, the JSON-file profile store and the database engines.
    /// </summary>
    public static DalmeBexBuilder AddDbMasking(this IHostApplicationBuilder builder)
    {
        builder.Services.Configure<DalmeBexOptions>(builder.Configuration.GetSection(DalmeBexOptions.SectionName));
        builder.Services.TryAddSingleton<IMaskingProfileStore, JsonFileMaskingProfileStore>();
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IDatabaseMaskingProvider, MySqlMaskingProvider>());
        builder.Services.TryAddSingleton<IMaskingService, MaskingService>();
        return new DalmeBexBuilder(builder.Services);
    }
}
