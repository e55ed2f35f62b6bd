namespace DalmeBex.Models;

/// <summary>The statements that apply or remove a profile's masks.</summary>
public sealed class MaskingScript(IReadOnlyList<string> statements, IReadOnlyList<string> warnings)
{
    public IReadOnlyList<string> Statements { get; } = statements;

    /// <summary>What the script leaves out, such as rules whose column no longer exists.</summary>
    public IReadOnlyList<string> Warnings { get; } = warnings;

    /// <summary>The warnings as comments, then each statement ended by a semicolon.</summary>
    public string Text => string.Concat(
        Warnings.Select(w => $"-- {w}\n").Concat(Statements.Select(s => $"{s};\n\n")));
}

public sealed class MaskingExecutionResult
{
    public bool Success { get; set; }
    public int StatementsExecuted { get; set; }
    public int TotalStatements { get; set; }
    public string? Error { get; set; }
    public string? FailedStatement { get; set; }
    public List<string> Warnings { get; set; } = new();
    public MaskingScript? Script { get; set; }
}

/// <summary>The first rows of a table as a given account would read them.</summary>
public sealed class DataPreview
{
    public List<string> Columns { get; set; } = new();
    public List<object?[]> Rows { get; set; } = new();
    /// <summary>The account the rows were computed for; null for the connection's own account.</summary>
    public string? ViewedAs { get; set; }
}

/// <summary>A column that looks sensitive, with the mask proposed for it.</summary>
public sealed class MaskingSuggestion
{
    public string Schema { get; set; } = "";
    public string Table { get; set; } = "";
    public string Column { get; set; } = "";
    /// <summary>An English phrase.</summary>
    public string Reason { get; set; } = "";
    public MaskFunction Function { get; set; } = MaskFunction.Default();
}

public sealed record ConnectionStatus(string Name, bool Reachable, DatabaseProviderType Provider);

public sealed class MaskingAuditEntry
{
    public long Id { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public AuditAction Action { get; set; }
    public int? ProfileId { get; set; }
    public string? ProfileName { get; set; }
    public string? ConnectionName { get; set; }
    public string? PerformedBy { get; set; }
    public bool Success { get; set; }
    public int StatementsExecuted { get; set; }
    public string? Error { get; set; }
    public string? Script { get; set; }
}
