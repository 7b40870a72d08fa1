using Autofac;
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

    public bool CanEditUsers => true;

    /// <summary>
    /// One lock instance is shared by every call on this service and is keyed per security
    /// identifier.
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
        TimeProvider timeProvider)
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
        // Resolved from the service provider instead of being injected as a constructor parameter.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Timeline data is deleted before the user row it belongs to.
        await _timelineService.DeleteByUserAsync(userId, cancellationToken);
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Clears tag-combination entries that still point at users who no longer exist.
        await _tagCombinationListDatabase.RemoveReferencesToMissingUsersAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            var winUser = await _windowsUserFinder.FindWinUserAsync(user.Url, cancellationToken);
            // Users not found in the directory are left unchanged.
            if (winUser is null)
            {
                continue;
            }

            var ignoreProperties = user.IgnoreProperties;
            // Fields listed in the user's ignore properties are passed as null so that directory
            // values do not overwrite them. An email longer than the allowed maximum is also
            // passed as null rather than truncated.
            await _userDatabase.UpdateUserDetailsFromActiveDirectoryAsync(user.Id,
                ignoreProperties.Contains("Name") ? null : winUser.FullName,
                (winUser.Email ?? "").Length > ServerUser.MaxEmailLength ? null : winUser.Email,
                ignoreProperties.Contains("PrimaryTeam") ? null : winUser.Department,
                winUser.UserSourceSecurityIdentifier,
                cancellationToken);
            // Disposed only on the update path; a failed update skips this call.
            winUser.Dispose();
        }
    }

    /// <summary>
    /// Update users display names in database if there are duplicates. Added for customers that have username like John Smith, and there are multiple John Smiths.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var windowsUsersPairs = await _userDatabase.GetAllWindowsUserNamesDisplayNamesAsync(cancellationToken);
        var allDisplayNamesGroupedByDisplayName = windowsUsersPairs.ToLookup(a => a.DisplayName);
        foreach (var userPairs in windowsUsersPairs)
        {
            // Only display names shared by more than one user are renamed. Empty or null names are
            // skipped because they are not meaningful duplicates.
            if (userPairs.DisplayName is not { Length: > 0 } || allDisplayNamesGroupedByDisplayName[userPairs.DisplayName].Count() <= 1)
            {
                continue;
            }

            // Cases:
            // 1) current display name belong to multiple users
            // 2) at least one display name is valid

            // Check if we even should update when there is only a single user present
            if (allDisplayNamesGroupedByDisplayName.Count <= 1)
            {
                continue;
            }

            // Clean up strings
            var cleanedUsername = _windowsUserFinder.CleanUsername(userPairs.Username);
            // If cleaning leaves an empty user name, the user keeps the shared display name.
            if (cleanedUsername is not { Length: > 0 })
            {
                continue;
            }

            // Update current user
            await _userDatabase.TryUpdatingDisplayName(cleanedUsername, null, userPairs.Id, cancellationToken);
        }
    }

    /// <summary>
    /// Goes straight to creation for each source. Existing users are still returned, because
    /// creation re-reads the database under the lock. Sources that end up with no user add nothing,
    /// so the result can be shorter than the input.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var users = new List<ServerUser>();
        foreach (var windowsUser in userSources)
        {
            users.AddRange((await TryCreatingMissingUserAsync(windowsUser, cancellationToken)).Users);
        }

        return users.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var localUser = await _userDatabase.GetAsync(userSource, cancellationToken);
        // Fast path without the lock for users that already exist.
        if (!localUser.IsNotCreated)
        {
            return new GetOrCreateUserResult(new[] { localUser });
        }

        return await TryCreatingMissingUserAsync(userSource, cancellationToken);
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        return await _userDatabase.GetAsync(userSource, cancellationToken);
    }

    private async Task<GetOrCreateUserResult> TryCreatingMissingUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // The lock is keyed by the source's security identifier, so concurrent sign-ins by the
        // same person are serialised while different people are created in parallel. It is taken
        // before the database re-check below, so the check and the creation happen as one step.
        using var locker = await _getOrCreateUserLock.LockAsync(userSource.UserSourceSecurityIdentifier, cancellationToken);
        // In multitenant SaaS mode no account is ever created here, and the caller gets an empty
        // user list rather than an error.
        if (_multitenancySettings.IsMultitenantSaas)
        {
            return new GetOrCreateUserResult(new ServerUser[] { });
        }

        // Checked again under the lock: a caller that waited on the lock finds the user another
        // caller has just created and returns it instead of inserting a duplicate.
        var createdUser = await _userDatabase.GetAsync(userSource, cancellationToken);
        if (!createdUser.IsNotCreated)
        {
            return new GetOrCreateUserResult(new[] { createdUser });
        }

        LicenseUsageWarning? usageWarning = null;
        // When user sources are locked, unknown sign-ins are refused by returning no users;
        // existing users were already returned above.
        if (_globalAppSettings.AreUserSourcesLocked)
        {
            return new GetOrCreateUserResult(new ServerUser[] { });
        }

        // The context scope stays open for every creation step below and is disposed when the
        // method returns.
        await using var scope = _userContextScopeFactory.CreateContextScope();
        using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user"))
        {
            var createdTime = _timeProvider.GetUtcNow();
            // The first user in the database becomes owner and admin, gets no primary team and no
            // default team, and takes its licence usage from its own creation date instead of from
            // a licence.
            var userIsTheFirstUserInTheWholeDatabase = await _userDatabase.IsFirstUserAsync(cancellationToken);
            var additionalUserLicenseFeatures = CreateAdditionalUserLicenseFeatures();

            // Create user
            var license = _licenseReader.Read()?.RuntimeLicenses.FirstOrDefault(a => additionalUserLicenseFeatures.All(b => a.Features.Contains(b, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))));
            var users = new List<ServerUser>(await _userDatabase.CreateUserAndDetailSubclassAsync(
                userSource.DisplayName is { Length: > 0 } displayName ? displayName : userSource.UserName,
                userSource.UserName,
                userSource.Email,
                userIsTheFirstUserInTheWholeDatabase ? null : userSource.PrimaryTeamString,
                userSource.UserSourceSecurityIdentifier,
                isOwner: userIsTheFirstUserInTheWholeDatabase,
                isAdmin: userIsTheFirstUserInTheWholeDatabase,
                userSource.UserSource,
                false,
                userIsTheFirstUserInTheWholeDatabase ? LicenseUsageBasedOnCreationDate.FromCreationDate(createdTime) : LicenseUsageBasedOnCreationDate.FromParent(license, createdTime),
                additionalUserLicenseFeatures,
                cancellationToken));
            // Any result other than exactly one created user is treated as failure, and no roles,
            // leave or diagnostics are assigned.
            if (users.Count != 1)
            {
                return new GetOrCreateUserResult(new ServerUser[] { });
            }

            var createdUserId = users[0].Id;
            var acceptableUsageDate = LicenseUsageCalculator.CalculateAcceptableLicenseDate(_licenseReader.Read()?.RuntimeLicenses, _timeProvider.GetUtcNow());

            using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user - Issue licence warning"))
            {
                // If the user was created for a license that lapsed until now. This means they are on their 31 days of trial
                if (createdTime < acceptableUsageDate)
                {
                    usageWarning = new LicenseUsageWarning
                    {
                        UserId = createdUserId,
                        UserName = userSource.UserName,
                        LicenseExpirationDate = acceptableUsageDate,
                        DateTillLicenseNeedsToBeRefreshed = DateTimeOffset.UtcNow.Add(LicenseValidityConsts.LicenseRevalidationPeriod),
                        DateTillLicenseIsInvalid = DateTimeOffset.UtcNow.Add(LicenseValidityConsts.LicenseGracePeriod)
                    };
                }
            }

            using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user - service roles"))
            {
                // Every new user is also a collector, and the first user is owner rather than
                // member.
                await _serverRoleDatabase.SetUserServerRolesAsync(createdUserId,
                    new[]
                    {
                        userIsTheFirstUserInTheWholeDatabase ? ServerRoleEnum.Owner : ServerRoleEnum.Member,
                        ServerRoleEnum.Collector
                    }, UserPrimaryTeam.FromUserSource(userSource), false, cancellationToken);
            }

            using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user - leave request types"))
            {
                // Leave request types and annual leave are only assigned when a default team is
                // found, so the first user and users with no default team start without them.
                var defaultTeamId = userIsTheFirstUserInTheWholeDatabase ? (int?)null : await _teamDatabase.GetDefaultTeamIdAsync(userSource, false, cancellationToken);
                if (defaultTeamId is { })
                {
                    await _leaveService.AssignActiveLeaveRequestTypesToUserAsync(_leaveTypeDatabase, createdUserId, defaultTeamId.Value, cancellationToken);
                    await _annualLeaveDatabase.AssignAnnualLeaveToUserWithDefaultValuesAsync(createdUserId, defaultTeamId.Value, cancellationToken);
                }
            }

            using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user - diagnostics settings"))
            {
                var userSettings = await _userDatabase.GetPersonalDashboardSettingsAsync(createdUserId, cancellationToken);
                if (userSettings is { })
                {
                    await _screenshotsDiagnosticsService.AssignForUserAsync(userSettings.User);
                }
            }

            using (CodeInstrumentation($"Oblatix.ManicTime.Server.Users.UserService({userSource.UserSource}).GetOrCreateUserAsync Create user - assignment updater"))
            {
                // Runs last, after roles and team data exist, for this single user from the
                // current time.
                await _assignmentUpdaterFactory.Create().InitializeAsync([createdUserId], _timeProvider.GetUtcNow(), true, cancellationToken);
            }

            return new GetOrCreateUserResult(users, usageWarning);
        }
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        // The owner is preferred and an admin is used when there is no owner. Only the user name,
        // security identifier and primary team of the given source are carried over.
        var ownerOrAdmin = await _userDatabase.GetOrNullAsync(ServerRoleEnum.Owner, cancellationToken) ?? await _userDatabase.GetOrNullAsync(ServerRoleEnum.Admin, cancellationToken);
        var result = (await GetOrCreateUserAsync(new WindowsUserSource(ownerOrAdmin, manicTimeUser.UserName, manicTimeUser.UserSourceSecurityIdentifier, manicTimeUser.PrimaryTeamString), cancellationToken)).Users;
        // Throws when creation returned no user, for example in SaaS mode or when user sources are
        // locked.
        return result[0];
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // The user is looked up first, and the returned state is read back afterwards so that it
        // reflects the unlock.
        await _userDatabase.UnlockAsync(await _userDatabase.GetOrNullAsync(user, cancellationToken), cancellationToken);

        return await GetAsync(user, cancellationToken);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Same pattern as unlocking: look up, lock, then read back the updated user.
        await _userDatabase.LockAsync(await _userDatabase.GetOrNullAsync(user, cancellationToken), cancellationToken);
        return await GetAsync(user, cancellationToken);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var user = await _userDatabase.GetAsync(userId, cancellationToken);
        await _userDatabase.SetPrimaryTeamIdAsync(user.Id, primaryTeamId, cancellationToken);
        // Roles that depend on the primary team are recalculated after the team is stored, so they
        // see the new value.
        await _serverRoleDatabase.RecalculatePrimaryTeamRolesAsync(user.Id, cancellationToken);

        return await GetAsync(user, cancellationToken);
    }
}
