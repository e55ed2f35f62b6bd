/*
 * Edits one masking profile across tabs: connection and provider, masked columns and their
 * functions, database users, generated scripts, applying or removing masks, and data preview.
 * Working state lives in _rules, keyed case-insensitively by schema.table.column, and in _users;
 * SyncToProfile copies both onto _profile before generating, saving, applying or previewing.
 * Loading takes the profile from Id, then detects the provider, then reads the schema. Every async
 * action goes through RunAsync, which sets the busy text and turns exceptions into a localized
 * error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using DalmeBex.Blazor.Localization;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Providers;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Blazor.Views;

public partial class ProfileEditorView : DbMaskingComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IOptions<DalmeBexOptions> Options { get; set; } = null!;

    [Inject]
    private IMaskingUserAccessor UserAccessor { get; set; } = null!;

    [Inject]
    private IMaskingProfileStore Store { get; set; } = null!;

    [Inject]
    private IMaskingService Masking { get; set; } = null!;

    /// <summary>
    /// Null means a new profile; an int loads that stored profile.
    /// </summary>
    [Parameter]
    public int? Id { get; set; }

    /// <summary>
    /// The profile being edited; replaced by the stored copy on load and after every save.
    /// </summary>
    private MaskingProfile _profile = new();
    private IReadOnlyList<MaskingConnection> _connections = Array.Empty<MaskingConnection>();
    private IReadOnlyList<DatabaseUser> _dbUsers = Array.Empty<DatabaseUser>();
    /// <summary>
    /// Provider detected from the selected connection; used only when the profile's own provider is
    /// Generic.
    /// </summary>
    private DatabaseProviderType _detected = DatabaseProviderType.Generic;
    private DatabaseSchema? _schema;
    /// <summary>
    /// One rule per column key, compared case-insensitively, so the same column under different
    /// casing keeps a single rule.
    /// </summary>
    private readonly Dictionary<string, MaskingRule> _rules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// User names compare ordinally, so names differing only by case are kept as separate users.
    /// </summary>
    private readonly HashSet<string> _users = new(StringComparer.Ordinal);
    /// <summary>
    /// Reason text from suggestion runs, by column key; entries are overwritten by later runs but
    /// not removed here.
    /// </summary>
    private readonly Dictionary<string, string> _suggestReasons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Table keys (schema.table) whose column lists are open.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    private string _tab = "connection";
    private string _search = "";
    private bool _onlySelected;
    private string _userSearch = "";
    private string _manualUser = "";

    private bool _busy;
    private string? _busyText;
    private string? _error;
    private string? _info;
    private MaskingScript? _script;
    private bool _scriptIsRemove;
    private MaskingExecutionResult? _result;
    private bool _confirmApply;
    private bool _confirmRemove;
    /// <summary>
    /// Limit for ExpandAll only; SelectAll, suggestions and schema loading can expand further
    /// tables.
    /// </summary>
    private const int MaxTables = 200;

    private string? _previewTable;
    private string? _previewUser;
    private DataPreview? _preview;

    /// <summary>
    /// Tab keys paired with the localization keys of their labels; _tab holds one of these keys.
    /// </summary>
    private static readonly (string Key, string Label)[] Tabs =
    [
        ("connection", "Editor.Tab.Connection"),
        ("columns", "Editor.Tab.Columns"),
        ("users", "Editor.Tab.Users"),
        ("script", "Editor.Tab.Script"),
        ("preview", "Editor.Tab.Preview"),
    ];

    // === Derived state ========================================================

    private DatabaseProviderType EffectiveProvider =>
        _profile.Provider == DatabaseProviderType.Generic ? _detected : _profile.Provider;

    /// <summary>
    /// Null when the service has no provider for the effective type; that blocks connecting and
    /// leaves the function list unfiltered.
    /// </summary>
    private IDatabaseMaskingProvider? Engine => Masking.GetProvider(EffectiveProvider);

    /// <summary>
    /// Both a connection and a resolved engine are needed before the schema can be read.
    /// </summary>
    private bool CanConnect => !string.IsNullOrEmpty(_profile.ConnectionName) && Engine != null;

    /// <summary>
    /// Example: a remove script for the name "Customer DB #2" gives "customer-db--2-remove.sql".
    /// </summary>
    private string ScriptFileName =>
        $"{Slug(_profile.Name)}-{(_scriptIsRemove ? "remove" : "apply")}.sql";

    /// <summary>
    /// The user the connection logs in as, when one of the read users is marked as such.
    /// </summary>
    private DatabaseUser? ConnectionUser =>
        _dbUsers.FirstOrDefault(u => u.IsConnectionUser);

    /// <summary>
    /// Users without a login show their name alone; others use the localized label built from login
    /// and name.
    /// </summary>
    private string UserLabel(DatabaseUser u) =>
        u.Login is null ? u.Name : T["Editor.UserLabel", u.Login, u.Name];

    /// <summary>
    /// SQL Server statements for a login limited to reading data; the database name comes from the
    /// loaded schema and is blank when none is loaded.
    /// </summary>
    private string SqlServerReaderScript =>
        "CREATE LOGIN [app_reader] WITH PASSWORD = '<strong password>';\n" +
        $"USE [{_schema?.DatabaseName}];\n" +
        "CREATE USER [app_reader] FOR LOGIN [app_reader];\n" +
        "ALTER ROLE db_datareader ADD MEMBER [app_reader];";

    /// <summary>
    /// Rules whose column no longer exists in the loaded schema; empty until a schema has been
    /// read.
    /// </summary>
    private List<MaskingRule> StaleRules =>
        _schema == null
            ? new List<MaskingRule>()
            : _rules.Values.Where(r => _schema.FindColumn(r.Schema, r.Table, r.Column) == null).ToList();

    // === Load =================================================================

    protected override async Task OnParametersSetAsync()
    {
        // Returns early while Id still matches the loaded profile, keeping unsaved edits; a null
        // Id never equals the int Id, so the new-profile branch runs each time parameters are set.
        if (Id == _profile.Id)
        {
            return;
        }

        await RunAsync(T["Busy.Loading"], async () =>
        {
            _connections = await Masking.GetConnectionsAsync();

            if (Id is int id)
            {
                // A missing stored profile raises ProfileNotFound with the id, which RunAsync
                // shows as localized error text.
                _profile = await Store.GetProfileAsync(id)
                           ?? throw new MaskingException("ProfileNotFound", $"Profile {id} not found.", id);
                // Existing profiles open on the columns tab.
                _tab = "columns";
            }
            else
            {
                // A new profile preselects the connection only when exactly one is configured.
                _profile = new MaskingProfile
                {
                    ConnectionName = _connections.Count == 1 ? _connections[0].Name : ""
                };
            }

            // Rebuilds the working rule map from the profile; a later rule with the same key
            // replaces an earlier one.
            _rules.Clear();
            foreach (var rule in _profile.Rules)
            {
                _rules[Key(rule.Schema, rule.Table, rule.Column)] = rule;
            }

            _users.Clear();
            _users.UnionWith(_profile.Users.Select(u => u.UserName));

            // Detection must come before the schema read, because EffectiveProvider and CanConnect
            // depend on _detected.
            await DetectAsync();
            // Only existing profiles read the schema automatically; a new profile waits for the
            // user.
            if (Id is not null && CanConnect)
            {
                await LoadSchemaCoreAsync(force: false);
            }
        });
    }

    /// <summary>
    /// A new connection invalidates the schema and users read from the old one, then the provider
    /// is detected again.
    /// </summary>
    private async Task ConnectionChangedAsync()
    {
        _schema = null;
        _dbUsers = Array.Empty<DatabaseUser>();
        await DetectAsync();
    }

    /// <summary>
    /// Schema and users were read with the old provider, so they are dropped.
    /// </summary>
    private void ProviderChanged()
    {
        _schema = null;
        _dbUsers = Array.Empty<DatabaseUser>();
    }

    private async Task DetectAsync()
    {
        // With no connection the result is Generic and the service is not called.
        _detected = string.IsNullOrEmpty(_profile.ConnectionName)
            ? DatabaseProviderType.Generic
            : await Masking.DetectProviderAsync(_profile.ConnectionName);
    }

    private Task TestAsync() => RunAsync(T["Busy.TestingConnection"], async () =>
    {
        // A failed test is shown as an error message without throwing, so RunAsync still ends
        // normally.
        var (ok, message) = await Masking.TestConnectionAsync(_profile.ConnectionName, EffectiveProvider);
        if (ok)
        {
            _info = $"{T["Connection.Succeeded"]} {message}";
        }
        else
        {
            _error = $"{T["Connection.Failed"]} {message}";
        }
    });

    private Task LoadSchemaAsync(bool force) =>
        RunAsync(T["Busy.ReadingSchema"], () => LoadSchemaCoreAsync(force));

    /// <summary>
    /// Both reads use the effective provider; apply and remove pass force true so the changed
    /// database is read again.
    /// </summary>
    private async Task LoadSchemaCoreAsync(bool force)
    {
        _schema = await Masking.GetSchemaAsync(_profile.ConnectionName, EffectiveProvider, force);
        _dbUsers = await Masking.GetUsersAsync(_profile.ConnectionName, EffectiveProvider, force);

        // Opens every table that already has a rule so its selected columns are visible; tables
        // are only added, never collapsed.
        foreach (var table in _schema.Tables.Where(t => _rules.Values.Any(r => SameTable(r, t))))
        {
            _expanded.Add(TableKey(table));
        }
    }

    // === Columns ==============================================================

    private IEnumerable<(TableInfo Table, List<ColumnInfo> Columns)> FilteredTables()
    {
        // Without a loaded schema no tables are listed.
        if (_schema == null)
        {
            yield break;
        }

        // A table whose full name contains the search shows all its columns; otherwise only
        // columns whose names contain it, both case-insensitive. Example: "mail" on a table
        // dbo.Users lists only a column such as Email. The selected-only filter applies after
        // either case.
        var search = _search.Trim();
        foreach (var table in _schema.Tables)
        {
            var tableMatch = search.Length == 0
                || table.FullName.Contains(search, StringComparison.OrdinalIgnoreCase);
            var columns = table.Columns
                .Where(c => tableMatch
                    || c.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Where(c => !_onlySelected || IsSelected(table, c))
                .ToList();
            // Tables left with no columns are not listed.
            if (columns.Count > 0)
            {
                yield return (table, columns);
            }
        }
    }

    private bool IsSelected(TableInfo t, ColumnInfo c) =>
        _rules.ContainsKey(Key(t.Schema, t.Name, c.Name));

    /// <summary>
    /// Turning off always removes the rule; turning on adds a rule only for a maskable column
    /// without one, so an existing rule keeps its settings. With no function given, the default
    /// function is used.
    /// </summary>
    private void ToggleColumn(TableInfo t, ColumnInfo c, bool on, MaskFunction? function = null)
    {
        var key = Key(t.Schema, t.Name, c.Name);
        if (!on)
        {
            _rules.Remove(key);
            return;
        }
        if (_rules.ContainsKey(key) || !c.IsMaskable)
        {
            return;
        }

        var rule = new MaskingRule
        {
            Schema = t.Schema,
            Table = t.Name,
            Column = c.Name,
            DataType = c.DataType,
            Category = c.Category
        };
        rule.SetFunction(function ?? MaskFunction.Default());
        _rules[key] = rule;
    }

    /// <summary>
    /// Deselecting removes every rule of the table, selecting skips unmaskable and already selected
    /// columns, and the table is opened in both cases.
    /// </summary>
    private void SelectAll(TableInfo t, bool on)
    {
        foreach (var c in t.Columns)
        {
            ToggleColumn(t, c, on);
        }
        _expanded.Add(TableKey(t));
    }

    private void ToggleExpanded(string key)
    {
        // Remove returns false when the key was absent, so one call opens a closed table or closes
        // an open one.
        if (!_expanded.Remove(key))
        {
            _expanded.Add(key);
        }
    }

    private void ExpandAll()
    {
        if (_schema == null)
        {
            return;
        }
        // Only the first MaxTables tables in schema order are opened.
        foreach (var t in _schema.Tables.Take(MaxTables))
        {
            _expanded.Add(TableKey(t));
        }
    }

    private void ApplySuggestions()
    {
        if (_schema == null)
        {
            return;
        }
        // Every suggestion records its reason, but only columns without a rule get one, so earlier
        // choices survive; 5 suggestions with 2 columns already selected report 5 found and 3
        // applied.
        var suggestions = Masking.SuggestRules(_schema);
        var applied = 0;
        foreach (var s in suggestions)
        {
            var key = Key(s.Schema, s.Table, s.Column);
            _suggestReasons[key] = s.Reason;
            var table = _schema.FindTable(s.Schema, s.Table)!;
            var column = table.Columns.First(c => c.Name == s.Column);
            if (!_rules.ContainsKey(key))
            {
                // When the engine is known and lacks the suggested function, the column gets the
                // default function instead; with no engine the suggested function is kept.
                ToggleColumn(table, column, true,
                    Engine?.SupportedFunctions.Contains(s.Function.Type) == false ? null : s.Function);
                applied++;
            }
            _expanded.Add(TableKey(table));
        }

        _info = suggestions.Count == 0
            ? T["Editor.SuggestNone"]
            : T["Editor.SuggestFound", suggestions.Count, applied];
    }

    /// <summary>
    /// Functions the engine supports (all of them when no engine is resolved) that also apply to
    /// the column's category.
    /// </summary>
    private IEnumerable<MaskFunctionType> FunctionsFor(ColumnInfo c) =>
        Enum.GetValues<MaskFunctionType>()
            .Where(f => Engine == null || Engine.SupportedFunctions.Contains(f))
            .Where(f => new MaskFunction { Type = f }.IsApplicableTo(c.Category));

    /// <summary>
    /// Sample masked value for display. Partial cuts the 14-character sample: prefix 2, suffix 3
    /// and padding "xxx" give "Joxxxith"; when prefix plus suffix reaches 14 or either is negative,
    /// only the padding shows.
    /// </summary>
    private static string Example(MaskingRule r, ColumnInfo c)
    {
        return r.FunctionType switch
        {
            MaskFunctionType.Email => "jXXX@XXXX.com",
            MaskFunctionType.Partial => "JohnathanSmith".Length > r.Prefix + r.Suffix && r.Prefix >= 0 && r.Suffix >= 0
                ? "JohnathanSmith"[..r.Prefix] + r.Padding + "JohnathanSmith"[^r.Suffix..]
                : r.Padding,
            MaskFunctionType.Custom => r.Padding,
            MaskFunctionType.Random => $"{r.RandomStart} … {r.RandomEnd}",
            _ => c.Category switch
            {
                ColumnDataCategory.Text => "XXXX",
                ColumnDataCategory.Numeric or ColumnDataCategory.Binary => "0",
                ColumnDataCategory.DateTime => "1900-01-01",
                _ => "(masked)",
            },
        };
    }

    // === Users ================================================================

    private void ToggleUser(string name, bool on)
    {
        if (on)
        {
            _users.Add(name);
        }
        else
        {
            _users.Remove(name);
        }
    }

    private void AddManualUser()
    {
        // Blank input is ignored, a duplicate name is absorbed by the set, and the box is cleared
        // either way.
        var name = _manualUser.Trim();
        if (name.Length > 0)
        {
            _users.Add(name);
        }
        _manualUser = "";
    }

    private void ManualUserKeyDown(KeyboardEventArgs e)
    {
        // Enter in the manual-user box adds the name, like the add button.
        if (e.Key == "Enter")
        {
            AddManualUser();
        }
    }

    // === Generate / apply / remove ============================================

    private void SyncToProfile()
    {
        // Users are rebuilt from the name set, so only user names carry over to the profile.
        _profile.Rules = _rules.Values.ToList();
        _profile.Users = _users.Select(u => new MaskingProfileUser { UserName = u }).ToList();
    }

    /// <summary>
    /// The old execution result is dropped, because a newly generated script belongs to no
    /// execution.
    /// </summary>
    private Task GenerateAsync(bool remove) => RunAsync(T["Busy.GeneratingScript"], async () =>
    {
        SyncToProfile();
        _result = null;
        _script = await Masking.GenerateScriptAsync(_profile, remove);
        _scriptIsRemove = remove;
    });

    private Task SaveClickedAsync() => RunAsync(T["Busy.Saving"], async () =>
    {
        if (await SaveCoreAsync())
        {
            _info = T["Editor.Saved"];
        }
    });

    private async Task<bool> SaveCoreAsync()
    {
        // All errors are collected together and shown joined by spaces; nothing is saved if any
        // exist, and rule errors are prefixed with the rule key.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(_profile.Name))
        {
            errors.Add(T["Editor.NameRequired"]);
        }
        if (string.IsNullOrWhiteSpace(_profile.ConnectionName))
        {
            errors.Add(T["Editor.ConnectionRequired"]);
        }
        errors.AddRange(_rules.Values.SelectMany(r =>
            r.ToFunction().ValidationErrors()
                .Select(e => $"{r.Key}: {T.Message(e)}")));

        if (errors.Count > 0)
        {
            _error = string.Join(" ", errors);
            return false;
        }

        // Syncing only after validation passes means a failed save leaves _profile as it was.
        SyncToProfile();
        var isNew = _profile.Id == 0;
        // The current user is stamped on the profile and reused as the audit entry's author.
        _profile.UpdatedBy = await UserAccessor.GetCurrentUserAsync();
        var saved = await Store.SaveProfileAsync(_profile);

        // The audit entry is written only after the store has returned the saved profile, using
        // its id.
        await Store.AddAuditAsync(new MaskingAuditEntry
        {
            Action = AuditAction.Saved,
            ProfileId = saved.Id,
            ProfileName = saved.Name,
            ConnectionName = saved.ConnectionName,
            PerformedBy = _profile.UpdatedBy,
            Success = true
        });

        // Rules are reloaded from the saved profile so later edits act on the instances the store
        // returned.
        _profile = saved;
        _rules.Clear();
        foreach (var rule in saved.Rules)
        {
            _rules[Key(rule.Schema, rule.Table, rule.Column)] = rule;
        }

        if (isNew)
        {
            // Reflect the profile URL without reloading the page.
            try
            {
                // A JavaScript failure is ignored, since the profile has already been saved at
                // this point.
                await JS.InvokeVoidAsync("history.replaceState", null, "",
                    Nav.ToAbsoluteUri($"dbmasking/profiles/{saved.Id}").ToString());
            }
            catch (JSException)
            {
            }
        }

        return true;
    }

    private Task ApplyAsync() => ExecuteAsync(remove: false);

    private Task RemoveAsync() => ExecuteAsync(remove: true);

    /// <summary>
    /// Apply and remove save first and stop if validation fails, so masks run only on saved rules.
    /// Afterwards the executed script is shown and the schema is read again with force so it
    /// reflects the change.
    /// </summary>
    private Task ExecuteAsync(bool remove) => RunAsync(
        remove ? T["Busy.RemovingMasks"] : T["Busy.ApplyingMasks"],
        async () =>
    {
        if (!await SaveCoreAsync())
        {
            return;
        }
        _tab = "script";
        _result = remove
            ? await Masking.RemoveAsync(_profile)
            : await Masking.ApplyAsync(_profile);
        _script = _result.Script;
        _scriptIsRemove = remove;
        await LoadSchemaCoreAsync(force: true);
    });

    // === Preview ==============================================================

    private Task PreviewAsync() => RunAsync(T["Busy.Querying"], async () =>
    {
        // Finds the chosen table by its schema.table key; with no selection, or a table no longer
        // in the schema, nothing happens.
        var table = _schema?.Tables.FirstOrDefault(t => TableKey(t) == _previewTable);
        if (table is null)
        {
            return;
        }
        // Syncing first makes the preview use the current, possibly unsaved, rules.
        SyncToProfile();
        // An empty user choice is passed as null.
        _preview = await Masking.PreviewDataAsync(_profile, table.Schema, table.Name,
            string.IsNullOrEmpty(_previewUser) ? null : _previewUser);
    });

    // === Helpers ==============================================================

    private async Task RunAsync(string text, Func<Task> action)
    {
        // Both messages are cleared before each action so only the latest outcome shows;
        // exceptions from the action never leave this method and are shown as localized error
        // text.
        _busy = true;
        _busyText = text;
        _error = null;
        _info = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _error = T.Error(ex);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Column key used by _rules and _suggestReasons; case-insensitivity comes from the comparers
    /// of those collections.
    /// </summary>
    private static string Key(string schema, string table, string column) => $"{schema}.{table}.{column}";

    private static string TableKey(TableInfo t) => $"{t.Schema}.{t.Name}";

    /// <summary>
    /// Case-insensitive like the _rules comparer, so rules match tables whatever their casing.
    /// </summary>
    private static bool SameTable(MaskingRule r, TableInfo t) =>
        string.Equals(r.Schema, t.Schema, StringComparison.OrdinalIgnoreCase)
        && string.Equals(r.Table, t.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Letters and digits are lower-cased and every other character becomes a dash, then dashes are
    /// trimmed at both ends; blank names give "profile", but a name such as "!!!" gives an empty
    /// slug.
    /// </summary>
    private static string Slug(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? "profile"
            : new string(s.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-').ToArray())
              .Trim('-');
}
