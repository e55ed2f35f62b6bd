/*
 * Routes every masking request from a configured connection name to an engine. ResolveAsync finds
 * the connection and picks the engine given on the call or, for Generic, the one
 * DetectProviderAsync found by trying each engine in turn. Schema, users, script and preview each
 * open a fresh connection per call and dispose it afterwards. Detected types, schemas, users and
 * connection status are kept in memory for the service's lifetime and refreshed only when a caller
 * passes force. ApplyAsync and RemoveAsync share ExecuteAsync, which generates the script on the
 * open connection, runs it statement by statement, saves the profile's new status on success and
 * writes an audit entry either way.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Extensions.Options;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Providers;
using DalmeBex.Store;

namespace DalmeBex.Services;

/// <summary>
/// The one <see cref="IMaskingService"/>: detection, schemas and users are cached per connection (and
/// engine) until a call forces them; apply and remove are audited in the store.
/// </summary>
public sealed class MaskingService(
    IOptions<DalmeBexOptions> options,
    IEnumerable<IDatabaseMaskingProvider> providers,
    IMaskingProfileStore store) : IMaskingService
{
    /// <summary>
    /// Column-name hints are checked in order and the first match wins: 'email_address' normalizes
    /// to 'emailaddress', which hits 'mail' before 'address'. Each entry pairs its name fragments
    /// with the reason shown to the user and the suggested mask.
    /// </summary>
    private static readonly (string[] Words, string Reason, MaskFunction Function)[] SensitiveNames =
    [
        (["mail"], "E-mail address", new MaskFunction { Type = MaskFunctionType.Email }),
        (["phone", "mobile", "fax"], "Phone number", new MaskFunction { Type = MaskFunctionType.Partial, Suffix = 4 }),
        (["card", "iban", "account", "ssn"], "Card or account number", new MaskFunction { Type = MaskFunctionType.Partial, Suffix = 4 }),
        (["firstname", "lastname", "surname", "fullname", "givenname"], "Personal name", MaskFunction.Default()),
        (["birth", "dob"], "Birth date", MaskFunction.Default()),
        (["address", "street", "city", "zip", "postcode", "postalcode"], "Address", MaskFunction.Default()),
    ];

    /// <summary>
    /// Detected engine per connection name. Generic is stored as well when no engine connected, so
    /// that connection is not probed again until forced.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseProviderType> _detected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed as 'name|ProviderType' by CachedAsync, case-insensitive like the connection names; the
    /// users cache below uses the same keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, DatabaseSchema> _schemas = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IReadOnlyList<DatabaseUser>> _users = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last computed status list, null until GetConnectionStatusAsync first runs.
    /// </summary>
    private IReadOnlyList<ConnectionStatus>? _status;

    public IReadOnlyList<IDatabaseMaskingProvider> Providers { get; } = providers.ToList();

    /// <summary>
    /// Generic means no engine was resolved, so it never maps to a provider.
    /// </summary>
    public IDatabaseMaskingProvider? GetProvider(DatabaseProviderType type) =>
        type == DatabaseProviderType.Generic ? null : Providers.FirstOrDefault(p => p.ProviderType == type);

    public Task<IReadOnlyList<MaskingConnection>> GetConnectionsAsync() =>
        Task.FromResult<IReadOnlyList<MaskingConnection>>(options.Value.Connections);

    public async Task<DatabaseProviderType> DetectProviderAsync(string? name, bool force = false)
    {
        // A null name refreshes detection for every configured connection; the Generic value it
        // returns carries no result.
        if (name is null)
        {
            foreach (var c in options.Value.Connections)
            {
                await DetectProviderAsync(c.Name, force);
            }
            return DatabaseProviderType.Generic;
        }
        if (!force && _detected.TryGetValue(name, out var known))
        {
            return known;
        }

        var connection = FindConnection(name);
        // A configured provider is used as it stands, without connecting. Only Generic connections
        // are probed: engines are tried in registration order and the first that opens wins.
        var detected = connection.Provider;
        if (detected == DatabaseProviderType.Generic)
        {
            foreach (var engine in Providers)
            {
                if (await CanConnectAsync(engine, connection))
                {
                    detected = engine.ProviderType;
                    break;
                }
            }
        }
        return _detected[name] = detected;
    }

    public async Task<IReadOnlyList<ConnectionStatus>> GetConnectionStatusAsync(bool force = false)
    {
        if (!force && _status is not null)
        {
            return _status;
        }
        var status = new List<ConnectionStatus>();
        foreach (var connection in options.Value.Connections)
        {
            // Detection is read from its cache here, so force rechecks reachability but not the
            // engine type.
            var type = await DetectProviderAsync(connection.Name);
            var engine = GetProvider(type);
            // A connection counts as reachable only when an engine exists for its type and a
            // connection actually opens.
            status.Add(new(connection.Name, engine is not null && await CanConnectAsync(engine, connection), type));
        }
        return _status = status;
    }

    public async Task<(bool Succeeded, string Message)> TestConnectionAsync(string name, DatabaseProviderType provider = DatabaseProviderType.Generic)
    {
        var connection = FindConnection(name);
        var type = provider == DatabaseProviderType.Generic ? await DetectProviderAsync(name) : provider;
        // When no engine was detected, the first engine's own error tells why none connects.
        var engine = type == DatabaseProviderType.Generic ? Providers.FirstOrDefault() : GetProvider(type);
        if (engine is null)
        {
            return (false, $"No engine is installed for {type}.");
        }
        try
        {
            await using var db = await OpenAsync(engine, connection);
            // On success, the message is the server version string.
            return (true, db.ServerVersion);
        }
        catch (Exception ex) when (ex is DbException or ArgumentException)
        {
            return (false, ex.Message);
        }
    }

    public Task<DatabaseSchema> GetSchemaAsync(string name, DatabaseProviderType provider, bool force = false) =>
        CachedAsync(_schemas, name, provider, force, (engine, db) => engine.GetSchemaAsync(db));

    public Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(string name, DatabaseProviderType provider, bool force = false) =>
        CachedAsync(_users, name, provider, force, (engine, db) => engine.GetUsersAsync(db));

    public IReadOnlyList<MaskingSuggestion> SuggestRules(DatabaseSchema schema)
    {
        var suggestions = new List<MaskingSuggestion>();
        foreach (var table in schema.Tables)
        {
            foreach (var column in table.Columns.Where(c => c.IsMaskable))
            {
                // Non-alphanumerics are dropped and case is folded, so 'Contact_EMail' becomes
                // 'contactemail' and matches 'mail'.
                var name = new string(column.Name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                var match = SensitiveNames.FirstOrDefault(s => s.Words.Any(name.Contains));
                // FirstOrDefault on the tuple array returns a default tuple, whose Words is null,
                // when no hint matched.
                if (match.Words is null)
                {
                    continue;
                }
                // A hint whose function the column's category cannot take falls back to Default,
                // so a numeric 'phone' column gets Default instead of Partial.
                suggestions.Add(new MaskingSuggestion
                {
                    Schema = table.Schema,
                    Table = table.Name,
                    Column = column.Name,
                    Reason = match.Reason,
                    Function = match.Function.IsApplicableTo(column.Category) ? match.Function : MaskFunction.Default(),
                });
            }
        }
        return suggestions;
    }

    public Task<MaskingScript> GenerateScriptAsync(MaskingProfile profile, bool remove) =>
        WithConnectionAsync(profile, (engine, db) => engine.GenerateScriptAsync(db, profile, remove));

    public Task<MaskingExecutionResult> ApplyAsync(MaskingProfile profile) => ExecuteAsync(profile, remove: false);

    public Task<MaskingExecutionResult> RemoveAsync(MaskingProfile profile) => ExecuteAsync(profile, remove: true);

    public Task<DataPreview> PreviewDataAsync(MaskingProfile profile, string schema, string table, string? user) =>
        WithConnectionAsync(profile, (engine, db) => engine.PreviewAsync(db, profile, schema, table, user));

    /// <summary>
    /// Runs the script, in one transaction where the engine has them, up to the first failing
    /// statement. Success sets the status and saves the profile; every run is audited.
    /// </summary>
    private async Task<MaskingExecutionResult> ExecuteAsync(MaskingProfile profile, bool remove)
    {
        // Resolution runs outside the try, so an unknown connection or missing engine throws
        // MaskingException and nothing is audited.
        var (engine, connection) = await ResolveAsync(profile.ConnectionName, profile.Provider);
        var result = new MaskingExecutionResult();
        try
        {
            await using var db = await OpenAsync(engine, connection);
            result.Script = await engine.GenerateScriptAsync(db, profile, remove);
            result.TotalStatements = result.Script.Statements.Count;
            result.Warnings.AddRange(result.Script.Warnings);
            // Engines without transactional scripts get a null transaction, so each statement
            // takes effect on its own and a failure leaves the earlier ones in effect. With a
            // transaction, disposing it uncommitted after a failure rolls it back.
            await using var transaction = engine.SupportsTransactionalScripts ? await db.BeginTransactionAsync() : null;
            foreach (var statement in result.Script.Statements)
            {
                // Set before each statement runs, so if that statement throws the result names it;
                // it is cleared once all have run. StatementsExecuted counts only completed
                // statements, for example 0 of 2 when the first one fails.
                result.FailedStatement = statement;
                await using var command = db.CreateCommand();
                command.CommandText = statement;
                command.Transaction = transaction;
                await command.ExecuteNonQueryAsync();
                result.StatementsExecuted++;
            }
            result.FailedStatement = null;
            if (transaction is not null)
            {
                await transaction.CommitAsync();
            }
            result.Success = true;
        }
        catch (DbException ex)
        {
            result.Error = ex.Message;
        }

        if (result.Success)
        {
            // Removal returns the profile to Draft, and LastAppliedAt is stamped for both actions.
            profile.Status = remove ? ProfileStatus.Draft : ProfileStatus.Applied;
            profile.LastAppliedAt = DateTimeOffset.UtcNow;
            await store.SaveProfileAsync(profile);
        }
        // Failed runs are audited as well; Script is null when generating the script itself threw.
        await store.AddAuditAsync(new MaskingAuditEntry
        {
            Action = remove ? AuditAction.Removed : AuditAction.Applied,
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            ConnectionName = profile.ConnectionName,
            PerformedBy = profile.UpdatedBy,
            Success = result.Success,
            StatementsExecuted = result.StatementsExecuted,
            Error = result.Error,
            Script = result.Script?.Text,
        });
        return result;
    }

    /// <summary>
    /// Names are matched case-insensitively, and an unknown name throws ConnectionNotFound.
    /// </summary>
    private MaskingConnection FindConnection(string name) =>
        options.Value.Connections.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new MaskingException("ConnectionNotFound", $"Connection {name} is not configured.", name);

    /// <summary>The connection and its engine: the given type, else the detected one.</summary>
    private async Task<(IDatabaseMaskingProvider Engine, MaskingConnection Connection)> ResolveAsync(string name, DatabaseProviderType provider)
    {
        var connection = FindConnection(name);
        var type = provider == DatabaseProviderType.Generic ? await DetectProviderAsync(name) : provider;
        var engine = GetProvider(type)
                     ?? throw new MaskingException("NoEngine", $"No database engine is installed for connection {name} ({type}).", name, type);
        return (engine, connection);
    }

    /// <summary>The engine's answer for the connection, cached per connection and engine until forced.</summary>
    private async Task<T> CachedAsync<T>(ConcurrentDictionary<string, T> cache, string name, DatabaseProviderType provider, bool force,
        Func<IDatabaseMaskingProvider, DbConnection, Task<T>> read)
    {
        var (engine, connection) = await ResolveAsync(name, provider);
        // The key uses the resolved engine, so a Generic request and an explicit request for the
        // detected engine share one entry.
        var key = $"{name}|{engine.ProviderType}";
        // force skips the lookup and overwrites the entry with a fresh read.
        if (force || !cache.TryGetValue(key, out var value))
        {
            await using var db = await OpenAsync(engine, connection);
            cache[key] = value = await read(engine, db);
        }
        return value;
    }

    /// <summary>Runs the action on an open connection of the profile's connection and engine.</summary>
    private async Task<T> WithConnectionAsync<T>(MaskingProfile profile, Func<IDatabaseMaskingProvider, DbConnection, Task<T>> action)
    {
        var (engine, connection) = await ResolveAsync(profile.ConnectionName, profile.Provider);
        await using var db = await OpenAsync(engine, connection);
        // The connection is disposed once the action's task finishes, so actions must return
        // results that are already fully read.
        return await action(engine, db);
    }

    private static async Task<DbConnection> OpenAsync(IDatabaseMaskingProvider engine, MaskingConnection connection)
    {
        // Returns an open connection that the caller owns and must dispose.
        var db = engine.CreateConnection(connection.ConnectionString);
        await db.OpenAsync();
        return db;
    }

    private static async Task<bool> CanConnectAsync(IDatabaseMaskingProvider engine, MaskingConnection connection)
    {
        try
        {
            // Opens a connection and disposes it at once; only whether it opened matters.
            await using var db = await OpenAsync(engine, connection);
            return true;
        }
        catch (Exception ex) when (ex is DbException or ArgumentException)
        {
            return false;
        }
    }
}
