using DalmeBex.Models;

namespace DalmeBex.Configuration;

/// <summary>Options bound from the <c>DalmeBex</c> configuration section.</summary>
public sealed class DalmeBexOptions
{
    public const string SectionName = "DalmeBex";

    public List<MaskingConnection> Connections { get; set; } = new();

    /// <summary>Prefix of every UI text key, e.g. "DbMasking" for "DbMasking.Common.Save".</summary>
    public string LocalizationDomainPrefix { get; set; } = "DbMasking";

    public bool AllowInMemoryConnections { get; set; }

    /// <summary>Hides the buttons that apply or remove masking on the database.</summary>
    public bool ReadOnlyUi { get; set; }

    /// <summary>The JSON file holding the profiles and the audit log; relative paths start in the working folder.</summary>
    public string StorePath { get; set; } = "dalmebex-store.json";
}

/// <summary>A database the profiles can mask.</summary>
public sealed class MaskingConnection
{
    public string Name { get; set; } = "";

    /// <summary><see cref="DatabaseProviderType.Generic"/> detects the engine on first use.</summary>
    public DatabaseProviderType Provider { get; set; }

    public string ConnectionString { get; set; } = "";

    public string? Description { get; set; }
}
