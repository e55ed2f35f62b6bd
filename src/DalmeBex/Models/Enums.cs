namespace DalmeBex.Models;

public enum DatabaseProviderType
{
    /// <summary>Not chosen: detected from the connection.</summary>
    Generic = 0,
    SqlServer,
    MySql,
}

public enum MaskingScope
{
    /// <summary>Only the listed users see masked data.</summary>
    ApplyToListed,
    /// <summary>Everybody but the listed users sees masked data.</summary>
    ApplyToExceptListed,
}

public enum ProfileStatus
{
    Draft,
    Applied,
}

public enum MaskFunctionType
{
    Default,
    Email,
    Partial,
    Custom,
    Random,
}

public enum ColumnDataCategory
{
    Text,
    Numeric,
    DateTime,
    Binary,
    Other,
}

public enum AuditAction
{
    Saved,
    Applied,
    Removed,
    ProfileDeleted,
    ProfileImported,
}
