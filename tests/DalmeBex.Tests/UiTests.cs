/*
 * Checks UI pieces that do not touch the database: replacing the built-in texts with the host's
 * own, and the guard around the pages. These tests are not in the "db" collection, so they do not
 * use the shared database fixture; Host still builds the full service set each time.
 */
using Bunit;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using DalmeBex.Blazor;
using DalmeBex.Blazor.Components;
using DalmeBex.Blazor.Localization;
using DalmeBex.Localization;
using DalmeBex.Models;
using DalmeBex.Services;

namespace DalmeBex.Tests;

public class UiTests : PageTest
{
    [Fact]
    public void Texts_from_the_host_replace_the_built_in_ones_and_missing_keys_show_bracketed()
    {
        // With the host's texts: a translated key appears as given, a key the host lacks appears
        // as the key in brackets.
        Host(b => b.UseTextsFrom<TestTexts>());
        Assert.Equal("Entwurf", Render<StatusBadge>(p => p.Add(x => x.Status, ProfileStatus.Draft)).Find("span").TextContent);
        Assert.Equal("[DbMasking.Enum.ProfileStatus.Applied]",
            Render<StatusBadge>(p => p.Add(x => x.Status, ProfileStatus.Applied)).Find("span").TextContent);

        var texts = Services.GetRequiredService<DbMaskingText>();
        // An error with a known key is translated with its arguments; one whose key is unknown
        // falls back to the exception's own message.
        Assert.Equal("Profil 9 fehlt.", texts.Error(new MaskingException("ProfileNotFound", "Profile 9 not found.", 9)));
        Assert.Equal("No engine.", texts.Error(new MaskingException("NoEngine", "No engine.")));
        // An unknown message key falls back to its default format, filled with the arguments.
        Assert.Equal("From 5 to 1.", texts.Message(new TranslatableText("Validation.RandomRange", "From {0} to {1}.", 5, 1)));
    }

    [Fact]
    public void Guard_lets_everyone_in_where_the_host_has_no_authentication()
    {
        Host();
        Assert.Equal("inside", Render<DalmeBexGuard>(p => p.AddChildContent("<p>inside</p>")).Find("p").TextContent);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Guard_lets_only_signed_in_users_in_where_the_host_has_authentication(bool signedIn)
    {
        Host();
        // Registering authentication makes the guard require a signed-in user; without it,
        // everyone gets in, as the test above shows.
        Services.AddAuthentication().AddCookie();
        if (signedIn)
        {
            Authorization.SetAuthorized("ann");
        }
        var guard = Render<DalmeBexGuard>(p => p.AddChildContent("<p>inside</p>"));
        Assert.Equal(signedIn, guard.Markup.Contains("inside"));
        // A signed-out user sees only the sign-in hint, never the child content.
        Assert.Equal(!signedIn, guard.Markup.Contains("Sign in to use the masking administration."));
    }
}
