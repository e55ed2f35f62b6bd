using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DalmeBex.Models;
using DalmeBex.Services;

namespace DalmeBex.Serialization;

/// <summary>Profiles as portable JSON: <c>{ "format": "dbmasking-profile/v1", ... }</c> without id, status and times.</summary>
public static class MaskingProfileJson
{
    public const string Format = "dbmasking-profile/v1";

    /// <summary>Camel-case names and enums by name; the profile store writes with them too.</summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly string[] LocalProperties = ["id", "status", "updatedAt", "lastAppliedAt"];

    public static string Export(MaskingProfile profile)
    {
        var json = JsonSerializer.SerializeToNode(profile, Options)!.AsObject();
        foreach (var name in LocalProperties)
        {
            json.Remove(name);
        }
        json.Insert(0, "format", Format);
        return json.ToJsonString(Options);
    }

    /// <summary>A new Draft profile; another format, or JSON that cannot be read, throws a <see cref="MaskingException"/>.</summary>
    public static MaskingProfile Import(string json)
    {
        try
        {
            var node = JsonNode.Parse(json)?.AsObject();
            var format = node?["format"]?.GetValue<string>();
            if (node is null || format != Format)
            {
                throw new MaskingException("ProfileFormat", $"The file is not a {Format} profile.", Format);
            }
            var profile = node.Deserialize<MaskingProfile>(Options)!;
            profile.Id = 0;
            profile.Status = ProfileStatus.Draft;
            profile.UpdatedAt = default;
            profile.LastAppliedAt = null;
            return profile;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new MaskingException("ProfileJson", $"The profile JSON cannot be read: {ex.Message}", ex.Message);
        }
    }
}
