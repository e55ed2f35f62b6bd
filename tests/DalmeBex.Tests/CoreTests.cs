/*
 * Database-free tests of the model and service pieces: which categories each mask function fits
 * and how it is validated, the JSON file store used by two instances over one file, profile export
 * and import, and column suggestions. Each test builds its own objects, and the store test uses a
 * fresh file name so that runs share no data.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Serialization;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Tests;

public class CoreTests
{
    [Fact]
    public void Mask_functions_fit_their_categories_and_validate_only_their_own_parameters()
    {
        Assert.True(new MaskFunction { Type = MaskFunctionType.Email }.IsApplicableTo(ColumnDataCategory.Text));
        Assert.False(new MaskFunction { Type = MaskFunctionType.Partial }.IsApplicableTo(ColumnDataCategory.Numeric));
        Assert.True(new MaskFunction { Type = MaskFunctionType.Random }.IsApplicableTo(ColumnDataCategory.Numeric));
        Assert.False(new MaskFunction { Type = MaskFunctionType.Random }.IsApplicableTo(ColumnDataCategory.Text));
        Assert.True(MaskFunction.Default().IsApplicableTo(ColumnDataCategory.DateTime));

        // Reduces validation errors to their keys so they compare as plain strings.
        string[] Errors(MaskFunction f) => f.ValidationErrors().Select(e => e.Key).ToArray();
        Assert.Equal(["Validation.NegativePrefix", "Validation.NegativeSuffix"],
            Errors(new MaskFunction { Type = MaskFunctionType.Partial, Prefix = -1, Suffix = -2 }));
        Assert.Equal(["Validation.EmptyCustomText"], Errors(new MaskFunction { Type = MaskFunctionType.Custom, Padding = "" }));
        Assert.Equal(["Validation.RandomRange"], Errors(new MaskFunction { Type = MaskFunctionType.Random, RandomStart = 5, RandomEnd = 1 }));
        // Email ignores bad prefix, padding and random values, because each type validates only
        // its own parameters.
        Assert.Empty(Errors(new MaskFunction { Type = MaskFunctionType.Email, Prefix = -1, Padding = "", RandomStart = 5, RandomEnd = 1 }));
    }

    [Fact]
    public async Task Store_keeps_profiles_and_audit_in_one_file_and_hands_out_copies()
    {
        // A new GUID in the file name gives each run an empty store.
        var options = Options.Create(new DalmeBexOptions { StorePath = Path.Combine(Path.GetTempPath(), $"dalmebex-{Guid.NewGuid():N}.json") });
        var first = new JsonFileMaskingProfileStore(options);
        var a = await first.SaveProfileAsync(new MaskingProfile { Name = "A" });
        var b = await first.SaveProfileAsync(new MaskingProfile { Name = "B" });
        // Ids are assigned in sequence starting at 1.
        Assert.Equal((1, 2), (a.Id, b.Id));
        Assert.NotEqual(default, a.UpdatedAt);
        // Changing the returned object after saving must not reach the file, which the second
        // instance's 'A' confirms.
        a.Name = "edited, not saved";

        // A second instance over the same path sees the first one's saves, so the data lives in
        // the file.
        var second = new JsonFileMaskingProfileStore(options);
        Assert.Equal(["A", "B"], (await second.GetProfilesAsync()).Select(p => p.Name));
        (await second.GetProfileAsync(2))!.Name = "edited, not saved";
        Assert.Equal("B", (await second.GetProfileAsync(2))!.Name);
        b.Name = "B2";
        await second.SaveProfileAsync(b);
        await second.DeleteProfileAsync(1);
        // The first instance sees the deletion and the rename made through the second.
        Assert.Null(await first.GetProfileAsync(1));
        Assert.Equal(["B2"], (await first.GetProfilesAsync()).Select(p => p.Name));

        // Three audit entries get ids 1 to 3; listing returns the newest first, so filtering on
        // profile 2 with a limit of 1 gives only id 3.
        foreach (var profileId in new int?[] { 2, null, 2 })
        {
            await second.AddAuditAsync(new MaskingAuditEntry { ProfileId = profileId });
        }
        Assert.Equal([3L, 2L, 1L], (await first.GetAuditAsync(null, 10)).Select(e => e.Id));
        Assert.Equal([3L], (await first.GetAuditAsync(2, 1)).Select(e => e.Id));
    }

    [Fact]
    public void Profile_json_round_trips_without_local_state_and_refuses_other_formats()
    {
        var profile = new MaskingProfile
        {
            Id = 7, Name = "People", ConnectionName = "Test", Scope = MaskingScope.ApplyToExceptListed,
            Status = ProfileStatus.Applied, LastAppliedAt = DateTimeOffset.UtcNow,
            Rules = [new MaskingRule { Schema = "s", Table = "t", Column = "email", FunctionType = MaskFunctionType.Partial, Prefix = 2 }],
            Users = [new MaskingProfileUser { UserName = "analyst@%" }],
        };
        // The export carries a format tag and leaves out id, status and last-applied time, which
        // belong to the local store.
        var json = JsonNode.Parse(MaskingProfileJson.Export(profile))!.AsObject();
        Assert.Equal("dbmasking-profile/v1", (string?)json["format"]);
        Assert.False(json.ContainsKey("id") || json.ContainsKey("status") || json.ContainsKey("lastAppliedAt"));

        var back = MaskingProfileJson.Import(json.ToJsonString());
        // Import starts the profile fresh: id 0, Draft, no LastAppliedAt.
        Assert.Equal((0, ProfileStatus.Draft, "People", MaskingScope.ApplyToExceptListed, null),
            (back.Id, back.Status, back.Name, back.Scope, back.LastAppliedAt));
        Assert.Equal(("s.t.email", MaskFunctionType.Partial, 2), (back.Rules[0].Key, back.Rules[0].FunctionType, back.Rules[0].Prefix));
        Assert.Equal("analyst@%", back.Users[0].UserName);

        // An unknown format and unparsable JSON fail with different codes.
        Assert.Equal("ProfileFormat", Assert.Throws<MaskingException>(() => MaskingProfileJson.Import("""{ "format": "other/v2" }""")).Code);
        Assert.Equal("ProfileJson", Assert.Throws<MaskingException>(() => MaskingProfileJson.Import("{ broken")).Code);
    }

    [Fact]
    public void Suggestions_name_sensitive_maskable_columns_with_a_function_their_type_allows()
    {
        // SuggestRules uses neither engines nor the store, so an empty engine list and a null
        // store are enough.
        var service = new MaskingService(Options.Create(new DalmeBexOptions()), [], null!);
        var schema = new DatabaseSchema
        {
            Tables =
            [
                new TableInfo
                {
                    Schema = "s", Name = "t",
                    Columns =
                    [
                        new ColumnInfo { Name = "Contact_EMail", Category = ColumnDataCategory.Text, IsMaskable = true },
                        new ColumnInfo { Name = "email_area", Category = ColumnDataCategory.Other, IsMaskable = false },
                        new ColumnInfo { Name = "phone", Category = ColumnDataCategory.Numeric, IsMaskable = true },
                        new ColumnInfo { Name = "id", Category = ColumnDataCategory.Numeric, IsMaskable = true },
                    ],
                },
            ],
        };
        var suggestions = service.SuggestRules(schema);
        Assert.Equal(["Contact_EMail", "phone"], suggestions.Select(s => s.Column));
        Assert.Equal(("E-mail address", MaskFunctionType.Email), (suggestions[0].Reason, suggestions[0].Function.Type));
        Assert.Equal(MaskFunctionType.Default, suggestions[1].Function.Type);
    }
}
