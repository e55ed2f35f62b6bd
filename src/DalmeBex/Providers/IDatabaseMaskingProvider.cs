using System.Data.Common;
using DalmeBex.Models;

namespace DalmeBex.Providers;

/// <summary>A database engine: how it masks, and the reads and scripts the service needs from it.</summary>
public interface IDatabaseMaskingProvider
{
    DatabaseProviderType ProviderType { get; }
    string DisplayName { get; }
    /// <summary>An English phrase.</summary>
    string MaskingTechnology { get; }
    /// <summary>An English phrase.</summary>
    string Requirements { get; }
    IReadOnlyCollection<MaskFunctionType> SupportedFunctions { get; }
    bool SupportsImpersonatedPreview { get; }
    bool SupportsTransactionalScripts { get; }

    DbConnection CreateConnection(string connectionString);

    Task<DatabaseSchema> GetSchemaAsync(DbConnection connection);

    Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection);

    Task<MaskingScript> GenerateScriptAsync(DbConnection connection, MaskingProfile profile, bool remove);

    Task<DataPreview> PreviewAsync(DbConnection connection, MaskingProfile profile, string schema, string table, string? user);
}
