/*
 * Keeps the dependencies the user service needs and runs three user operations against the user
 * database. Deleting a user removes that user's timelines first and then the user record. On
 * Windows, one method copies name, email, department and security identifier from a directory
 * lookup into each user's stored details. Another method finds Windows users whose display names
 * are shared by several users and asks the database to rename each one from a cleaned form of its
 * username. The constructor chains to the other constructor, which takes the repository, audit log
 * producer and user settings monitor.
 */
using Autofac;
using Oblatix.ManicTime.Server.Configuration.Internal.FileBased.ManicTime.Users;
using Oblatix.ManicTime.Server.Database.Users;
using Oblatix.ManicTime.Server.Logging.Audit;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Fixed at true, so callers checking this property always see editing of users as allowed.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// One keyed asynchronous lock is created per service instance and shared by every caller of
    /// that instance.
    /// </summary>
    readonly AsyncLockWithKey _getOrCreateUserLock = new (true);
    private readonly LicenseStatusProvider _licenseReader;

    public UserService(IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider,
        IUserRepository repository,
        IAuditLogProducer auditLogProducer,
        IOptionsMonitor<UserSettings> userSettingsMonitor) : this(repository, auditLogProducer, userSettingsMonitor)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // This is resolved from the service provider rather than taken as a constructor parameter;
        // GetRequiredService throws when LicenseStatusProvider is not registered.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Timelines are deleted before the user record, so if this call throws, the user row is
        // left in place.
        await _timelineService.DeleteByUserAsync(userId, cancellationToken);
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    /// <summary>
    /// The attribute makes the platform analyzer warn when this method is called from code not
    /// limited to Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            // The found user is disposed at the end of each iteration; a null result means no
            // match, and that user is skipped with nothing written.
            using var winUser = await _windowsUserFinder.FindWinUserAsync(user.Url, cancellationToken);
            if (winUser is null)
            {
                continue;
            }

            // Listed ignore entries replace the matching value with null: "Name" suppresses the
            // full name and "PrimaryTeam" suppresses the department, while the security identifier
            // is always passed.
            var ignoreProperties = user.IgnoreProperties;
            // A null email is measured as an empty string, so it is passed on as null. An email
            // longer than ServerUser.MaxEmailLength is also sent as null; for example, with a
            // limit of 50, a 60-character address would be dropped.
            await _userDatabase.UpdateUserDetailsFromActiveDirectoryAsync(user.Id,
                ignoreProperties.Contains("Name") ? null : winUser.FullName,
                (winUser.Email ?? "").Length > ServerUser.MaxEmailLength ? null : winUser.Email,
                ignoreProperties.Contains("PrimaryTeam") ? null : winUser.Department,
                winUser.UserSourceSecurityIdentifier,
                cancellationToken);
        }
    }

    /// <summary>
    /// Update users display names in database if there are duplicates. Added for customers that have username like John Smith, and there are multiple John Smiths.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var windowsUsers = await _userDatabase.GetAllWindowsUserNamesDisplayNamesAsync(cancellationToken);
        // The lookup is built once, before any rename, so renames made inside the loop never
        // change which names count as duplicates. Grouping uses exact string equality.
        var allDisplayNamesGroupedByDisplayName = windowsUsers.ToLookup(a => a.DisplayName);
        foreach (var windowsUser in windowsUsers)
        {
            // Null or empty names and names held by only one user are skipped. Given "John Smith",
            // "John Smith" and "Ann Lee", both John Smith entries go on, and Ann Lee is skipped.
            if (windowsUser.DisplayName is not { Length: > 0 } || allDisplayNamesGroupedByDisplayName[windowsUser.DisplayName].Count() <= 1)
            {
                continue;
            }

            // Cases:
            // 1) current display name belong to multiple users
            // 2) at least one display name is valid

            // Check if we even should update when there is only a single user present
            if (windowsUsers.Length <= 1)
            {
                continue;
            }

            // Clean up strings
            var cleanedUsername = _windowsUserFinder.CleanUsername(windowsUser.Username);
            // When cleaning leaves nothing usable, the user is skipped rather than given an empty
            // display name.
            if (cleanedUsername is not { Length: > 0 })
            {
                continue;
            }

            // Update current user
            await _userDatabase.TryUpdatingDisplayName(cleanedUsername, null, windowsUser.Id, cancellationToken);
        }
    }

}
