/*
 * Shows the configured connections with their reachability, and lets a refresh force provider
 * detection and a new status check. Loading and refreshing both run through RunAsync, which sets
 * the busy flag and turns any exception into localized error text.
 */
using Microsoft.AspNetCore.Components;
using DalmeBex.Blazor.Localization;
using DalmeBex.Configuration;
using DalmeBex.Services;

namespace DalmeBex.Blazor.Views;

/// <summary>
/// Read-only status of the configured connections: provider and reachability.
/// </summary>
public partial class ConnectionsView : DbMaskingComponentBase
{
    [Inject]
    private IMaskingService Masking { get; set; } = null!;

    private IReadOnlyList<MaskingConnection>? _connections;
    /// <summary>
    /// Reachability by connection name, case-insensitive; ToDictionary throws if two statuses have
    /// names differing only by case, and RunAsync then reports that as an error.
    /// </summary>
    private Dictionary<string, bool> _status = new(StringComparer.OrdinalIgnoreCase);
    private bool _busy;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        await RunAsync(async () =>
        {
            _connections = await Masking.GetConnectionsAsync();
            _status = (await Masking.GetConnectionStatusAsync()).ToDictionary(s => s.Name, s => s.Reachable, StringComparer.OrdinalIgnoreCase);
        });
    }

    private Task RefreshAsync() => RunAsync(async () =>
    {
        // Forced detection runs before the forced status read, so the status that follows is read
        // after detection has finished.
        await Masking.DetectProviderAsync(null, force: true);
        _status = (await Masking.GetConnectionStatusAsync(force: true))
            .ToDictionary(s => s.Name, s => s.Reachable, StringComparer.OrdinalIgnoreCase);
    });

    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        // Clearing the earlier error first means a successful retry hides the old message.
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
            // Reset in finally so the busy state ends whether the action succeeded or failed.
            _busy = false;
        }
    }
}
