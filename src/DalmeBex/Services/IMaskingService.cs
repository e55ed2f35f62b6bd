using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Providers;

namespace DalmeBex.Services;

/// <summary>Gives the name of the user working in the UI, for the audit log and the profiles.</summary>
public interface IMaskingUserAccessor
{
    Task<string> GetCurrentUserAsync();
}

/// <summary>A failure the UI can translate: looked up as <c>Errors.{Code}</c> with <see cref="Args"/>.</summary>
public sealed class MaskingException(string code, string message, params object[] args) : Exception(message)
{
    public string Code { get; } = code;
    public object[] Args { get; } = args;
}

/// <summary>Connections, schemas and masking scripts over the registered database engines.</summary>
public interface IMaskingService
{
    IReadOnlyList<IDatabaseMaskingProvider> Providers { get; }

    /// <summary>The engine for the type, or null when none is installed (always for Generic).</summary>
    IDatabaseMaskingProvider? GetProvider(DatabaseProviderType type);

    Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync();

    /// <summary>The connection's engine type (Generic when none connects); a null name detects every connection.</summary>
    Task<DatabaseProviderType> DetectProviderAsync(string? name, bool force = false);

    Task<IReadOnlyList<ConnectionStatus>> GetConnectionStatusAsync(bool force = false);

    /// <summary>The server version, or the error text.</summary>
    Task<(bool Succeeded, string Message)> TestConnectionAsync(string name, DatabaseProviderType provider = DatabaseProviderType.Generic);

    Task<DatabaseSchema> GetSchemaAsync(string name, DatabaseProviderType provider, bool force = false);

    Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(string name, DatabaseProviderType provider, bool force = false);

    IReadOnlyList<MaskingSuggestion> SuggestRules(DatabaseSchema schema);

    Task<MaskingScript> GenerateScriptAsync(MaskingProfile profile, bool remove);

    Task<MaskingExecutionResult> ApplyAsync(MaskingProfile profile);

    Task<MaskingExecutionResult> RemoveAsync(MaskingProfile profile);

    /// <summary>The first rows of a table as <paramref name="user"/> (null: the connection's account) would read them.</summary>
    Task<DataPreview> PreviewDataAsync(MaskingProfile profile, string schema, string table, string? user);
}
