/*
 * Renders the masking dashboard as a Blazor component whose render tree is built by hand. The page
 * shows a profile table with edit, export and delete actions, the configured connections with a
 * test button for each, the registered masking providers, a delete confirmation and an import
 * dialog. OnInitializedAsync fills the profile list, the connection list and a detected provider
 * for each connection, and null lists render as loading text until then. The render helpers only
 * read the private fields, while event callbacks and the async handlers write them, and Blazor
 * re-renders after each callback completes. Import parses pasted or uploaded JSON, saves it,
 * writes an audit entry and navigates to the new profile; delete removes the profile, audits it
 * and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DalmeBex.Blazor.Components;
using DalmeBex.Blazor.Localization;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Serialization;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Blazor.Views;

/// <summary>
/// Entry/dashboard page: profiles, configured connections, registered providers.
/// </summary>
public class DashboardView : DbMaskingComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Supplies the user recorded as PerformedBy in delete audits and as UpdatedBy on imported
    /// profiles.
    /// </summary>
    [Inject] private IMaskingUserAccessor UserAccessor { get; set; } = default!;
    [Inject] private IMaskingProfileStore Store { get; set; } = default!;
    [Inject] private IMaskingService Masking { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync has loaded it, or when loading failed, and the card then shows
    /// loading text; an empty list gets its own message instead.
    /// </summary>
    private IReadOnlyList<MaskingProfile>? _profiles;
    private IReadOnlyList<MaskingConnection>? _connections;
    /// <summary>
    /// Provider detected per connection name, filled once during initialization; a name missing
    /// here renders as default(DatabaseProviderType).
    /// </summary>
    private readonly Dictionary<string, DatabaseProviderType> _detected = new();
    /// <summary>
    /// Last test result per connection name; a new test for the same name replaces the earlier
    /// entry, and nothing here removes entries.
    /// </summary>
    private readonly Dictionary<string, (bool Succeeded, string Message)> _tests = new();
    /// <summary>
    /// Name of the connection whose test is running, which disables that button and swaps its
    /// label; only one name is held at a time.
    /// </summary>
    private string? _testing;
    /// <summary>
    /// Page-level error from loading or deleting, shown above the profile card; nothing here sets
    /// it back to null.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Profile chosen for deletion; while it is non-null the confirm dialog is visible, so this
    /// field also serves as the dialog's visibility state.
    /// </summary>
    private MaskingProfile? _deleteCandidate;
    /// <summary>
    /// Setting false clears the candidate, while setting true does nothing, because only a row's
    /// Delete button can pick which profile the dialog is about.
    /// </summary>
    private bool DeleteVisible { get => _deleteCandidate != null; set { if (!value) _deleteCandidate = null; } }
    /// <summary>
    /// Import dialog state; Cancel only hides the dialog, so the pasted text, the name and the last
    /// error are still there when it is reopened.
    /// </summary>
    private bool _showImport;
    private string _importJson = "";
    private string? _importName;
    private string? _importError;

    /// <summary>
    /// Everything renders inside DalmeBexFrame as its ChildContent. Sequence numbers are fixed per
    /// source position and rise without overlap across all helper methods in the order they render,
    /// which Blazor's diffing relies on, so a new frame needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DalmeBexFrame>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(frame =>
        {
            frame.OpenComponent<PageTitle>(2);
            frame.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, T["Dashboard.Title"])));
            frame.CloseComponent();
            frame.AddMarkupContent(5, "\n\n");
            RenderHeader(frame);
            // Shown only after a load or delete failure; the cards below still render with
            // whatever data did load.
            if (_error != null)
            {
                frame.OpenElement(27, "div");
                frame.AddAttribute(28, "class", "dbm-alert dbm-alert-error");
                frame.AddContent(29, _error);
                frame.CloseElement();
            }
            RenderProfiles(frame);
            frame.AddMarkupContent(125, "\n\n");
            frame.OpenElement(126, "div");
            frame.AddAttribute(127, "class", "dbm-grid-2");
            RenderConnections(frame);
            frame.AddMarkupContent(162, "\n\n    ");
            RenderEngines(frame);
            frame.CloseElement();
            frame.AddMarkupContent(185, "\n\n");
            RenderDeleteDialog(frame);
            // The import dialog exists in the tree only while the flag is set, whereas the delete
            // dialog is always rendered and toggled through its Visible parameter.
            if (_showImport)
                RenderImportDialog(frame);
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dbm-page-head");
        b.OpenElement(8, "div");
        b.OpenElement(9, "h1");
        b.AddContent(10, T["Dashboard.Title"]);
        b.CloseElement();
        b.AddMarkupContent(11, "\n        ");
        b.OpenElement(12, "p");
        b.AddAttribute(13, "class", "dbm-muted");
        b.AddContent(14, T["Dashboard.Subtitle"]);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(15, "\n    ");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "dbm-actions");
        b.OpenElement(18, "button");
        b.AddAttribute(19, "class", "dbm-btn");
        b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showImport = true));
        b.AddContent(21, T["Dashboard.ImportProfile"]);
        b.CloseElement();
        b.AddMarkupContent(22, "\n        ");
        b.OpenElement(23, "a");
        b.AddAttribute(24, "class", "dbm-btn dbm-btn-primary");
        b.AddAttribute(25, "href", "dbmasking/profiles/new");
        b.AddContent(26, T["Nav.NewProfile"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Three states: null profiles show loading text, an empty list shows a create-first link, and
    /// otherwise a table with one row per profile.
    /// </summary>
    private void RenderProfiles(RenderTreeBuilder b)
    {
        b.OpenElement(30, "section");
        b.AddAttribute(31, "class", "dbm-card");
        b.OpenElement(32, "h2");
        b.AddContent(33, T["Dashboard.Profiles"]);
        b.CloseElement();
        if (_profiles == null)
        {
            b.OpenElement(34, "p");
            b.AddAttribute(35, "class", "dbm-muted");
            b.AddContent(36, T["Common.Loading"]);
            b.CloseElement();
        }
        else if (_profiles.Count == 0)
        {
            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "dbm-empty");
            b.OpenElement(39, "p");
            b.AddContent(40, T["Dashboard.NoProfiles"]);
            b.CloseElement();
            b.AddMarkupContent(41, "\n            ");
            b.OpenElement(42, "a");
            b.AddAttribute(43, "class", "dbm-btn dbm-btn-primary");
            b.AddAttribute(44, "href", "dbmasking/profiles/new");
            b.AddContent(45, T["Dashboard.CreateFirst"]);
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "dbm-table-wrap");
            b.OpenElement(48, "table");
            b.AddAttribute(49, "class", "dbm-table");
            b.OpenElement(50, "thead");
            b.OpenElement(51, "tr");
            b.OpenElement(52, "th");
            b.AddContent(53, T["Dashboard.Name"]);
            b.CloseElement();
            b.AddMarkupContent(54, "\n                        ");
            b.OpenElement(55, "th");
            b.AddContent(56, T["Dashboard.Connection"]);
            b.CloseElement();
            b.AddMarkupContent(57, "\n                        ");
            b.OpenElement(58, "th");
            b.AddContent(59, T["Dashboard.Engine"]);
            b.CloseElement();
            b.AddMarkupContent(60, "\n                        ");
            b.OpenElement(61, "th");
            b.AddAttribute(62, "class", "dbm-num");
            b.AddContent(63, T["Dashboard.Columns"]);
            b.CloseElement();
            b.AddMarkupContent(64, "\n                        ");
            b.OpenElement(65, "th");
            b.AddAttribute(66, "class", "dbm-num");
            b.AddContent(67, T["Dashboard.Users"]);
            b.CloseElement();
            b.AddMarkupContent(68, "\n                        ");
            b.OpenElement(69, "th");
            b.AddContent(70, T["Dashboard.Status"]);
            b.CloseElement();
            b.AddMarkupContent(71, "\n                        ");
            b.OpenElement(72, "th");
            b.AddContent(73, T["Dashboard.LastApplied"]);
            b.CloseElement();
            b.AddMarkupContent(74, "\n                        <th></th>");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(75, "\n                ");
            b.OpenElement(76, "tbody");
            // Each row reuses the same sequence numbers, since every iteration runs the same
            // source positions in RenderProfileRow.
            foreach (var p in _profiles)
                RenderProfileRow(b, p);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderProfileRow(RenderTreeBuilder b, MaskingProfile p)
    {
        b.OpenElement(77, "tr");
        b.OpenElement(78, "td");
        b.OpenElement(79, "a");
        b.AddAttribute(80, "href", $"dbmasking/profiles/{p.Id}");
        b.OpenElement(81, "strong");
        b.AddContent(82, p.Name);
        b.CloseElement();
        b.CloseElement();
        // The description line appears only for a non-empty description, so rows can differ in
        // height.
        if (!string.IsNullOrEmpty(p.Description))
        {
            b.OpenElement(83, "div");
            b.AddAttribute(84, "class", "dbm-muted dbm-small");
            b.AddContent(85, p.Description);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(86, "\n                            ");
        b.OpenElement(87, "td");
        b.AddContent(88, p.ConnectionName);
        b.CloseElement();
        b.AddMarkupContent(89, "\n                            ");
        b.OpenElement(90, "td");
        // Generic (auto-detect) gets its own label instead of the enum's display name.
        b.AddContent(91, p.Provider == DatabaseProviderType.Generic ? T["Dashboard.EngineAuto"] : T.Enum(p.Provider));
        b.CloseElement();
        b.AddMarkupContent(92, "\n                            ");
        b.OpenElement(93, "td");
        b.AddAttribute(94, "class", "dbm-num");
        b.AddContent(95, p.Rules.Count);
        b.CloseElement();
        b.AddMarkupContent(96, "\n                            ");
        b.OpenElement(97, "td");
        b.AddAttribute(98, "class", "dbm-num");
        // The count means exempt users under ApplyToExceptListed and masked users under every other scope.
        b.AddContent(99, p.Scope == MaskingScope.ApplyToExceptListed
            ? T["Dashboard.UsersExempt", p.Users.Count]
            : T["Dashboard.UsersMasked", p.Users.Count]);
        b.CloseElement();
        b.AddMarkupContent(100, "\n                            ");
        b.OpenElement(101, "td");
        b.OpenComponent<StatusBadge>(102);
        b.AddComponentParameter(103, "Status", p.Status);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(104, "\n                            ");
        b.OpenElement(105, "td");
        // Converted to local time and formatted with "g", the current culture's short date and
        // short time; a profile that was never applied shows a dash.
        b.AddContent(106, p.LastAppliedAt?.ToLocalTime().ToString("g") ?? "–");
        b.CloseElement();
        b.AddMarkupContent(107, "\n                            ");
        b.OpenElement(108, "td");
        b.AddAttribute(109, "class", "dbm-row-actions");
        b.OpenElement(110, "a");
        b.AddAttribute(111, "class", "dbm-btn dbm-btn-sm");
        b.AddAttribute(112, "href", $"dbmasking/profiles/{p.Id}");
        b.AddContent(113, T["Common.Edit"]);
        b.CloseElement();
        b.AddMarkupContent(114, "\n                                ");
        b.OpenElement(115, "a");
        b.AddAttribute(116, "class", "dbm-btn dbm-btn-sm");
        // The file is named after the profile, so a profile named Orders downloads as
        // Orders.dbmasking.json.
        b.AddAttribute(117, "download", p.Name + ".dbmasking.json");
        // A data URL carrying the exported JSON, percent-encoded by Uri.EscapeDataString; it is
        // rebuilt for every row on every render.
        b.AddAttribute(118, "href", "data:application/json;charset=utf-8," + Uri.EscapeDataString(MaskingProfileJson.Export(p)));
        b.AddContent(119, T["Dashboard.Export"]);
        b.CloseElement();
        b.AddMarkupContent(120, "\n                                ");
        b.OpenElement(121, "button");
        b.AddAttribute(122, "class", "dbm-btn dbm-btn-sm dbm-btn-danger-text");
        // Only records the candidate; the ConfirmDialog opens because DeleteVisible now reads
        // true, and DeleteAsync does the actual removal.
        b.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteCandidate = p));
        b.AddContent(124, T["Common.Delete"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Lists each connection with its detected provider, the latest test result if one exists, and
    /// a button that runs TestAsync for that connection.
    /// </summary>
    private void RenderConnections(RenderTreeBuilder b)
    {
        b.OpenElement(128, "section");
        b.AddAttribute(129, "class", "dbm-card");
        b.OpenElement(130, "h2");
        b.AddContent(131, T["Dashboard.Connections"]);
        b.CloseElement();
        if (_connections == null)
        {
            b.OpenElement(132, "p");
            b.AddAttribute(133, "class", "dbm-muted");
            b.AddContent(134, T["Common.Loading"]);
            b.CloseElement();
        }
        else if (_connections.Count == 0)
        {
            b.OpenElement(135, "p");
            b.AddAttribute(136, "class", "dbm-muted");
            b.AddContent(137, T.Html("Dashboard.NoConnections"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(138, "ul");
            b.AddAttribute(139, "class", "dbm-list");
            foreach (var c in _connections)
            {
                b.OpenElement(140, "li");
                b.OpenElement(141, "div");
                b.OpenElement(142, "strong");
                b.AddContent(143, c.Name);
                b.CloseElement();
                b.AddMarkupContent(144, "\n                            ");
                b.OpenElement(145, "span");
                b.AddAttribute(146, "class", "dbm-badge dbm-badge-info");
                // Reads the provider found during initialization, without a new detection call at
                // render time.
                b.AddContent(147, T.Enum(_detected.GetValueOrDefault(c.Name)));
                b.CloseElement();
                // Nothing appears here until a test for this connection has finished at least
                // once.
                if (_tests.TryGetValue(c.Name, out var t))
                {
                    b.OpenElement(148, "div");
                    // The colour class follows the outcome, and the message is forced
                    // left-to-right.
                    b.AddAttribute(149, "class", "dbm-small " + (t.Succeeded ? "dbm-text-ok" : "dbm-text-error"));
                    b.OpenElement(150, "strong");
                    b.AddContent(151, t.Succeeded ? T["Connection.Succeeded"] : T["Connection.Failed"]);
                    b.CloseElement();
                    b.AddMarkupContent(152, "\n                                    ");
                    b.OpenElement(153, "span");
                    b.AddAttribute(154, "dir", "ltr");
                    b.AddContent(155, t.Message);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddMarkupContent(156, "\n                        ");
                b.OpenElement(157, "button");
                b.AddAttribute(158, "class", "dbm-btn dbm-btn-sm");
                // Disabled only while this connection's own test is running; other connections'
                // buttons stay enabled.
                b.AddAttribute(159, "disabled", _testing == c.Name);
                // The lambda returns TestAsync's task, so the async overload is chosen and the
                // component re-renders after TestAsync completes.
                b.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestAsync(c.Name)));
                b.AddContent(161, _testing == c.Name ? T["Dashboard.Testing"] : T["Dashboard.Test"]);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderEngines(RenderTreeBuilder b)
    {
        b.OpenElement(163, "section");
        b.AddAttribute(164, "class", "dbm-card");
        b.OpenElement(165, "h2");
        b.AddContent(166, T["Dashboard.Engines"]);
        b.CloseElement();
        // Providers are read straight from the masking service on each render rather than loaded
        // in OnInitializedAsync.
        if (Masking.Providers.Count == 0)
        {
            b.OpenElement(167, "p");
            b.AddAttribute(168, "class", "dbm-muted");
            b.AddContent(169, T.Html("Dashboard.NoEngines"));
            b.CloseElement();
        }
        b.OpenElement(170, "ul");
        b.AddAttribute(171, "class", "dbm-list dbm-list-stacked");
        foreach (var provider in Masking.Providers)
        {
            b.OpenElement(172, "li");
            b.OpenElement(173, "div");
            b.OpenElement(174, "strong");
            b.AddContent(175, provider.DisplayName);
            b.CloseElement();
            b.AddContent(176, " ");
            b.OpenElement(177, "span");
            b.AddAttribute(178, "class", "dbm-muted");
            b.AddMarkupContent(179, "· ");
            b.AddContent(180, T.Phrase(provider.MaskingTechnology));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(181, "\n                    ");
            b.OpenElement(182, "div");
            b.AddAttribute(183, "class", "dbm-small dbm-muted");
            b.AddContent(184, T.Phrase(provider.Requirements));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// OnConfirm runs DeleteAsync, and VisibleChanged writes DeleteVisible, so any close of the
    /// dialog with false clears the candidate.
    /// </summary>
    private void RenderDeleteDialog(RenderTreeBuilder b)
    {
        b.OpenComponent<ConfirmDialog>(186);
        b.AddComponentParameter(187, "Title", T["Dashboard.DeleteTitle"]);
        b.AddComponentParameter(188, "ConfirmText", T["Common.Delete"]);
        b.AddComponentParameter(189, "Danger", true);
        b.AddComponentParameter(190, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
        b.AddComponentParameter(191, "Visible", DeleteVisible);
        b.AddComponentParameter(192, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => DeleteVisible = value));
        b.AddAttribute(193, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(194, "p");
            // The candidate may be null while the dialog is hidden, so the name is passed with a
            // null-conditional.
            content.AddContent(195, T.Html("Dashboard.DeleteText", _deleteCandidate?.Name));
            content.CloseElement();
        }));
        b.CloseComponent();
    }

    private void RenderImportDialog(RenderTreeBuilder b)
    {
        b.OpenElement(196, "div");
        b.AddAttribute(197, "class", "dbm-modal-backdrop");
        b.OpenElement(198, "div");
        b.AddAttribute(199, "class", "dbm-modal dbm-modal-wide");
        b.AddAttribute(200, "role", "dialog");
        b.AddAttribute(201, "aria-modal", "true");
        b.OpenElement(202, "h3");
        b.AddContent(203, T["Dashboard.ImportProfile"]);
        b.CloseElement();
        b.AddMarkupContent(204, "\n            ");
        b.OpenElement(205, "p");
        b.AddAttribute(206, "class", "dbm-muted");
        b.AddContent(207, T["Dashboard.ImportHint"]);
        b.CloseElement();
        b.AddMarkupContent(208, "\n            ");
        b.OpenComponent<InputFile>(209);
        // A chosen file is read by LoadImportFileAsync and replaces the textarea's contents.
        b.AddComponentParameter(210, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, LoadImportFileAsync));
        b.AddComponentParameter(211, "accept", ".json");
        b.CloseComponent();
        b.AddMarkupContent(212, "\n            ");
        b.OpenElement(213, "textarea");
        b.AddAttribute(214, "class", "dbm-input dbm-textarea");
        b.AddAttribute(215, "dir", "ltr");
        b.AddAttribute(216, "rows", "12");
        b.AddAttribute(217, "placeholder", "{ &quot;format&quot;: &quot;dbmasking-profile/v1&quot;, ... }");
        // The value attribute, the change binder and SetUpdatesAttributeName form a two-way
        // binding; _importJson updates on the change event, after the textarea loses focus, not on
        // each keystroke.
        b.AddAttribute(218, "value", BindConverter.FormatValue(_importJson));
        b.AddAttribute(219, "onchange", EventCallback.Factory.CreateBinder(this, value => _importJson = value, _importJson));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(220, "\n            ");
        b.OpenElement(221, "label");
        b.AddAttribute(222, "class", "dbm-field");
        b.OpenElement(223, "span");
        b.AddContent(224, T["Dashboard.ImportName"]);
        b.CloseElement();
        b.AddMarkupContent(225, "\n                ");
        b.OpenElement(226, "input");
        b.AddAttribute(227, "class", "dbm-input");
        // Same binding for the optional name; ImportAsync keeps the name from the JSON when this
        // is blank or whitespace.
        b.AddAttribute(228, "value", BindConverter.FormatValue(_importName));
        b.AddAttribute(229, "onchange", EventCallback.Factory.CreateBinder(this, value => _importName = value, _importName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        if (_importError != null)
        {
            b.OpenElement(230, "div");
            b.AddAttribute(231, "class", "dbm-alert dbm-alert-error");
            b.AddContent(232, _importError);
            b.CloseElement();
        }
        b.OpenElement(233, "div");
        b.AddAttribute(234, "class", "dbm-actions");
        b.OpenElement(235, "button");
        b.AddAttribute(236, "class", "dbm-btn");
        // Only hides the dialog; the text, name and error are not reset.
        b.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showImport = false));
        b.AddContent(238, T["Common.Cancel"]);
        b.CloseElement();
        b.AddMarkupContent(239, "\n                ");
        b.OpenElement(240, "button");
        b.AddAttribute(241, "class", "dbm-btn dbm-btn-primary");
        b.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
        b.AddContent(243, T["Dashboard.Import"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The steps run in order and each one is awaited, including one provider detection per
    /// connection. The first exception stops the rest and goes to _error, while earlier results
    /// stay. For example, if profiles load but connections fail, the profile table shows and the
    /// connections card keeps its loading text.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _profiles = await Store.GetProfilesAsync();
            _connections = await Masking.GetConnectionsAsync();
            foreach (var c in _connections)
                _detected[c.Name] = await Masking.DetectProviderAsync(c.Name);
        }
        catch (Exception ex) { _error = T.Error(ex); }
    }

    /// <summary>
    /// Marks the connection as testing, stores the returned tuple under its name, then clears the
    /// mark. When two tests overlap, the second replaces the mark, and whichever finishes first
    /// clears it for both buttons.
    /// </summary>
    private async Task TestAsync(string name)
    {
        _testing = name;
        _tests[name] = await Masking.TestConnectionAsync(name);
        _testing = null;
    }

    /// <summary>
    /// Runs from the confirm dialog. It deletes, writes an audit entry, then reloads the list. An
    /// exception at any step goes to _error and leaves the candidate set; steps that had already
    /// finished are not undone.
    /// </summary>
    private async Task DeleteAsync()
    {
        // Copied to a local before any await, so a change to _deleteCandidate during the awaits
        // cannot switch which profile is deleted and audited.
        var p = _deleteCandidate;
        if (p == null) return;
        try
        {
            await Store.DeleteProfileAsync(p.Id);
            await Store.AddAuditAsync(new MaskingAuditEntry
            {
                Action = AuditAction.ProfileDeleted,
                ProfileName = p.Name,
                ConnectionName = p.ConnectionName,
                PerformedBy = await UserAccessor.GetCurrentUserAsync(),
                Success = true
            });
            // Cleared before the reload so the dialog closes, and the list is fetched again so the
            // deleted row disappears.
            _deleteCandidate = null;
            _profiles = await Store.GetProfilesAsync();
        }
        catch (Exception ex) { _error = T.Error(ex); }
    }

    /// <summary>
    /// The 5 MB limit is 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    private async Task LoadImportFileAsync(InputFileChangeEventArgs e)
    {
        // Reads are capped at 5 × 1024 × 1024 = 5,242,880 bytes, and OpenReadStream throws for
        // larger files; a failed read is shown as the import error. The file text replaces
        // whatever is in the textarea.
        try
        {
            using var reader = new StreamReader(e.File.OpenReadStream(5 * 1024 * 1024));
            _importJson = await reader.ReadToEndAsync();
        }
        catch (Exception ex) { _importError = T.Error(ex); }
    }

    /// <summary>
    /// Parses the current text, applies the optional name, stamps the importing user, saves,
    /// audits, then opens the saved profile. Parse, save and audit failures all appear inside the
    /// dialog. If only the audit fails, the profile has already been saved.
    /// </summary>
    private async Task ImportAsync()
    {
        try
        {
            var profile = MaskingProfileJson.Import(_importJson);
            // Trimmed, so "  Orders copy " is saved as "Orders copy"; a blank entry keeps the
            // imported name.
            if (!string.IsNullOrWhiteSpace(_importName)) profile.Name = _importName.Trim();
            profile.UpdatedBy = await UserAccessor.GetCurrentUserAsync();
            var saved = await Store.SaveProfileAsync(profile);
            // The audit takes Id, Name and ConnectionName from the profile returned by
            // SaveProfileAsync, and the user from the value just stamped on the import.
            await Store.AddAuditAsync(new MaskingAuditEntry
            {
                Action = AuditAction.ProfileImported,
                ProfileId = saved.Id,
                ProfileName = saved.Name,
                ConnectionName = saved.ConnectionName,
                PerformedBy = profile.UpdatedBy,
                Success = true
            });
            // Goes to the imported profile's editor by its saved Id; the dialog is not closed
            // first because navigation leaves this page.
            Nav.NavigateTo($"dbmasking/profiles/{saved.Id}");
        }
        catch (Exception ex) { _importError = T.Error(ex); }
    }
}
