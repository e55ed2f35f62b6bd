using System.Text.Json;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Serialization;

namespace DalmeBex.Store;

/// <summary>Keeps the masking profiles and the audit log.</summary>
public interface IMaskingProfileStore
{
    Task<List<MaskingProfile>> GetProfilesAsync();

    /// <summary>Null when no profile has the id.</summary>
    Task<MaskingProfile?> GetProfileAsync(int id);

    /// <summary>Id 0 gets the next free id; sets <see cref="MaskingProfile.UpdatedAt"/>; returns the stored copy.</summary>
    Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile);

    Task DeleteProfileAsync(int id);

    /// <summary>Assigns <see cref="MaskingAuditEntry.Id"/> and <see cref="MaskingAuditEntry.Timestamp"/>.</summary>
    Task AddAuditAsync(MaskingAuditEntry entry);

    /// <summary>Newest first, only the profile's entries when <paramref name="profileId"/> is given, at most <paramref name="max"/>.</summary>
    Task<List<MaskingAuditEntry>> GetAuditAsync(int? profileId, int max);
}

/// <summary>
/// One JSON file (<see cref="DalmeBexOptions.StorePath"/>), read and written whole on every call, so
/// every read hands out fresh copies.
/// </summary>
public sealed class JsonFileMaskingProfileStore(IOptions<DalmeBexOptions> options) : IMaskingProfileStore
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    private string Path => System.IO.Path.GetFullPath(options.Value.StorePath);

    public Task<List<MaskingProfile>> GetProfilesAsync() => UseAsync(file => file.Profiles, write: false);

    public Task<MaskingProfile?> GetProfileAsync(int id) =>
        UseAsync(file => file.Profiles.FirstOrDefault(p => p.Id == id), write: false);

    public Task<MaskingProfile> SaveProfileAsync(MaskingProfile profile) => UseAsync(file =>
    {
        if (profile.Id == 0)
        {
            profile.Id = file.Profiles.Select(p => p.Id).DefaultIfEmpty().Max() + 1;
        }
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        var stored = Copy(profile);
        var index = file.Profiles.FindIndex(p => p.Id == profile.Id);
        if (index >= 0)
        {
            file.Profiles[index] = stored;
        }
        else
        {
            file.Profiles.Add(stored);
        }
        return Copy(stored);
    }, write: true);

    public Task DeleteProfileAsync(int id) => UseAsync(file => file.Profiles.RemoveAll(p => p.Id == id), write: true);

    public Task AddAuditAsync(MaskingAuditEntry entry) => UseAsync(file =>
    {
        entry.Id = file.Audit.Select(a => a.Id).DefaultIfEmpty().Max() + 1;
        entry.Timestamp = DateTimeOffset.UtcNow;
        file.Audit.Add(entry);
        return entry;
    }, write: true);

    public Task<List<MaskingAuditEntry>> GetAuditAsync(int? profileId, int max) => UseAsync(file =>
        file.Audit.Where(a => profileId is null || a.ProfileId == profileId)
            .OrderByDescending(a => a.Id)
            .Take(max)
            .ToList(), write: false);

    private static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, MaskingProfileJson.Options), MaskingProfileJson.Options)!;

    /// <summary>Reads the file, runs the action on it and, when <paramref name="write"/>, writes it back.</summary>
    private async Task<T> UseAsync<T>(Func<StoreFile, T> action, bool write)
    {
        await _lock.WaitAsync();
        try
        {
            var file = File.Exists(Path)
                ? JsonSerializer.Deserialize<StoreFile>(await File.ReadAllTextAsync(Path), MaskingProfileJson.Options) ?? new StoreFile()
                : new StoreFile();
            var result = action(file);
            if (write)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                await File.WriteAllTextAsync(Path, JsonSerializer.Serialize(file, MaskingProfileJson.Options));
            }
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private sealed class StoreFile
    {
        public List<MaskingProfile> Profiles { get; set; } = new();
        public List<MaskingAuditEntry> Audit { get; set; } = new();
    }
}
