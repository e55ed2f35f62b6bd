/*
 * Loads up to 300 audit entries from the profile store on initialization and tracks which entries
 * are expanded by id.
 */
using Microsoft.AspNetCore.Components;
using DalmeBex.Blazor.Localization;
using DalmeBex.Models;
using DalmeBex.Store;

namespace DalmeBex.Blazor.Views;

public partial class AuditLogView : DbMaskingComponentBase
{
    [Inject] private IMaskingProfileStore Store { get; set; } = null!;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private IReadOnlyList<MaskingAuditEntry>? _entries;
    private readonly HashSet<long> _open = new();

    private async Task LoadAsync() => _entries = await Store.GetAuditAsync(null, 300);

    private void Toggle(long id)
    {
        // Remove returns false for a closed id, which is then added, so each call flips that
        // entry's expanded state.
        if (!_open.Remove(id)) { _open.Add(id); }
    }
}
