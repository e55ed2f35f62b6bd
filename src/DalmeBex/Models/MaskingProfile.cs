using System.Text.Json.Serialization;

namespace DalmeBex.Models;

/// <summary>Which columns of one connection are masked, how, and for which database users.</summary>
public sealed class MaskingProfile
{
    /// <summary>0 for a profile that was never saved.</summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string ConnectionName { get; set; } = "";
    public DatabaseProviderType Provider { get; set; }
    public MaskingScope Scope { get; set; }
    public ProfileStatus Status { get; set; }
    public List<MaskingRule> Rules { get; set; } = new();
    public List<MaskingProfileUser> Users { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTimeOffset? LastAppliedAt { get; set; }
}

/// <summary>The mask of one column.</summary>
public sealed class MaskingRule
{
    public string Schema { get; set; } = "";
    public string Table { get; set; } = "";
    public string Column { get; set; } = "";
    public MaskFunctionType FunctionType { get; set; }
    public string Padding { get; set; } = "";
    public int Prefix { get; set; }
    public int Suffix { get; set; }
    public decimal RandomStart { get; set; }
    public decimal RandomEnd { get; set; }
    public string DataType { get; set; } = "";
    public ColumnDataCategory Category { get; set; }

    /// <summary>"schema.table.column".</summary>
    [JsonIgnore]
    public string Key => $"{Schema}.{Table}.{Column}";

    public MaskFunction ToFunction() => new()
    {
        Type = FunctionType,
        Padding = Padding,
        Prefix = Prefix,
        Suffix = Suffix,
        RandomStart = RandomStart,
        RandomEnd = RandomEnd,
    };

    public void SetFunction(MaskFunction function)
    {
        FunctionType = function.Type;
        Padding = function.Padding;
        Prefix = function.Prefix;
        Suffix = function.Suffix;
        RandomStart = function.RandomStart;
        RandomEnd = function.RandomEnd;
    }
}

/// <summary>A database user named by the profile, in the form the engine lists users.</summary>
public sealed class MaskingProfileUser
{
    public string UserName { get; set; } = "";
}
