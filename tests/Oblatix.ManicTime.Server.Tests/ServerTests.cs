/*
 * Tests the admin web API end to end, over HTTP, against a started server with its own data
 * folder. server.Client sends the seeded admin's Basic credentials. CreateMemberClientAsync stores
 * a trial licence, invites a member and unlocks them with a password, and returns a client for a
 * signed-in user with no server role. The tests cover sign-in, screenshot settings kept across a
 * restart, licence handling, the client setup file and user checks, and what a member is forbidden
 * to do. GlobalAppSettings is written directly to switch the authentication type.
 */
using System.Net;
using System.Net.Http.Json;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

/// <summary>
/// The admin API, called over HTTP on the started server.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// GET on this endpoint returns the current settings, and POST changes them from query
    /// parameters.
    /// </summary>
    private const string Screenshots = "ui-api/screenshotsSettings";

    private static async Task<JObject> GetJsonAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // The status is checked before parsing, so a failed call reports its status rather than a
        // JSON error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Writes global settings through the server's own GlobalAppSettings, without going through the
    /// API.
    /// </summary>
    private static Task SetAsync(TestServer server, string key, object value) => TestContainer.SetAsync(server.Get<GlobalAppSettings>(), key, value);

    /// <summary>
    /// A signed-in user without a server role, made through the program's own user service.
    /// </summary>
    private static async Task<HttpClient> CreateMemberClientAsync(TestServer server)
    {
        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var users = server.Get<IUserService>();
        // The invite and the unlock both pass the lock secret "lock", so the unlock matches the
        // invite and sets the password.
        await users.CreateUserAsync(new ManicTimeUser("member@example.com", "Member", LockSecret: "lock"), CancellationToken.None);
        await users.UnlockUserAsync(new ManicTimeUser("member@example.com", Password: "Member-1", Token: "t", CookieSecret: "c", LockSecret: "lock"), CancellationToken.None);
        // The Basic credentials are sent with every request; nothing signs in until a call is
        // made.
        return server.CreateClient("member@example.com", "Member-1");
    }

    [Fact]
    public async Task SignIn_AndSettingsAndUserSurviveRestart()
    {
        var dataDir = TestContainer.NewDataDir();
        await using (var server = await TestServer.StartAsync(dataDir))
        {
            // Both a missing and a wrong password get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync(Screenshots)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient(TestServer.AdminName, "wrong").GetAsync(Screenshots)).StatusCode);
            // On a fresh server the settings are disabled, with no folder and no day limit.
            var defaults = await GetJsonAsync(server.Client, Screenshots);
            Assert.False((bool)defaults["enabled"]!);
            Assert.Equal(JTokenType.Null, defaults["dir"]!.Type);
            Assert.Equal(JTokenType.Null, defaults["keepDays"]!.Type);
            (await server.Client.PostAsync(Screenshots + "?screenshotsEnabled=true&path=/srv/shots&isPathDefault=false&daysLimitValue=30", null)).EnsureSuccessStatusCode();
        }

        // A new server over the same folder must read back what the first one saved. It must also
        // still hold a single user, so seeding again adds no second admin.
        await using (var server = await TestServer.StartAsync(dataDir))
        {
            var settings = await GetJsonAsync(server.Client, Screenshots);
            Assert.True((bool)settings["enabled"]!);
            Assert.Equal("/srv/shots", (string?)settings["dir"]);
            Assert.Equal(30, (int)settings["keepDays"]!);
            Assert.Single(await server.Get<IUserDatabase>().GetAllUsersAsync(CancellationToken.None));
        }
    }

    [Fact]
    public async Task SignIn_AfterMixedCaseEmailChangeAndDeactivation()
    {
        await using var server = await TestServer.StartAsync();
        await CreateMemberClientAsync(server);
        var users = server.Get<IUserService>();
        // Finds the member by e-mail as a ManicTime user. UserKey lowercases the name, so any
        // casing finds them.
        async Task<ServerUser> MemberAsync(string email) => (await users.GetAsync(new ManicTimeUser(email), CancellationToken.None))!;

        // The e-mail is changed in mixed case. Sign-in is then tried with the stored casing, all
        // lower and all upper.
        await users.ChangeUserEmailAsync((await MemberAsync("member@example.com")).UserId, "Raj.Kumar@Corp.test", CancellationToken.None);
        foreach (var name in new[] { "Raj.Kumar@Corp.test", "raj.kumar@corp.test", "RAJ.KUMAR@CORP.TEST" })
        {
            // A signed-in member gets 204 with no licence data, so any answer but 401 proves the
            // sign-in worked.
            Assert.Equal(HttpStatusCode.NoContent, (await server.CreateClient(name, "Member-1").GetAsync("ui-api/license")).StatusCode);
        }

        await users.DeactivateUserAsync(await MemberAsync("raj.kumar@corp.test"), CancellationToken.None);
        // After deactivation the same credentials get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("Raj.Kumar@Corp.test", "Member-1").GetAsync("ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task ScreenshotsSettings_SaveBranches_RoleAndOpenIdConnect()
    {
        await using var server = await TestServer.StartAsync();
        (await server.Client.PostAsync(Screenshots + "?screenshotsEnabled=true&path=/srv/shots&isPathDefault=false&daysLimitValue=30", null)).EnsureSuccessStatusCode();
        (await server.Client.PostAsync(Screenshots + "?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        // Disabling keeps the folder saved before.
        var disabled = await GetJsonAsync(server.Client, Screenshots);
        Assert.False((bool)disabled["enabled"]!);
        Assert.Equal("/srv/shots", (string?)disabled["dir"]);

        (await server.Client.PostAsync(Screenshots + "?screenshotsEnabled=true&path=/srv/other&isPathDefault=true&daysLimitValue=5", null)).EnsureSuccessStatusCode();
        // With isPathDefault=true the given path is dropped and dir reads null, while the new day
        // limit of 5 is kept.
        var defaultPath = await GetJsonAsync(server.Client, Screenshots);
        Assert.Equal(JTokenType.Null, defaultPath["dir"]!.Type);
        Assert.Equal(5, (int)defaultPath["keepDays"]!);

        var member = await CreateMemberClientAsync(server);
        // A user without a server role is forbidden both to read and to change these settings.
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync(Screenshots)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.PostAsync(Screenshots + "?screenshotsEnabled=false", null)).StatusCode);

        // Under OpenIdConnect the same stored settings read back as enabled, but keepDays is null.
        await SetAsync(server, "authenticationType", "OpenIdConnect");
        var openIdConnect = await GetJsonAsync(server.Client, Screenshots);
        Assert.True((bool)openIdConnect["enabled"]!);
        Assert.Equal(JTokenType.Null, openIdConnect["keepDays"]!.Type);
    }

    [Fact]
    public async Task License_PostGetAndCheck()
    {
        await using var server = await TestServer.StartAsync();
        // No licence is stored yet, so the answer is 204.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);

        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        Assert.Equal("trial", (string?)(await GetJsonAsync(server.Client, "ui-api/license"))["licenseType"]);

        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
        // An unknown licence type leaves the stored trial unchanged.
        Assert.Equal("trial", (string?)(await GetJsonAsync(server.Client, "ui-api/license"))["licenseType"]);

        // The check answers Invalid for this name and key pair.
        Assert.Equal("Invalid", (string?)(await GetJsonAsync(server.Client, "ui-api/license/check?licenseName=Acme&licenseKey=K-1"))["errorMessage"]);

        // The lookup stand-in refuses every key, so a stored licence reads back as none.
        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Acme", licenseKey = "K-1" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task License_UserWithoutRoleGetsNoLicenceData()
    {
        await using var server = await TestServer.StartAsync();
        var member = await CreateMemberClientAsync(server);
        // A member gets no licence data, a null error message from the check, and 403 when storing
        // a licence.
        Assert.Equal(HttpStatusCode.NoContent, (await member.GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(JTokenType.Null, (await GetJsonAsync(member, "ui-api/license/check?licenseName=Acme&licenseKey=K-1"))["errorMessage"]!.Type);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
    }

    [Fact]
    public async Task Setup_GetBlanksPassword_PostAnswersClientSettingsFile()
    {
        await using var server = await TestServer.StartAsync();
        // No deployment content is stored yet, so the answer is 204.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/setup")).StatusCode);

        await SetAsync(server, DeploymentContentSnapshotExtensions.DeploymentKey,
            new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://mt.example.com", Password = "secret" } });
        var content = await GetJsonAsync(server.Client, "ui-api/setup");
        Assert.Equal("https://mt.example.com", (string?)content["server"]!["url"]);
        // The stored password comes back blanked, and its saved value is not returned.
        Assert.Equal("", (string?)content["server"]!["password"]);

        await SetAsync(server, DeploymentContentSnapshotExtensions.DeploymentKey, new DeploymentFileDto());
        var response = await server.Client.PostAsync("ui-api/setup", null);
        // POST answers with a download named ManicTimeTrackerSettings.json.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString());
        var text = await response.Content.ReadAsStringAsync();
        // The file is indented JSON, two spaces per level.
        Assert.Contains("\n  \"server\": {", text);
        var file = JObject.Parse(text);
        // With no url stored, the file takes the server's own first listening url.
        Assert.Equal(server.App.Urls.First(), (string?)file["server"]!["url"]);
        Assert.Equal("forbid", (string?)file["_override"]);
        // Members may not download the file.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await CreateMemberClientAsync(server)).PostAsync("ui-api/setup", null)).StatusCode);
    }

    [Fact]
    public async Task Setup_CheckUser()
    {
        await using var server = await TestServer.StartAsync();
        // The response body is the number of a ClientValidStatus value.
        async Task<ClientValidStatus> CheckAsync(string name)
            => (ClientValidStatus)int.Parse(await server.Client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name)));

        // An empty name is Invalid, the admin is found with any casing, and an unknown user is
        // Invalid.
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync(""));
        Assert.Equal(ClientValidStatus.Valid, await CheckAsync("Admin@Example.com"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("nobody@example.com"));
        (await server.Client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        await server.Get<IUserService>().CreateUserAsync(new ManicTimeUser("invited@example.com", LockSecret: "lock"), CancellationToken.None);
        // An invited user who is still locked is Invalid.
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("invited@example.com"));
        var member = await CreateMemberClientAsync(server);
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync("ui-api/setup/checkUser?clientUsername=admin@example.com")).StatusCode);

        // Windows authentication checks the account against the domain, which only Windows has.
        await SetAsync(server, "authenticationType", "Windows");
        // Under Windows authentication a name without a domain part is Invalid, while a domain
        // name gets WrongPassword here.
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("no-domain"));
        Assert.Equal(ClientValidStatus.WrongPassword, await CheckAsync("DOMAIN\\user"));
    }

    [Fact]
    public async Task Start_OffWindows_NoActiveDirectoryAndNoWindowsUsers()
    {
        await using var server = await TestServer.StartAsync();
        // No directory API is registered, and the Windows user finder finds no one.
        Assert.False(server.Get<ILifetimeScope>().IsRegistered<IActiveDirectoryApi>());
        Assert.Null(server.Get<IWindowsUserFinder>().Find("ann"));
    }
}
