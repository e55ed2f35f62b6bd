using Microsoft.AspNetCore.Components;

namespace DalmeBex.Blazor.Localization;

/// <summary>Base of the masking pages: gives them the texts as <see cref="T"/>.</summary>
public abstract class DbMaskingComponentBase : ComponentBase
{
    [Inject]
    protected DbMaskingText T { get; set; } = null!;
}
