/*
 * Provides the shared test setup: a MariaDB database fixture and a bUnit base class that hosts the
 * masking services the way an application would. TestDatabase recreates a two-row people table
 * once for every class in the "db" collection and offers raw SQL helpers, so tests can check what
 * the UI did to the database. PageTest.Host must be called before any Render: it builds
 * configuration for one connection named "Test" plus per-test overrides, runs the host
 * registration, and copies every resulting service into the bUnit container. The other helpers
 * build rules and profiles and find buttons, rows and column rows in rendered markup.
 */
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using DalmeBex.Blazor;
using DalmeBex.Configuration;
using DalmeBex.Models;
using DalmeBex.Services;
using DalmeBex.Store;

namespace DalmeBex.Tests;

/// <summary>The MariaDB test database of scripts/db.sh, with a fresh <c>people</c> table for the collection.</summary>
public sealed class TestDatabase : IAsyncLifetime
{
    /// <summary>This machine's MariaDB; DALMEBEX_TEST_SERVER points the tests elsewhere.</summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("DALMEBEX_TEST_SERVER") ?? "127.0.0.1";

    /// <summary>
    /// Defaults give the application account on the test database; tests pass other users,
    /// passwords or databases to reach accounts or databases that may not exist.
    /// </summary>
    public static string ConnectionString(string user = "dalmebex_app", string password = "dalmebex-app", string database = "dalmebex_test") =>
        $"Server={Server};Database={database};User ID={user};Password={password}";

    /// <summary>
    /// Runs once per collection, not per test, so all "db" tests share these two rows. The view is
    /// dropped before the table so that a view left by an earlier run that applied masking is
    /// removed as well.
    /// </summary>
    public Task InitializeAsync() => Sql("""
        DROP VIEW IF EXISTS people_masked;
        DROP TABLE IF EXISTS people;
        CREATE TABLE people (id INT PRIMARY KEY, first_name VARCHAR(50), email VARCHAR(100), salary DECIMAL(10,2), location POINT);
        INSERT INTO people VALUES (1, 'Ada', 'ada@example.com', 5200, POINT(0, 0)), (2, 'Alan', 'alan@example.com', 6100, POINT(1, 1));
        """);

    /// <summary>
    /// The table is left in place; the next run's InitializeAsync drops and recreates it.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each call opens its own connection as the default account, and several semicolon-separated
    /// statements may be sent in one string.
    /// </summary>
    public static async Task Sql(string sql)
    {
        await using var connection = new MySqlConnection(ConnectionString());
        await connection.OpenAsync();
        await new MySqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    /// <summary>The first column of the rows, read as <paramref name="user"/> (whose password is its name).</summary>
    public static async Task<List<object?>> Column(string sql, string? user = null)
    {
        // A named user connects with the same text as user name and password.
        await using var connection = new MySqlConnection(user is null ? ConnectionString() : ConnectionString(user, user));
        await connection.OpenAsync();
        await using var reader = await new MySqlCommand(sql, connection).ExecuteReaderAsync();
        var values = new List<object?>();
        while (await reader.ReadAsync())
        {
            // SQL NULL becomes a null entry rather than DBNull.Value, so callers can compare with
            // null or use SingleOrDefault.
            values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
        }
        return values;
    }
}

/// <summary>
/// Test classes marked [Collection("db")] share one TestDatabase and do not run in parallel with
/// each other.
/// </summary>
[CollectionDefinition("db")]
public sealed class DatabaseCollection : ICollectionFixture<TestDatabase>;

/// <summary>A bUnit context holding what the host registers: <c>AddDbMasking().AddBlazorUi()</c> over a temporary store file.</summary>
public abstract class PageTest : BunitContext
{
    /// <summary>
    /// Generous limit for WaitForAssertion, because pages load from the store and the database
    /// asynchronously.
    /// </summary>
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>The authentication state a Blazor host gives, unauthenticated until a test signs in.</summary>
    protected BunitAuthorizationContext Authorization { get; private set; } = null!;

    /// <summary>
    /// Only valid after Host has been called, because the service is resolved from what Host copied
    /// in.
    /// </summary>
    protected IMaskingProfileStore Store => Services.GetRequiredService<IMaskingProfileStore>();

    protected IMaskingService Masking => Services.GetRequiredService<IMaskingService>();

    /// <summary>One connection "Test" to the test database; a setting with a null value removes every key under it.</summary>
    protected void Host(Action<DalmeBexBuilder>? configure = null, params (string Key, string? Value)[] settings)
    {
        // A new GUID file name in the temp folder gives each test its own empty store, so profiles
        // and audit entries never leak between tests.
        var values = new Dictionary<string, string?>
        {
            ["DalmeBex:StorePath"] = Path.Combine(Path.GetTempPath(), $"dalmebex-{Guid.NewGuid():N}.json"),
            ["DalmeBex:Connections:0:Name"] = "Test",
            ["DalmeBex:Connections:0:ConnectionString"] = TestDatabase.ConnectionString(),
        };
        // Overrides are applied in order. A null value first sets the key and then removes every
        // key whose text begins with it, including itself; for example ("DalmeBex:Connections",
        // null) leaves only StorePath.
        foreach (var (key, value) in settings)
        {
            values[key] = value;
            if (value is null)
            {
                values.Keys.Where(k => k.StartsWith(key)).ToList().ForEach(k => values.Remove(k));
            }
        }
        // An empty application builder keeps only the in-memory settings below, so the
        // environment's own configuration files do not affect the tests.
        var host = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        host.Configuration.AddInMemoryCollection(values);
        var builder = host.AddDbMasking().AddBlazorUi();
        // Runs after the standard registration, so a test can change the builder (for example its
        // texts) before the services are copied.
        configure?.Invoke(builder);
        // Service descriptors are copied rather than the provider, so bUnit builds the one
        // container the components resolve from.
        foreach (var service in host.Services)
        {
            Services.Add(service);
        }
        // In loose mode, JavaScript calls nobody has set up return defaults instead of failing,
        // and they are still recorded for VerifyInvoke.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Registered last; it starts unauthenticated until a test calls SetAuthorized.
        Authorization = AddAuthorization();
    }

    /// <summary>
    /// Rules default to text columns of the people table in the test schema, with a fixed padding
    /// the masked values show.
    /// </summary>
    protected static MaskingRule Rule(string column, MaskFunctionType type, ColumnDataCategory category = ColumnDataCategory.Text, string table = "people") =>
        new() { Schema = "dalmebex_test", Table = table, Column = column, FunctionType = type, Category = category, Padding = "XXXX" };

    /// <summary>A profile on "Test" that masks the rules for analyst@127.0.0.1.</summary>
    protected Task<MaskingProfile> SaveProfileAsync(params MaskingRule[] rules) => Store.SaveProfileAsync(new MaskingProfile
    {
        Name = "People",
        ConnectionName = "Test",
        Rules = rules.ToList(),
        Users = [new MaskingProfileUser { UserName = "analyst@127.0.0.1" }],
    });

    /// <summary>
    /// Matches the trimmed button text exactly; index picks the n-th of several equal buttons, and
    /// ElementAt throws if there are fewer.
    /// </summary>
    protected static Task Click<T>(IRenderedComponent<T> page, string text, int index = 0) where T : IComponent =>
        page.FindAll("button").Where(b => b.TextContent.Trim() == text).ElementAt(index).ClickAsync(new());

    /// <summary>The rows' texts, white space collapsed.</summary>
    protected static List<string> Rows<T>(IRenderedComponent<T> page, string selector = "tbody tr") where T : IComponent =>
        page.FindAll(selector).Select(r => Regex.Replace(r.TextContent, @"\s+", " ").Trim()).ToList();

    /// <summary>
    /// Finds the body row whose column-name cell has exactly this text; First throws when no row
    /// matches.
    /// </summary>
    protected static IElement ColumnRow<T>(IRenderedComponent<T> page, string column) where T : IComponent =>
        page.FindAll("tbody tr").First(r => r.QuerySelector(".dbm-colname")?.TextContent == column);
}
