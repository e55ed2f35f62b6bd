/*
 * Renders the shell shared by the DalmeBex pages by building the render tree by hand. It puts a
 * stylesheet link into the document head, then a header with the brand and three navigation links.
 * The routed page's Body goes inside a DalmeBexGuard component. Sequence numbers are fixed per
 * call site so that Blazor's diffing can line up elements between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace DalmeBex.Blazor.Components;

public class DalmeBexLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // HeadContent places the stylesheet link in the page head instead of inside the layout's
        // div.
        builder.OpenComponent<HeadContent>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(head =>
            head.AddMarkupContent(2, "<link rel=\"stylesheet\" href=\"_content/DalmeBex.Blazor/dbmasking.css\">")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dbm");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "dbm-header");
        builder.AddMarkupContent(8,
            "<div class=\"dbm-brand\"><span class=\"dbm-logo\" aria-hidden=\"true\">▦</span>\n            <span>DalmeBex</span></div>\n        ");

        builder.OpenElement(9, "nav");
        builder.AddAttribute(10, "class", "dbm-nav");

        builder.OpenComponent<NavLink>(11);
        builder.AddComponentParameter(12, "href", "dbmasking");
        // Exact matching keeps Dashboard from staying highlighted on dbmasking/audit or
        // dbmasking/profiles/new, which prefix matching would treat as under dbmasking.
        builder.AddComponentParameter(13, "Match", NavLinkMatch.All);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(link => link.AddContent(15, "Dashboard")));
        builder.CloseComponent();
        builder.AddMarkupContent(16, "\n            ");

        builder.OpenComponent<NavLink>(17);
        builder.AddComponentParameter(18, "href", "dbmasking/profiles/new");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(link => link.AddContent(20, "New profile")));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\n            ");

        builder.OpenComponent<NavLink>(22);
        builder.AddComponentParameter(23, "href", "dbmasking/audit");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(link => link.AddContent(25, "Audit log")));
        builder.CloseComponent();

        // Closes nav and then header; each OpenElement needs its own CloseElement in the same
        // order.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "main");
        builder.AddAttribute(28, "class", "dbm-main");
        builder.OpenComponent<DalmeBexGuard>(29);
        // The page is passed in as the guard's content, so it appears only where DalmeBexGuard
        // renders it.
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(guard => guard.AddContent(31, Body)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
