/*
 * Starts the server. It builds an Autofac root container from configuration, hosts the ASP.NET
 * Core app in a child scope of it, seeds a first owner account when the user store is empty, then
 * runs. Build wires up the data-protection key, authentication, authorization, telemetry and a
 * middleware that turns known exceptions into JSON error responses. BuildContainer must finish
 * first, because both the web host's service provider factory and the shared logging come from it.
 * HexDecoder turns the configured key and IV hex strings into bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Logging.Audit;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

var app = Program.Build(args);
// Seeding runs after Build but before RunAsync, so it uses the built services before the hosted
// StartupServicesHostedService starts.
await Program.SeedFirstUserAsync(app.Services, app.Configuration);
await app.RunAsync();

public partial class Program
{
    /// <summary>
    /// The root container holds the program's services; the web host runs in a child scope of it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        // The sign-in is not the default for authenticating every request: [Authorize] and the UI
        // request middleware ask for it through the default policy.
        AppContext.SetSwitch("Microsoft.AspNetCore.Authentication.SuppressAutoDefaultScheme", true);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });
        // Both values must be present; if either is missing, neither SetKey nor SetIv is called.
        if (builder.Configuration["DataProtection:Key"] is { } key && builder.Configuration["DataProtection:Iv"] is { } iv)
        {
            XmlEncryptionHelper.SetKey(HexDecoder.Decode(key));
            XmlEncryptionHelper.SetIv(HexDecoder.Decode(iv));
        }

        var container = BuildContainer(builder.Configuration);
        // The web host resolves from a child lifetime scope of this container, so the singletons
        // registered in BuildContainer are the same instances the web host sees.
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
        // The root container's logging providers serve the web host too.
        builder.Logging.ClearProviders();
        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddAuthentication(o => o.DefaultChallengeScheme = ManicTimeAuthenticationModule.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationModule.BasicAuthenticationHandler>(ManicTimeAuthenticationModule.SchemeName, null);
        builder.Services.AddAuthorization(o => o.DefaultPolicy = new AuthorizationPolicyBuilder(ManicTimeAuthenticationModule.SchemeName).RequireAuthenticatedUser().Build());
        builder.Services.AddApplicationInsightsTelemetry(o => o.EnableAdaptiveSampling = false);
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsights:Sampling"));
        builder.Services.AddDataProtectionKeyStore(container);
        builder.Services.AddHostedService<StartupServicesHostedService>();

        var app = builder.Build();
        // This middleware is added first so it wraps every later middleware and controller. A
        // mapped exception becomes its status code with a JSON body holding error set to the
        // message, so a NotFoundException gives 404.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (StatusCodeOf(e) is { } statusCode && !context.Response.HasStarted)
            {
                // If the response has already started, or StatusCodeOf returns null, the filter is
                // false and the exception propagates unchanged.
                context.Response.StatusCode = statusCode;
                await context.Response.WriteAsJsonAsync(new { error = e.Message });
            }
        });
        // Routing comes before authorization so the selected endpoint's authorization metadata is
        // known; UseUi sits between authentication and authorization.
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.MapControllers();
        app.ConfigureAppInsights();
        return app;
    }

    public static IContainer BuildContainer(IConfiguration configuration)
    {
        // With no DataDir setting, GlobalAppSettings is given the relative path "data".
        var globalAppSettings = new GlobalAppSettings(configuration["DataDir"] ?? "data");
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddConfiguration(configuration.GetSection("Logging")).AddConsole());
        services.AddOptions();

        var builder = new ContainerBuilder();
        // Populate copies the logging and options registrations into Autofac, so the root
        // container supplies the ILoggerFactory used at the end of this method.
        builder.Populate(services);
        builder.RegisterInstance(globalAppSettings);
        // This is registered as a delegate with Autofac's default per-dependency lifetime, so each
        // resolution calls GetSnapshot again rather than sharing one snapshot.
        builder.Register(_ => globalAppSettings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(TimeProvider.System);
        // SingleInstance with two As clauses gives one UserDatabase object behind both interfaces;
        // the same holds for TeamDatabase and TimelineService with their services.
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().As<IUserRepository>().SingleInstance();
        builder.RegisterType<TeamDatabase>().AsSelf().As<IObservable<TeamSaved>>().SingleInstance();
        builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<AuditLogProducer>().As<IAuditLogProducer>().SingleInstance();
        builder.RegisterType<RefusingEntitlementLookup>().As<IEntitlementLookup>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        // The provider is picked once, from the settings snapshot taken while the container is
        // built; a later multitenancy change does not switch it.
        builder.RegisterType(globalAppSettings.GetSnapshot().MultitenancyEnabled() ? typeof(CloudWebCatApiKeyProvider) : typeof(InternalWebCatApiKeyProvider))
            .As<IWebCatApiKeyProvider>().SingleInstance();
        foreach (var type in new[]
                 {
                     typeof(ServerRoleDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase), typeof(NotificationService),
                     typeof(TagCombinationListDatabase), typeof(ScreenshotsDiagnosticsService), typeof(AssignmentUpdaterFactory), typeof(VisibleUsersChecker),
                     typeof(TeamMembersChecker), typeof(LicenseStatusProvider), typeof(LicenseWriter), typeof(DocumentDatabase), typeof(DocumentVersionTokenProvider),
                     typeof(FileXmlRepository), typeof(ServerTagTimelineService), typeof(TagImportService), typeof(TimelineLockService), typeof(RequestTypeCache)
                 })
        {
            // These types are registered only as themselves, so consumers must ask for the
            // concrete class.
            builder.RegisterType(type).SingleInstance();
        }

        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();

        var container = builder.Build();
        // This runs after Build because it needs the logger factory resolved from the finished
        // container.
        ApplicationLog.Initialize(container.Resolve<ILoggerFactory>());
        return container;
    }

    /// <summary>
    /// With an empty user store and Admin:Username and Admin:Password set, that ManicTime user is
    /// invited, unlocked with the password and made the Owner.
    /// </summary>
    public static async Task SeedFirstUserAsync(IServiceProvider services, IConfiguration configuration)
    {
        var userDatabase = services.GetRequiredService<IUserDatabase>();
        // Deleted users are counted too, so a store that holds only deleted users is not seeded; a
        // missing username or password also skips seeding.
        if (configuration["Admin:Username"] is not { } username || configuration["Admin:Password"] is not { } password ||
            (await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, CancellationToken.None)).Length > 0)
        {
            return;
        }

        var userService = services.GetRequiredService<IUserService>();
        var tokenGenerator = services.GetRequiredService<TokenGenerator>();
        // The same lock secret is given to both creation and unlocking, while the token and cookie
        // secret are fresh values.
        var lockSecret = tokenGenerator.Generate();
        var user = await userService.CreateUserAsync(new ManicTimeUser(username, username, LockSecret: lockSecret), CancellationToken.None);
        await userService.UnlockUserAsync(new ManicTimeUser(username, Password: password, Token: tokenGenerator.Generate(),
            CookieSecret: tokenGenerator.Generate(), LockSecret: lockSecret), CancellationToken.None);
        // The role list given holds only Owner.
        await services.GetRequiredService<ServerRoleDatabase>().SetUserServerRolesAsync(user.UserId, [ServerRoleEnum.Owner], CancellationToken.None);
    }

    /// <summary>
    /// Unlisted exception types yield null, which leaves them to the host's default handling.
    /// </summary>
    private static int? StatusCodeOf(Exception exception) => exception switch
    {
        NotFoundException => StatusCodes.Status404NotFound,
        OperationValidationException => StatusCodes.Status400BadRequest,
        UnauthorizedAccessException => StatusCodes.Status403Forbidden,
        _ => null
    };
}

internal static class HexDecoder
{
    /// <summary>
    /// Maps each upper-case hex digit to its value, so 'C' maps to 12.
    /// </summary>
    private static readonly Dictionary<char, byte> HexDictionary =
        "0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i })
            .ToDictionary(c => c.Char, c => c.Value);
    
    public static byte[] Decode(string hex)
    {
        if (hex == null) return null;

        // The length is halved with integer division, so an odd trailing character is ignored:
        // "ABC" yields one byte, 0xAB.
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length * 2; i+=2)
        {
            // The high digit is shifted four bits, then OR'd with the low digit: "1F" gives
            // (1<<4)|15 = 31.
            bytes[i / 2] = (byte)((HexCharToByte(hex[i]) << 4) | HexCharToByte(hex[i + 1]));
        }

        return bytes;
    }
    
    private static byte HexCharToByte(char hex)
    {
        // Upper-casing lets lower-case digits match; any other character throws ArgumentException.
        if (!HexDictionary.TryGetValue(char.ToUpper(hex), out var value))
        {
            throw new ArgumentException($"'{hex}' is not a valid hexademical number.", nameof(hex));
        }

        return value;
    }
}
