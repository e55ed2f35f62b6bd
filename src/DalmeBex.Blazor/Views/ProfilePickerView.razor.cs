/*
 * Lists saved profiles together with the reachability and detected provider of their connections,
 * and navigates to the editor to open or create a profile. Connections, profiles and status are
 * loaded once, when the component initializes. Duplicating saves a draft copy through the store
 * and runs through RunAsync, which shows any exception as localized error text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using DalmeBex.Blazor.Localization;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Blazor.Views;

public partial class ProfilePickerView : DbMaskingComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IOptions<DalmeBexOptions> MaskingOptions { get; set; } = null!;

    [Inject]
    private IMaskingProfileStore Store { get; set; } = null!;

    [Inject]
    private IMaskingService Masking { get; set; } = null!;

    private IReadOnlyList<MaskingConnection>? _connections;
    private List<MaskingProfile>? _profiles;
    private Dictionary<string, bool> _status = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both maps come from one status call, and either ToDictionary throws if two connection names
    /// differ only by case.
    /// </summary>
    private Dictionary<string, DatabaseProviderType> _providers = new(StringComparer.OrdinalIgnoreCase);
    private string _search = "";
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        _connections = await Masking.GetConnectionsAsync();
        _profiles = await Store.GetProfilesAsync();

        var status = await Masking.GetConnectionStatusAsync();
        _status = status.ToDictionary(s => s.Name, s => s.Reachable, StringComparer.OrdinalIgnoreCase);
        // Generic (nothing detected) is shown as no provider in the list.
        _providers = status.ToDictionary(s => s.Name, s => s.Provider, StringComparer.OrdinalIgnoreCase);
    }

    private void Open(int id) => Nav.NavigateTo($"dbmasking/profiles/{id}");

    private void New() => Nav.NavigateTo("dbmasking/profiles/new");

    /// <summary>
    /// Enter or Space opens the focused row, so rows work from the keyboard.
    /// </summary>
    private void RowKeyDown(KeyboardEventArgs e, int id)
    {
        if (e.Key == "Enter" || e.Key == " ")
        {
            Open(id);
        }
    }

    private async Task DuplicateAsync(MaskingProfile profile)
    {
        await RunAsync(async () =>
        {
            // The copy is a draft with new rule and user objects, so editing it leaves the
            // original untouched; Id and fields not listed here, such as UpdatedBy, keep their
            // defaults.
            var copy = new MaskingProfile
            {
                Name = $"{profile.Name} " + T["Picker.CopySuffix"],
                Description = profile.Description,
                ConnectionName = profile.ConnectionName,
                Provider = profile.Provider,
                Scope = profile.Scope,
                Status = ProfileStatus.Draft,
                Rules = profile.Rules.Select(r => new MaskingRule
                {
                    Schema = r.Schema,
                    Table = r.Table,
                    Column = r.Column,
                    FunctionType = r.FunctionType,
                    Padding = r.Padding,
                    Prefix = r.Prefix,
                    Suffix = r.Suffix,
                    RandomStart = r.RandomStart,
                    RandomEnd = r.RandomEnd,
                    DataType = r.DataType,
                    Category = r.Category,
                }).ToList(),
                Users = profile.Users.Select(u => new MaskingProfileUser { UserName = u.UserName }).ToList(),
            };

            var saved = await Store.SaveProfileAsync(copy);
            // The saved copy goes to the top of the list in memory, without reloading profiles
            // from the store.
            _profiles!.Insert(0, saved);
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        // Clearing the earlier error first means a successful duplicate hides the old message.
        _error = null;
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
}
