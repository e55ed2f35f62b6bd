/*
 * Integration tests against a live test database, run through the host that the PageTest base
 * starts in the constructor and using its Masking service, Store and TestDatabase helper. They
 * check schema and user listing, that an applied view masks by the reading account, and that a
 * failing statement stops the apply and is audited. Being in the 'db' collection, they do not run
 * in parallel with other tests of that collection, and each test drops what it creates in a
 * finally block.
 */
using DalmeBex.Models;

namespace DalmeBex.Tests;

[Collection("db")]
public class EngineTests : PageTest
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts the host through Host().
    /// </summary>
    public EngineTests() => Host();

    [Fact]
    public async Task Schema_lists_base_tables_with_categories_and_users_as_current_user_names_them()
    {
        // A view named like a masking view proves that GetSchemaAsync lists base tables only.
        await TestDatabase.Sql("CREATE OR REPLACE VIEW people_masked AS SELECT * FROM people");
        try
        {
            // Generic makes the service detect the engine first.
            var schema = await Masking.GetSchemaAsync("Test", DatabaseProviderType.Generic);
            Assert.Equal("dalmebex_test", schema.DatabaseName);
            Assert.DoesNotContain(schema.Tables, t => t.Name == "people_masked");
            // The uppercase table name still finds the table.
            var people = schema.FindTable("dalmebex_test", "PEOPLE")!;
            Assert.Equal(["id", "first_name", "email", "salary", "location"], people.Columns.Select(c => c.Name));
            var email = people.Columns[2];
            // email is Text with length 100 and is maskable.
            Assert.Equal((ColumnDataCategory.Text, 100L, true), (email.Category, email.MaxLength, email.IsMaskable));
            Assert.Equal(ColumnDataCategory.Numeric, people.Columns[3].Category);
            // location's type falls outside the categorized types, so it is Other and carries a
            // reason.
            Assert.False(people.Columns[4].IsMaskable);
            Assert.NotNull(people.Columns[4].NotMaskableReason);
        }
        finally
        {
            await TestDatabase.Sql("DROP VIEW people_masked");
        }

        var users = await Masking.GetUsersAsync("Test", DatabaseProviderType.MySql);
        // The connection account is recognized by matching CURRENT_USER(), and root has global
        // SELECT, so it always reads the real data.
        Assert.True(users.Single(u => u.Name == "dalmebex_app@127.0.0.1").IsConnectionUser);
        Assert.False(users.Single(u => u.Name == "analyst@127.0.0.1").AlwaysSeesRealData);
        var root = users.Single(u => u.Name == "root@localhost");
        Assert.True(root.AlwaysSeesRealData && !root.IsConnectionUser && root.Notes is not null);
    }

    [Fact]
    public async Task Applied_view_masks_for_the_scope_s_accounts_only()
    {
        // The gone rule names no column, so it only adds a warning, and the apply still succeeds.
        var profile = await SaveProfileAsync(Rule("email", MaskFunctionType.Email), Rule("gone", MaskFunctionType.Default));
        var result = await Masking.ApplyAsync(profile);
        Assert.True(result.Success, result.Error);
        Assert.Equal(["Skipped dalmebex_test.people.gone: the column no longer exists."], result.Warnings);
        // analyst is masked: the first letter plus a fixed tail. support reads the real addresses.
        Assert.Equal(["aXXX@XXXX.com", "aXXX@XXXX.com"], await TestDatabase.Column("SELECT email FROM people_masked ORDER BY id", "analyst"));
        Assert.Equal(["ada@example.com", "alan@example.com"], await TestDatabase.Column("SELECT email FROM people_masked ORDER BY id", "support"));

        // All but the listed users, with nobody listed: everybody reads masked values.
        profile.Scope = MaskingScope.ApplyToExceptListed;
        // With nobody listed under ApplyToExceptListed, the mask condition becomes TRUE.
        profile.Users.Clear();
        Assert.True((await Masking.ApplyAsync(profile)).Success);
        Assert.Equal(["aXXX@XXXX.com", "aXXX@XXXX.com"], await TestDatabase.Column("SELECT email FROM people_masked ORDER BY id", "support"));
        // Removing drops people_masked, so no view is left behind.
        Assert.True((await Masking.RemoveAsync(profile)).Success);
    }

    [Fact]
    public async Task A_failing_statement_stops_the_apply_and_is_reported_and_audited()
    {
        // A table called blocked_masked takes the view name, so CREATE OR REPLACE VIEW on it
        // fails.
        await TestDatabase.Sql("CREATE TABLE blocked (id INT); CREATE TABLE blocked_masked (id INT)");
        try
        {
            // The blocked rule comes first, so its statement runs first and fails before the
            // people view is made.
            var profile = await SaveProfileAsync(Rule("id", MaskFunctionType.Default, ColumnDataCategory.Numeric, table: "blocked"),
                Rule("email", MaskFunctionType.Email));
            var result = await Masking.ApplyAsync(profile);

            Assert.False(result.Success);
            // Neither of the two statements completed.
            Assert.Equal((0, 2), (result.StatementsExecuted, result.TotalStatements));
            Assert.Contains("`blocked_masked`", result.FailedStatement);
            // people_masked was never created, since the run stops at the first failure.
            Assert.Empty(await TestDatabase.Column("SELECT TABLE_NAME FROM information_schema.VIEWS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'people_masked'"));
            // A failed apply does not save the profile, so it stays Draft.
            Assert.Equal(ProfileStatus.Draft, (await Store.GetProfileAsync(profile.Id))!.Status);
            var audit = (await Store.GetAuditAsync(profile.Id, 10)).Single();
            Assert.Equal((AuditAction.Applied, false, result.Error), (audit.Action, audit.Success, audit.Error));
            // The audit still keeps the whole generated script, including the statement that never
            // ran.
            Assert.Contains("`people_masked`", audit.Script);
        }
        finally
        {
            // Drops both tables so that later tests start clean.
            await TestDatabase.Sql("DROP TABLE blocked, blocked_masked");
        }
    }
}
