/*
 * Builds and runs MySQL masking. GetSchemaAsync and GetUsersAsync read information_schema and
 * mysql.user for the editor. GenerateScriptAsync and PreviewAsync both go through
 * BuildSelectAsync, which reads the table's current columns and wraps each ruled column in a CASE
 * that picks the mask or the real value by the viewing account. The script drops or creates one
 * view per table with rules, while the preview runs the same SELECT directly, comparing either the
 * caller's account or a given name bound as a parameter. Mask turns a rule into a SQL expression,
 * and Quote, Literal and Number are how names and values enter the generated SQL. The class keeps
 * no state besides constants, so every call reads the database afresh.
 */
using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using DalmeBex.Models;
using DalmeBex.Services;

namespace DalmeBex.Providers;

/// <summary>
/// MySQL and MariaDB, which have no column masks: each table with rules gets a
/// <c>SQL SECURITY INVOKER</c> view <c>&lt;table&gt;_masked</c> that masks the columns for the accounts
/// the profile names (as <c>CURRENT_USER()</c> gives them) and shows the real values to the others.
/// </summary>
public sealed class MySqlMaskingProvider : IDatabaseMaskingProvider
{
    /// <summary>
    /// Row cap for PreviewAsync, appended to its SELECT as a LIMIT clause.
    /// </summary>
    private const int PreviewRows = 50;

    public DatabaseProviderType ProviderType => DatabaseProviderType.MySql;
    public string DisplayName => "MySQL / MariaDB";
    public string MaskingTechnology => "Masking views";
    public string Requirements =>
        "Readers query the <table>_masked views instead of the tables. The connection account needs CREATE VIEW and DROP on the database and SELECT on mysql.user.";
    /// <summary>
    /// Every mask type is offered, since Mask below turns any of them into an expression and falls
    /// back on a per-category value for the rest.
    /// </summary>
    public IReadOnlyCollection<MaskFunctionType> SupportedFunctions { get; } = Enum.GetValues<MaskFunctionType>();
    public bool SupportsImpersonatedPreview => true;
    /// <summary>
    /// The script holds only CREATE and DROP VIEW, and MySQL commits DDL statements implicitly, so
    /// the service runs them one by one without a transaction and a failure leaves the views made
    /// before it in place.
    /// </summary>
    public bool SupportsTransactionalScripts => false;

    public DbConnection CreateConnection(string connectionString) => new MySqlConnection(connectionString);

    /// <summary>The base tables of the connection's database, so not the masking views.</summary>
    public async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection)
    {
        var schema = new DatabaseSchema
        {
            DatabaseName = connection.Database,
            ServerVersion = connection.ServerVersion,
            LoadedAt = DateTimeOffset.UtcNow,
        };
        // Joining TABLES and keeping only 'BASE TABLE' leaves out views, including the generated
        // _masked ones. Ordering by table and then ORDINAL_POSITION delivers each table's columns
        // together and in declared order, which the grouping below relies on.
        await using var command = Command(connection, """
            SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH
            FROM information_schema.COLUMNS c
            JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
            WHERE c.TABLE_SCHEMA = DATABASE() AND t.TABLE_TYPE = 'BASE TABLE'
            ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION
            """);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Rows arrive grouped by table, so a new TableInfo starts whenever the name differs
            // from the last one added; on the first row there is no table yet, the null name
            // differs and one is started.
            var table = schema.Tables.LastOrDefault();
            if (table?.Name != reader.GetString(1))
            {
                table = new TableInfo { Schema = reader.GetString(0), Name = reader.GetString(1) };
                schema.Tables.Add(table);
            }
            var dataType = reader.GetString(3);
            var category = Categorize(dataType);
            // MaxLength is kept only for text columns whose length is not null, and
            // Convert.ToInt64 accepts whatever integer type the driver returns for it. Columns in
            // the Other category are still listed but are marked unmaskable with a reason.
            table.Columns.Add(new ColumnInfo
            {
                Name = reader.GetString(2),
                DataType = dataType,
                Category = category,
                MaxLength = category == ColumnDataCategory.Text && !reader.IsDBNull(4) ? Convert.ToInt64(reader.GetValue(4)) : null,
                IsMaskable = category != ColumnDataCategory.Other,
                NotMaskableReason = category == ColumnDataCategory.Other ? "Columns of this type cannot be masked" : null,
            });
        }
        return schema;
    }

    /// <summary>The accounts of <c>mysql.user</c> as <c>user@host</c>, the form <c>CURRENT_USER()</c> gives.</summary>
    public async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection)
    {
        // CURRENT_USER() gives the authenticated account as user@host, the same form built below,
        // so a plain string comparison flags the connection's own row.
        await using var current = Command(connection, "SELECT CURRENT_USER()");
        var connectionUser = (string?)await current.ExecuteScalarAsync();
        await using var command = Command(connection, "SELECT User, Host, Select_priv FROM mysql.user ORDER BY User, Host");
        await using var reader = await command.ExecuteReaderAsync();
        var users = new List<DatabaseUser>();
        while (await reader.ReadAsync())
        {
            // For example, User 'analyst' with Host '%' becomes 'analyst@%', the form that profile
            // user names are compared against in the views.
            var name = $"{reader.GetString(0)}@{reader.GetString(1)}";
            // Global SELECT reads the tables themselves, around the views.
            var globalSelect = reader.GetString(2) == "Y";
            users.Add(new DatabaseUser
            {
                Name = name,
                IsConnectionUser = name == connectionUser,
                AlwaysSeesRealData = globalSelect,
                Notes = globalSelect ? "Global SELECT privilege: reads the tables directly" : null,
            });
        }
        return users;
    }

    public async Task<MaskingScript> GenerateScriptAsync(DbConnection connection, MaskingProfile profile, bool remove)
    {
        var statements = new List<string>();
        var warnings = new List<string>();
        // Rules are grouped per table case-insensitively, so 'app.People' and 'APP.people' give
        // one view. Groups keep the order of their first rule, which is the order the statements
        // later run in, and the spelling of schema and table comes from each group's first rule.
        foreach (var rules in profile.Rules.GroupBy(r => $"{r.Schema}.{r.Table}", StringComparer.OrdinalIgnoreCase))
        {
            var (schema, table) = (rules.First().Schema, rules.First().Table);
            var view = $"{Quote(schema)}.{Quote(table + "_masked")}";
            if (remove)
            {
                // Removing needs no column lookup, and IF EXISTS lets the script run even when the
                // view was never created.
                statements.Add($"DROP VIEW IF EXISTS {view}");
                continue;
            }
            // CURRENT_USER() stays in the view text, so it is evaluated on each query; in an SQL
            // SECURITY INVOKER view it names the account reading the view, so one view serves both
            // masked and unmasked readers.
            var select = await BuildSelectAsync(connection, profile, schema, table, "CURRENT_USER()", warnings);
            // A null select means the table has no columns, that is, it does not exist; no
            // statement is emitted, and each of its rules has already produced a skipped-column
            // warning.
            if (select is not null)
            {
                statements.Add($"CREATE OR REPLACE SQL SECURITY INVOKER VIEW {view} AS\n{select}");
            }
        }
        return new MaskingScript(statements, warnings);
    }

    /// <summary>The select of the masking view, computed for <paramref name="user"/> instead of the account that runs it.</summary>
    public async Task<DataPreview> PreviewAsync(DbConnection connection, MaskingProfile profile, string schema, string table, string? user)
    {
        // With a user given, the comparison uses the @viewer parameter bound to that name instead
        // of the session account, so the preview shows what that account would read without
        // logging in as it. The warnings list is discarded.
        var select = await BuildSelectAsync(connection, profile, schema, table, user is null ? "CURRENT_USER()" : "@viewer", new List<string>())
                     ?? throw new MaskingException("TableNotFound", $"Table {schema}.{table} does not exist.", schema, table);
        // When user is null, @viewer is bound to DBNull but the SQL does not reference it.
        await using var command = Command(connection, $"{select}\nLIMIT {PreviewRows}", ("@viewer", user));
        await using var reader = await command.ExecuteReaderAsync();
        var preview = new DataPreview { ViewedAs = user };
        for (var i = 0; i < reader.FieldCount; i++)
        {
            preview.Columns.Add(reader.GetName(i));
        }
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                // DBNull becomes a plain null, so the preview rows carry no provider-specific null
                // value.
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            preview.Rows.Add(row);
        }
        return preview;
    }

    /// <summary>
    /// Every column of the table, each masked one as <c>CASE WHEN &lt;viewer is masked&gt; THEN mask ELSE column END</c>;
    /// null when the table has no columns. Rules whose column is gone are skipped with a warning.
    /// </summary>
    private static async Task<string?> BuildSelectAsync(DbConnection connection, MaskingProfile profile, string schema, string table,
        string viewer, List<string> warnings)
    {
        var columns = new List<string>();
        // Columns are read live rather than from the cached schema, so the view matches the table
        // as it is now.
        await using (var command = Command(connection,
                         "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
                         ("@schema", schema), ("@table", table)))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                columns.Add(reader.GetString(0));
            }
        }

        var rules = profile.Rules.Where(r => string.Equals(r.Schema, schema, StringComparison.OrdinalIgnoreCase)
                                             && string.Equals(r.Table, table, StringComparison.OrdinalIgnoreCase)).ToList();
        // Warnings are added before the empty-table check, so a missing table yields a warning for
        // every one of its rules. For example, a rule on column gone of dalmebex_test.people gives
        // 'Skipped dalmebex_test.people.gone: the column no longer exists.'
        warnings.AddRange(rules.Where(r => !columns.Contains(r.Column, StringComparer.OrdinalIgnoreCase))
            .Select(r => $"Skipped {r.Key}: the column no longer exists."));
        if (columns.Count == 0)
        {
            return null;
        }

        // An empty list masks nobody (listed users only) or everybody (all but the listed users).
        var listed = profile.Scope == MaskingScope.ApplyToListed;
        // Example: with scope ApplyToListed, users analyst@% and support@%, and viewer
        // CURRENT_USER(), this gives "CURRENT_USER() IN ('analyst@%', 'support@%')"; with
        // ApplyToExceptListed it gives NOT IN.
        var masked = profile.Users.Count == 0
            ? (listed ? "FALSE" : "TRUE")
            : $"{viewer} {(listed ? "IN" : "NOT IN")} ({string.Join(", ", profile.Users.Select(u => Literal(u.UserName)))})";
        // Every column is selected in table order and aliased to its own name, so the view has the
        // table's shape. A column with a rule becomes a CASE, and when several rules name one
        // column, the first of them wins.
        var list = columns.Select(c =>
            rules.FirstOrDefault(r => string.Equals(r.Column, c, StringComparison.OrdinalIgnoreCase)) is { } rule
                ? $"CASE WHEN {masked} THEN {Mask(rule, Quote(c))} ELSE {Quote(c)} END AS {Quote(c)}"
                : Quote(c));
        return $"SELECT\n  {string.Join(",\n  ", list)}\nFROM {Quote(schema)}.{Quote(table)}";
    }

    private static string Mask(MaskingRule rule, string column) => rule.FunctionType switch
    {
        MaskFunctionType.Email => $"CONCAT(LEFT({column}, 1), 'XXX@XXXX.com')",
        MaskFunctionType.Partial => $"CONCAT(LEFT({column}, {rule.Prefix}), {Literal(rule.Padding)}, RIGHT({column}, {rule.Suffix}))",
        MaskFunctionType.Custom => Literal(rule.Padding),
        MaskFunctionType.Random => $"{Number(rule.RandomStart)} + RAND() * {Number(rule.RandomEnd - rule.RandomStart)}",
        _ => rule.Category switch
        {
            ColumnDataCategory.Text => "'XXXX'",
            ColumnDataCategory.Numeric or ColumnDataCategory.Binary => "0",
            ColumnDataCategory.DateTime => "'1900-01-01'",
            _ => "NULL",
        },
    };

    /// <summary>
    /// Matches the lowercased DATA_TYPE name from information_schema; any type not listed is Other,
    /// which GetSchemaAsync marks unmaskable.
    /// </summary>
    private static ColumnDataCategory Categorize(string dataType) => dataType.ToLowerInvariant() switch
    {
        "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext" or "enum" or "set" => ColumnDataCategory.Text,
        "tinyint" or "smallint" or "mediumint" or "int" or "bigint" or "decimal" or "float" or "double" or "bit" => ColumnDataCategory.Numeric,
        "date" or "datetime" or "timestamp" or "time" or "year" => ColumnDataCategory.DateTime,
        "binary" or "varbinary" or "tinyblob" or "blob" or "mediumblob" or "longblob" => ColumnDataCategory.Binary,
        _ => ColumnDataCategory.Other,
    };

    /// <summary>
    /// Doubles embedded backticks so the identifier stays one quoted name, for example a`b becomes
    /// `a``b`.
    /// </summary>
    private static string Quote(string identifier) => $"`{identifier.Replace("`", "``")}`";

    /// <summary>
    /// Backslashes are doubled first, because MySQL treats a backslash as an escape in string
    /// literals by default; then quotes are doubled, so O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Literal(string text) => $"'{text.Replace("\\", "\\\\").Replace("'", "''")}'";

    /// <summary>
    /// Invariant culture keeps the decimal separator a period whatever the current culture is, so
    /// the SQL always parses.
    /// </summary>
    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Creates the command but does not run it, and the caller disposes it. Null values are sent as
    /// DBNull, the value ADO.NET parameters use for SQL NULL.
    /// </summary>
    private static DbCommand Command(DbConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }
}
