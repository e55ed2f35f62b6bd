/*
 * Parameters of a confirmation dialog whose visibility is two-way bound: the parent owns Visible
 * and learns that the dialog closed through VisibleChanged.
 */
using Microsoft.AspNetCore.Components;

namespace DalmeBex.Blazor.Components;

public partial class ConfirmDialog : ComponentBase
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string ConfirmText { get; set; } = "";
    [Parameter] public bool Danger { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>
    /// Cancelling only asks the parent to set Visible to false; OnConfirm is not invoked here.
    /// </summary>
    private Task CancelAsync() => VisibleChanged.InvokeAsync(false);
}
