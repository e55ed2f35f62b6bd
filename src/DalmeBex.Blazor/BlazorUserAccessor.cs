/*
 * Resolves the current user's name for masking from the Blazor AuthenticationStateProvider, and
 * falls back to "anonymous" when no provider is registered, the user is unauthenticated or has no
 * name, or the state cannot be read outside a circuit.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using DalmeBex.Services;

namespace DalmeBex.Blazor;

/// <summary>Gets the user name from the Blazor AuthenticationState.</summary>
public sealed class BlazorUserAccessor(IServiceProvider services) : IMaskingUserAccessor
{
    /// <inheritdoc />
    public async Task<string> GetCurrentUserAsync()
    {
        // GetService returns null rather than throwing when no provider is registered, so hosts
        // without Blazor authentication still work.
        var authProvider = services.GetService<AuthenticationStateProvider>();
        if (authProvider != null)
        {
            try
            {
                var state = await authProvider.GetAuthenticationStateAsync();
                var identity = state.User.Identity;
                if (identity is { IsAuthenticated: true } && identity.Name is { } name)
                {
                    return name;
                }
            }
            catch (InvalidOperationException)
            {
                // No authentication context (operation outside the Blazor circuit).
            }
        }

        return "anonymous";
    }
}
