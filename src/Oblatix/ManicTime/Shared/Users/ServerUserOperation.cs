namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// An operation an admin can take on a user.
/// </summary>
public sealed record ServerUserOperation(string Name)
{
    public static readonly ServerUserOperation Delete = new(nameof(Delete));
    public static readonly ServerUserOperation Deactivate = new(nameof(Deactivate));
    public static readonly ServerUserOperation Lock = new(nameof(Lock));
    public static readonly ServerUserOperation Unlock = new(nameof(Unlock));
    public static readonly ServerUserOperation ResetPassword = new(nameof(ResetPassword));
    public static readonly ServerUserOperation ChangeEmail = new(nameof(ChangeEmail));
    public static readonly ServerUserOperation SetPrimaryTeam = new(nameof(SetPrimaryTeam));
    public static readonly ServerUserOperation Unarchive = new(nameof(Unarchive));

    public static IEnumerable<ServerUserOperation> NoOperations { get; } = [];
}

/// <summary>
/// Nobody deletes, deactivates or locks themselves; password, e-mail, lock and unlock operations
/// are for ManicTime users under ManicTime authentication; Unarchive is for an archived user while
/// the seat limit allows another user; a deleted user allows nothing.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
        {
            return operations;
        }

        var isSelf = user.UserId == currentUserId;
        var isManicTimeUser = user.UserType == "ManicTime" && authenticationType == "ManicTime";
        operations.Add(ServerUserOperation.SetPrimaryTeam);
        if (!isSelf)
        {
            operations.UnionWith([ServerUserOperation.Delete, ServerUserOperation.Deactivate]);
        }

        if (isManicTimeUser)
        {
            operations.UnionWith([ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail, ServerUserOperation.Unlock]);
            if (!isSelf)
            {
                operations.Add(ServerUserOperation.Lock);
            }
        }

        if (user.Archived && isUserCountBelowLicenseLimit)
        {
            operations.Add(ServerUserOperation.Unarchive);
        }

        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userAllowedOperationsBuilder.GetAllowedOperations(user);
}

public class OperationsBuilderContext
{
    public UsersAllowedOperationsBuilder usersOperationBuilder = null!;

    public IReadOnlySet<ServerUserOperation> GetUserOperations(ServerUser user) => usersOperationBuilder.GetAllowedOperations(user);
}
