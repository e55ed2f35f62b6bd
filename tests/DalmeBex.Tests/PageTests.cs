/*
 * Drives the Blazor pages the way a user would: picker, connections, audit log, dashboard import
 * and each tab of the profile editor. Every test calls Host first, seeds the temporary store or
 * the database as needed, renders a view and waits for its asynchronous load before clicking or
 * typing. Results are checked in three places: the rendered markup, the store through Store, and
 * the database through TestDatabase. Tests that apply masking to the database also remove it
 * again, so the shared people table and its view end where they started.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using DalmeBex.Blazor.Views;
using DalmeBex.Models;

namespace DalmeBex.Tests;

/// <summary>The jobs of the pages, as a user does them on the sample host.</summary>
[Collection("db")]
public class PageTests : PageTest
{
    /// <summary>
    /// The header shows the engine name only once the editor has finished loading its profile and
    /// connection, so later lookups do not see a half-built page.
    /// </summary>
    private static IRenderedComponent<ProfileEditorView> Loaded(IRenderedComponent<ProfileEditorView> editor)
    {
        editor.WaitForAssertion(() => Assert.Contains("MySQL / MariaDB", editor.Find(".dbm-head-meta").TextContent), Wait);
        return editor;
    }

    private async Task<IRenderedComponent<ProfileEditorView>> Editor(int? id = null, string? tab = null)
    {
        // A null id opens the editor for a new profile.
        var editor = Loaded(Render<ProfileEditorView>(p => p.Add(x => x.Id, id)));
        if (tab is not null)
        {
            // Tabs are clicked only after the schema lists the people table, so the Columns,
            // Users, Script or Preview tab opens with that table available.
            editor.WaitForAssertion(() => Assert.Contains("dalmebex_test.people", editor.Markup), Wait);
            await editor.FindAll(".dbm-tab").First(t => t.TextContent.Contains(tab)).ClickAsync(new());
        }
        return editor;
    }

    [Fact]
    public async Task Picker_lists_the_profiles_and_search_filters_them()
    {
        // Two profiles: one with one rule and one user, and one with no rules or users that
        // applies to everyone except its listed users.
        Host();
        await SaveProfileAsync(Rule("email", MaskFunctionType.Email));
        await Store.SaveProfileAsync(new MaskingProfile { Name = "Staff", Description = "HR view", ConnectionName = "Test", Scope = MaskingScope.ApplyToExceptListed });
        var picker = Render<ProfilePickerView>();
        picker.WaitForAssertion(() => Assert.Contains("MySQL", picker.Find("tbody tr").TextContent), Wait);

        var cells = picker.FindAll("tbody tr")[0].QuerySelectorAll("td").Select(c => c.TextContent.Trim()).ToList();
        // The first row's columns are name, status, engine plus connection, rule count, user count
        // and today's date in the current culture's short format.
        Assert.Equal(["People", "Draft", "MySQL Test", "1", "1", DateTimeOffset.Now.ToString("d")], cells.Take(6));
        // The second profile has no users, so its scope reads as an exception list of zero.
        Assert.Contains("all except 0", Rows(picker)[1]);
        // The search term is lower case while the description is "HR view", so filtering must
        // ignore case; only the Staff profile is left.
        await picker.Find(".dbm-search").InputAsync(new ChangeEventArgs { Value = "hr view" });
        Assert.Contains("Staff", Assert.Single(Rows(picker)));
    }

    [Fact]
    public void Picker_without_connections_shows_how_to_configure_one()
    {
        // The null override removes both connection keys, leaving no connection configured.
        Host(null, ("DalmeBex:Connections", null));
        var picker = Render<ProfilePickerView>();
        picker.WaitForAssertion(() => Assert.Contains("No connections are configured. Add one to appsettings.json", picker.Find(".dbm-alert-info").TextContent), Wait);
        // No table is rendered at all, only the hint.
        Assert.Empty(picker.FindAll("table"));
    }

    [Fact]
    public async Task Duplicate_saves_a_draft_copy_shown_at_the_top()
    {
        Host();
        var original = await SaveProfileAsync(Rule("email", MaskFunctionType.Email));
        // Marked Applied so the test can check that the copy does not inherit that status.
        original.Status = ProfileStatus.Applied;
        await Store.SaveProfileAsync(original);
        var picker = Render<ProfilePickerView>();
        picker.WaitForAssertion(() => Assert.Single(Rows(picker)), Wait);

        await Click(picker, "Duplicate");
        // The new copy is listed first and carries "(copy)" and Draft status.
        Assert.StartsWith("People (copy) Draft", Rows(picker)[0]);
        var copy = (await Store.GetProfilesAsync()).Single(p => p.Id != original.Id);
        // The copy keeps the rule and the user of the original.
        Assert.Equal(("People (copy)", ProfileStatus.Draft, "email", "analyst@127.0.0.1"),
            (copy.Name, copy.Status, copy.Rules.Single().Column, copy.Users.Single().UserName));
    }

    [Fact]
    public async Task A_row_and_New_profile_open_the_editor()
    {
        Host();
        var profile = await SaveProfileAsync();
        var nav = Services.GetRequiredService<NavigationManager>();
        var picker = Render<ProfilePickerView>();
        picker.WaitForAssertion(() => Assert.Contains("MySQL", picker.Find("tbody tr").TextContent), Wait);

        await picker.Find("tbody tr").ClickAsync(new());
        // Clicking anywhere in the row navigates to the editor address containing the profile id.
        Assert.EndsWith($"/dbmasking/profiles/{profile.Id}", nav.Uri);
        await Click(picker, "New profile");
        Assert.EndsWith("/dbmasking/profiles/new", nav.Uri);
    }

    [Fact]
    public async Task Connections_show_engine_and_reachability_and_Refresh_checks_again()
    {
        // Makes sure the second connection's database is missing at first, even after an earlier
        // run failed before its cleanup.
        await TestDatabase.Sql("DROP DATABASE IF EXISTS dalmebex_test_late");
        // Connection 0 is given an explicit provider; connection 1 points at the database dropped
        // above.
        Host(null, ("DalmeBex:Connections:0:Provider", "MySql"), ("DalmeBex:Connections:1:Name", "Late"),
            ("DalmeBex:Connections:1:ConnectionString", TestDatabase.ConnectionString(database: "dalmebex_test_late")));
        var page = Render<ConnectionsView>();
        // The third cell of a row holds the reachability status.
        string Status(int row) => page.FindAll("tbody tr")[row].QuerySelectorAll("td")[2].TextContent;
        page.WaitForAssertion(() => Assert.Equal(["Reachable", "Unreachable"], [Status(0), Status(1)]), Wait);
        Assert.Equal("MySQL", page.Find("tbody td:nth-child(2)").TextContent);

        // The database is created only after the first check, so Refresh must query again rather
        // than reuse the earlier result.
        await TestDatabase.Sql("CREATE DATABASE dalmebex_test_late");
        try
        {
            await Click(page, "Refresh");
            Assert.Equal("Reachable", Status(1));
        }
        finally
        {
            // Dropped even when an assertion fails, so the next run starts with the database
            // missing again.
            await TestDatabase.Sql("DROP DATABASE dalmebex_test_late");
        }
    }

    [Fact]
    public async Task Audit_log_shows_newest_first_with_details_and_reloads()
    {
        Host();
        await Store.AddAuditAsync(new MaskingAuditEntry { Action = AuditAction.Applied, Success = true, StatementsExecuted = 2, Script = "CREATE VIEW v" });
        // The second entry sets no Success, so the log must show it as Failed with its error.
        await Store.AddAuditAsync(new MaskingAuditEntry { Action = AuditAction.Removed, Error = "Access denied" });
        var audit = Render<AuditLogView>();
        audit.WaitForAssertion(() => Assert.Equal(2, Rows(audit).Count), Wait);
        // Newest first: the entry added last is in the first row.
        Assert.Contains("Removed Failed", Rows(audit)[0]);
        Assert.Contains("OK, 2 statements", Rows(audit)[1]);

        // Index 1 opens the details of the older Applied entry, whose script appears in the detail
        // row.
        await Click(audit, "Details", 1);
        Assert.Equal("CREATE VIEW v", audit.Find(".dbm-detail-row pre").TextContent);
        await Store.AddAuditAsync(new MaskingAuditEntry { Action = AuditAction.Saved, Success = true });
        await Click(audit, "Refresh");
        // The open detail row is excluded from the count, so only the three entry rows are counted
        // after the reload.
        Assert.Equal(3, Rows(audit, "tbody tr:not(.dbm-detail-row)").Count);
        Assert.Contains("Saved", Rows(audit)[0]);
    }

    [Fact]
    public async Task Dashboard_import_loads_a_file_and_shows_a_too_large_one_as_the_import_error()
    {
        Host();
        var dashboard = Render<DashboardView>();
        await Click(dashboard, "Import profile");
        var file = dashboard.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>();
        // A small JSON file is read into the import text area.
        await dashboard.InvokeAsync(() => file.UploadFiles(InputFileContent.CreateFromText("{ }", "people.json")));
        Assert.Equal("{ }", dashboard.Find("textarea").GetAttribute("value"));

        // One byte over 5 MiB (5,242,881 bytes) must be rejected with an error in the import
        // dialog.
        await dashboard.InvokeAsync(() => file.UploadFiles(InputFileContent.CreateFromBinary(new byte[5 * 1024 * 1024 + 1], "big.json")));
        dashboard.WaitForAssertion(() => Assert.NotEmpty(dashboard.Find(".dbm-modal .dbm-alert-error").TextContent), Wait);
        // The rejected file leaves the earlier content in place.
        Assert.Equal("{ }", dashboard.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public async Task Connection_tab_preselects_the_connection_tests_it_and_loads_the_schema()
    {
        Host();
        var editor = await Editor();
        // The second select is the engine choice; its first option names the engine found
        // automatically.
        Assert.Equal("Auto-detect (MySQL)", editor.FindAll("select")[1].QuerySelector("option")!.TextContent);
        // With only one connection configured, the editor preselects it.
        Assert.Equal("Test", editor.Find("select").GetAttribute("value"));

        await Click(editor, "Test connection");
        Assert.Matches(@"^Connected: .*MariaDB", editor.Find(".dbm-alert-info").TextContent);
        await Click(editor, "Load schema");
        // Loading the schema reports counts of tables, columns and users for the test database.
        Assert.Matches(@"\d+ tables, \d+ columns and \d+ users in dalmebex_test, server", editor.Find("p.dbm-small").TextContent);
    }

    [Fact]
    public async Task Connection_tab_shows_the_error_of_a_bad_connection()
    {
        // Only the password is wrong, so the login fails; the provider is given explicitly.
        Host(null, ("DalmeBex:Connections:0:Provider", "MySql"),
            ("DalmeBex:Connections:0:ConnectionString", TestDatabase.ConnectionString(password: "wrong")));
        var editor = await Editor();
        await Click(editor, "Test connection");
        Assert.Contains("Connection failed: Access denied", editor.Find(".dbm-alert-error").TextContent);
    }

    [Fact]
    public async Task Columns_tab_masks_columns_with_functions_their_type_allows()
    {
        Host();
        var editor = await Editor((await SaveProfileAsync()).Id, "Columns");
        // The search narrows the column list to the people table before masking everything shown.
        await editor.Find(".dbm-toolbar .dbm-search").InputAsync(new ChangeEventArgs { Value = "people" });
        await Click(editor, "Mask all");
        // Five columns but only four masked: the POINT column cannot be masked and its checkbox
        // stays disabled.
        Assert.Contains("4 of 5 masked", editor.Find(".dbm-tbl-head").TextContent);
        Assert.True(ColumnRow(editor, "location").QuerySelector("input")!.HasAttribute("disabled"));
        await Click(editor, "Clear");
        // After Clear, auto-detection finds two sensitive columns and masks both, and the e-mail
        // column is recognised as an e-mail address.
        await Click(editor, "Auto-detect sensitive");
        Assert.Equal("2 sensitive columns found, 2 newly masked.", editor.Find(".dbm-alert-info").TextContent);
        Assert.Contains("E-mail address", ColumnRow(editor, "email").TextContent);
        // The first checkbox in the toolbar narrows the list to the two masked columns.
        await editor.Find(".dbm-check input").ChangeAsync(new ChangeEventArgs { Value = true });
        Assert.Equal(2, editor.FindAll(".dbm-colname").Count);

        // The functions offered depend on the column's category; an e-mail column offers these
        // four.
        Assert.Equal(["Default", "E-mail", "Partial", "Custom text"], ColumnRow(editor, "email").QuerySelectorAll("option").Select(o => o.TextContent));
        await ColumnRow(editor, "email").QuerySelector("select")!.ChangeAsync(new ChangeEventArgs { Value = "Partial" });
        // For the Partial function, the three inputs are prefix length, padding text and suffix
        // length.
        Task Set(int input, string value) => ColumnRow(editor, "email").QuerySelectorAll("input.dbm-input")[input].ChangeAsync(new ChangeEventArgs { Value = value });
        await Set(0, "1");
        await Set(1, "***");
        await Set(2, "2");
        // Prefix 1, padding "***" and suffix 2 keep the first letter and the last two letters of
        // the sample value, giving "J***th".
        Assert.Equal("J***th", ColumnRow(editor, "email").QuerySelector(".dbm-example")!.TextContent);
        // A negative suffix length is rejected with an error under the row.
        await Set(2, "-1");
        Assert.Equal("The suffix length cannot be negative.", ColumnRow(editor, "email").QuerySelector(".dbm-text-error")!.TextContent);
    }

    [Fact]
    public async Task Users_tab_chooses_the_scope_and_the_database_accounts()
    {
        Host();
        var editor = await Editor((await Store.SaveProfileAsync(new MaskingProfile { Name = "P", ConnectionName = "Test" })).Id, "Users");
        // The second radio button switches the scope to an exception list, which renames the list
        // heading.
        await editor.FindAll("input[type=radio]")[1].ChangeAsync(new ChangeEventArgs { Value = true });
        Assert.Equal("Users who see real data", editor.Find("h3").TextContent);

        // The account the connection itself uses is marked as "you".
        var you = editor.FindAll("label.dbm-user").Single(l => l.TextContent.Contains("dalmebex_app@127.0.0.1"));
        Assert.Contains("you", you.TextContent);
        Assert.Contains("Global SELECT privilege", editor.FindAll("label.dbm-user").Single(l => l.TextContent.Contains("root@localhost")).TextContent);
        await editor.FindAll("label.dbm-user").Single(l => l.TextContent.Contains("analyst@127.0.0.1")).QuerySelector("input")!.ChangeAsync(new ChangeEventArgs { Value = true });
        // Checking one listed account counts one user in the header.
        Assert.EndsWith("1 users", editor.Find(".dbm-head-meta").TextContent.Trim());

        // Input of only spaces must not add a user; the count below would otherwise be three.
        await editor.Find(".dbm-inline-form input").InputAsync(new ChangeEventArgs { Value = "  " });
        await Click(editor, "Add user");
        await editor.Find(".dbm-inline-form input").InputAsync(new ChangeEventArgs { Value = "ghost@%" });
        // Enter adds the typed account like the button does, shows it as a removable chip and
        // clears the input.
        await editor.Find(".dbm-inline-form input").KeyDownAsync(new Microsoft.AspNetCore.Components.Web.KeyboardEventArgs { Key = "Enter" });
        Assert.Equal("ghost@% ×", editor.Find(".dbm-chip").TextContent);
        Assert.EndsWith("2 users", editor.Find(".dbm-head-meta").TextContent.Trim());
        Assert.Equal("", editor.Find(".dbm-inline-form input").GetAttribute("value"));
        // The chip's remove mark deletes the manually added account.
        await editor.Find(".dbm-chip-x").ClickAsync(new());
        Assert.Empty(editor.FindAll(".dbm-chip"));
    }

    [Fact]
    public async Task Save_requires_name_and_connection_then_stores_audits_and_shows_the_address()
    {
        Host();
        var editor = await Editor();
        // Empty name and no connection produce both errors in one message and write nothing to the
        // store.
        await editor.Find("select").ChangeAsync(new ChangeEventArgs { Value = "" });
        await Click(editor, "Save");
        Assert.Equal("A profile name is required. A connection is required.", editor.Find(".dbm-alert-error").TextContent);
        Assert.Empty(await Store.GetProfilesAsync());

        await editor.Find("input.dbm-input").ChangeAsync(new ChangeEventArgs { Value = "People" });
        await editor.Find("select").ChangeAsync(new ChangeEventArgs { Value = "Test" });
        await Click(editor, "Save");
        Assert.Equal("Saved.", editor.Find(".dbm-alert-info").TextContent);
        var saved = Assert.Single(await Store.GetProfilesAsync());
        Assert.Equal(("People", "Test"), (saved.Name, saved.ConnectionName));
        Assert.Equal(AuditAction.Saved, (await Store.GetAuditAsync(saved.Id, 1)).Single().Action);
        // After saving a new profile, the address is changed to the profile's id through
        // history.replaceState (its third argument) rather than by navigating.
        Assert.EndsWith($"/dbmasking/profiles/{saved.Id}", (string)JSInterop.VerifyInvoke("history.replaceState").Arguments[2]!);
    }

    [Fact]
    public async Task Script_tab_generates_applies_and_removes_the_masking()
    {
        Host();
        var profile = await SaveProfileAsync(Rule("email", MaskFunctionType.Email));
        var editor = await Editor(profile.Id, "Script");
        // Returns the view's name when the masking view exists in the test database, otherwise
        // null.
        async Task<string?> View() => (await TestDatabase.Column("SELECT TABLE_NAME FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'people_masked'")).SingleOrDefault() as string;

        await Click(editor, "Generate apply script");
        // The apply script creates a view in the test schema named after the table with a
        // "_masked" suffix.
        Assert.StartsWith("CREATE OR REPLACE SQL SECURITY INVOKER VIEW `dalmebex_test`.`people_masked`", editor.Find("pre").TextContent);
        Assert.Equal("people-apply.sql", editor.Find("a[download]").GetAttribute("download"));
        await Click(editor, "Generate remove script");
        Assert.StartsWith("DROP VIEW IF EXISTS `dalmebex_test`.`people_masked`", editor.Find("pre").TextContent);
        // The download link holds the script as a data URL, and its file name follows the profile
        // name.
        Assert.StartsWith("data:application/sql;charset=utf-8,DROP", editor.Find("a[download=people-remove\\.sql]").GetAttribute("href"));

        await Click(editor, "Apply to database");
        // Applying takes two clicks: one opens the confirmation, the second executes the script.
        await Click(editor, "Apply now");
        // The message contains a non-breaking space, which is replaced so it can be compared with
        // plain text.
        Assert.Equal("Done. 1 of 1 statements executed.", editor.Find(".dbm-alert-ok").TextContent.Replace('\u00a0', ' '));
        Assert.Equal("Applied", editor.Find(".dbm-head-meta .dbm-badge").TextContent);
        Assert.Equal("people_masked", await View());
        var applied = (await Store.GetAuditAsync(profile.Id, 1)).Single();
        Assert.Equal((AuditAction.Applied, true), (applied.Action, applied.Success));
        // The audited script shows the masking is chosen per account, here for the profile's
        // single listed user.
        Assert.Contains("CASE WHEN CURRENT_USER() IN ('analyst@127.0.0.1')", applied.Script);

        await Click(editor, "Remove masking");
        await Click(editor, "Remove masks");
        Assert.Equal("Draft", editor.Find(".dbm-head-meta .dbm-badge").TextContent);
        // Removal drops the view again, leaving the shared database as it was before the test.
        Assert.Null(await View());
        Assert.Equal(AuditAction.Removed, (await Store.GetAuditAsync(profile.Id, 1)).Single().Action);
        // Removing sets the status back to Draft but keeps the time of the last apply.
        Assert.NotNull((await Store.GetProfileAsync(profile.Id))!.LastAppliedAt);
    }

    [Fact]
    public async Task Read_only_UI_hides_apply_and_remove()
    {
        Host(null, ("DalmeBex:ReadOnlyUi", "true"));
        var editor = await Editor((await SaveProfileAsync(Rule("email", MaskFunctionType.Email))).Id, "Script");
        // In read-only mode, only the two buttons that generate scripts remain on the script card.
        Assert.Equal(["Generate apply script", "Generate remove script"], editor.FindAll(".dbm-card button").Select(b => b.TextContent));
    }

    [Fact]
    public async Task Preview_shows_masked_rows_for_a_listed_account_and_real_ones_for_the_connection_user()
    {
        Host();
        var editor = await Editor((await SaveProfileAsync(Rule("email", MaskFunctionType.Email))).Id, "Preview");
        // The first select picks the table, the second the account to preview as.
        await editor.FindAll(".dbm-inline-form select")[0].ChangeAsync(new ChangeEventArgs { Value = "dalmebex_test.people" });
        await editor.FindAll(".dbm-inline-form select")[1].ChangeAsync(new ChangeEventArgs { Value = "analyst@127.0.0.1" });
        List<string> Emails() => editor.FindAll(".dbm-table tbody tr").Select(r => r.Children[2].TextContent).ToList();

        await editor.Find(".dbm-inline-form .dbm-btn-primary").ClickAsync(new());
        // Both e-mails are masked for the listed account; the padding comes from the Rule helper.
        Assert.Equal(["aXXX@XXXX.com", "aXXX@XXXX.com"], Emails());
        Assert.Equal("2 rows as analyst@127.0.0.1.", editor.Find("p.dbm-small").TextContent);
        // An empty account previews as the connection's own user, who is not in the profile and
        // sees the real values.
        await editor.FindAll(".dbm-inline-form select")[1].ChangeAsync(new ChangeEventArgs { Value = "" });
        await editor.Find(".dbm-inline-form .dbm-btn-primary").ClickAsync(new());
        Assert.Equal(["ada@example.com", "alan@example.com"], Emails());
    }
}
