namespace DalmeBex.Models;

/// <summary>The tables and columns of a connection's database.</summary>
public sealed class DatabaseSchema
{
    public string DatabaseName { get; set; } = "";
    public string? ServerVersion { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
    public List<TableInfo> Tables { get; set; } = new();

    /// <summary>Names compare ignoring case, as rule keys do.</summary>
    public TableInfo? FindTable(string schema, string table) =>
        Tables.FirstOrDefault(t => string.Equals(t.Schema, schema, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(t.Name, table, StringComparison.OrdinalIgnoreCase));

    public ColumnInfo? FindColumn(string schema, string table, string column) =>
        FindTable(schema, table)?.Columns.FirstOrDefault(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
}

public sealed class TableInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string FullName => $"{Schema}.{Name}";
    public List<ColumnInfo> Columns { get; set; } = new();
}

public sealed class ColumnInfo
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public ColumnDataCategory Category { get; set; }
    public long? MaxLength { get; set; }
    public bool IsMaskable { get; set; }
    /// <summary>An English phrase, set when the column cannot be masked.</summary>
    public string? NotMaskableReason { get; set; }
    /// <summary>The mask the database already holds on the column, where the engine has column masks.</summary>
    public string? ExistingMask { get; set; }
}

/// <summary>An account of the database, named as the profiles list it.</summary>
public sealed class DatabaseUser
{
    public string Name { get; set; } = "";
    public string? Login { get; set; }
    public string? Type { get; set; }
    public bool IsConnectionUser { get; set; }
    public bool AlwaysSeesRealData { get; set; }
    /// <summary>An English phrase.</summary>
    public string? Notes { get; set; }
}
