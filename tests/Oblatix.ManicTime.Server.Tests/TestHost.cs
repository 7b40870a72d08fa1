/*
 * Provides the two harnesses the test classes build on. TestServer runs the real program on a
 * loopback port with a fresh or given data folder, a fixed data-protection key and IV, and a
 * seeded admin, and hands out Basic-authenticated clients. TestContainer builds only the program's
 * root container over a data folder whose store files can be written beforehand. By default it
 * also stores an empty licence key. Both resolve services from the program itself, so tests can
 * act below the HTTP layer.
 */
using System.Net.Http.Headers;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

// The data-protection key and IV are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.ManicTime.Server.Tests;

/// <summary>
/// The real program on a free loopback port with its own data folder and the seeded admin.
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    /// <summary>
    /// The admin is seeded at start from the Admin settings, and Client signs in with these
    /// credentials.
    /// </summary>
    public const string AdminName = "admin@example.com";
    public const string AdminPassword = "Admin-1";
    /// <summary>
    /// The key and IV are fixed, so a restarted server over the same folder can read keys written
    /// by an earlier one.
    /// </summary>
    public const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
    public const string Iv = "0f0e0d0c0b0a09080706050403020100";

    private TestServer(WebApplication app, string dataDir)
    {
        App = app;
        DataDir = dataDir;
        // Client is built from App's url, so App must be set before this line.
        Client = CreateClient(AdminName, AdminPassword);
    }

    public WebApplication App { get; }
    public string DataDir { get; }
    public HttpClient Client { get; }

    public static async Task<TestServer> StartAsync(string? dataDir = null, string key = Key, params string[] args)
    {
        dataDir ??= TestContainer.NewDataDir();
        // Port 0 lets the system pick a free port; the real address is read from App.Urls after
        // start. Extra args come last, so they can override earlier settings with the same name.
        var app = Program.Build(["--urls", "http://127.0.0.1:0", "--DataDir", dataDir, "--DataProtection:Key", key, "--DataProtection:Iv", Iv,
            "--Admin:Username", AdminName, "--Admin:Password", AdminPassword, "--Logging:LogLevel:Default", "Warning", .. args]);
        // Seeding runs before start, so the admin exists for the first request.
        await Program.SeedFirstUserAsync(app.Services, app.Configuration);
        await app.StartAsync();
        return new TestServer(app, dataDir);
    }

    /// <summary>
    /// A null username sends no Authorization header. Otherwise "user:password" is UTF-8 Base64 for
    /// Basic authentication, and a null password becomes empty text.
    /// </summary>
    public HttpClient CreateClient(string? username = null, string? password = null) => new()
    {
        BaseAddress = new Uri(App.Urls.First()),
        DefaultRequestHeaders = { Authorization = username == null ? null : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password))) }
    };

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// The client is disposed first, then the host is stopped and disposed. The data folder is left
    /// on disk.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// The program's root container over its own data folder.
/// </summary>
public sealed class TestContainer : IDisposable
{
    private TestContainer(string dataDir, IContainer container)
    {
        DataDir = dataDir;
        Container = container;
    }

    public string DataDir { get; }
    public IContainer Container { get; }
    public IUserService Users => Get<IUserService>();

    /// <summary>
    /// Each call creates a new uniquely named temp folder with the mt-test prefix, and nothing
    /// deletes it afterwards.
    /// </summary>
    public static string NewDataDir() => Directory.CreateTempSubdirectory("mt-test").FullName;

    /// <summary>
    /// The rows are written to the stores' files before the container reads them.
    /// </summary>
    public static async Task<TestContainer> CreateAsync(bool trial = true, Dictionary<string, object>? rows = null, string? dataDir = null)
    {
        dataDir ??= NewDataDir();
        // db holds one JSON file per store, named by the dictionary key; for example "teams"
        // becomes db/teams.json.
        Directory.CreateDirectory(Path.Combine(dataDir, "db"));
        foreach (var (name, value) in rows ?? [])
        {
            File.WriteAllText(Path.Combine(dataDir, "db", name + ".json"), JsonConvert.SerializeObject(value));
        }

        // Only DataDir is configured, so every other setting takes the program's default.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("DataDir", dataDir)]).Build();
        var testContainer = new TestContainer(dataDir, Program.BuildContainer(configuration));
        if (trial)
        {
            // The trial case stores LicenseKey.Empty; passing trial: false starts with no licence
            // written.
            await testContainer.Get<LicenseWriter>().WriteAsync(LicenseKey.Empty, CancellationToken.None);
        }

        return testContainer;
    }

    public T Get<T>() where T : notnull => Container.Resolve<T>();

    public Task SetAsync(string key, object? value) => SetAsync(Get<GlobalAppSettings>(), key, value);

    /// <summary>
    /// Changes are written only by CommitAsync, which runs before the updater is disposed.
    /// </summary>
    public static async Task SetAsync(GlobalAppSettings settings, string key, object? value)
    {
        using var updater = await settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.Set(key, value);
        await updater.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// An invited user: saved with a lock secret, not yet able to sign in.
    /// </summary>
    public Task<ServerUser> InviteAsync(string username, string lockSecret = "lock")
        => Users.CreateUserAsync(new ManicTimeUser(username, username, LockSecret: lockSecret), CancellationToken.None);

    /// <summary>
    /// The unlock uses the same lock secret as InviteAsync's default, "lock", so it matches the
    /// invite.
    /// </summary>
    public async Task<ServerUser> CreateActiveUserAsync(string username, string password = "Password-1")
    {
        await InviteAsync(username);
        return await Users.UnlockUserAsync(new ManicTimeUser(username, Password: password, Token: "token", CookieSecret: "cookie", LockSecret: "lock"), CancellationToken.None);
    }

    /// <summary>
    /// Disposes the container only; the data folder stays on disk.
    /// </summary>
    public void Dispose() => Container.Dispose();
}
