/*
 * Looks up Windows accounts on the local machine or its domain. Find and FindBySecurityId map a
 * name or SID to a WindowsUser whose details delegate is this class's GetUserDetailsAsync. That
 * method searches machine and then domain principal contexts on a pool thread. FindWinUserAsync
 * reads display name, mail, department and SID from a directory entry at a given path.
 */
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using ContextType = System.DirectoryServices.AccountManagement.ContextType;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    public WindowsUser Find(string username)
    {
        // A name without a backslash or '@' gets the machine's NetBIOS domain prepended. For
        // example, "alice" becomes "DOMAIN\alice", while "DOMAIN\alice" and "alice@domain" are
        // used unchanged.
        var userWithDomain = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        try
        {
            var ntAccount = new NTAccount(userWithDomain);
            // An account that does not exist makes Translate throw IdentityNotMappedException, a
            // SystemException, which leads to null.
            return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        // A malformed SID string throws from the SecurityIdentifier constructor. That exception is
        // not caught here.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // If the token is already cancelled, the task is cancelled without running the lookup.
        return Task.Run(() =>
        {
            try
            {
                // Machine accounts are searched before domain accounts, and the first result with
                // a name wins. Cancellation is checked around each blocking lookup. The resulting
                // OperationCanceledException is caught below, logged and turned into null.
                var order = new[] { ContextType.Machine, ContextType.Domain };
                foreach (var contextType in order)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var userDetails = GetUserDetails(securityIdentifier, contextType);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (userDetails?.Name != null)
                    {
                        return userDetails;
                    }
                }
            }
            catch (Exception e)
            {
                Shared.Logging.ApplicationLog.WriteError(e);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public Task<WinUser?> FindWinUserAsync(string url, CancellationToken cancellationToken)
    {
        // Binding to the directory blocks, so it runs off the calling thread. An entry that cannot
        // be bound is no user.
        return Task.Run(() =>
        {
            var entry = new System.DirectoryServices.DirectoryEntry(url);
            try
            {
                // Each attribute is read as its first value cast to string.
                string? Read(string name) => (string?)entry.Properties[name].Value;
                // The objectSid bytes are parsed from offset 0 into the textual SID form.
                var securityIdentifier = new SecurityIdentifier((byte[])entry.Properties["objectSid"].Value!, 0).ToString();
                // The entry passes to WinUser and is not disposed here on success.
                return new WinUser(Read("displayName"), Read("mail"), Read("department"), securityIdentifier, entry);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // The entry is disposed only on this failure path, because on success it belongs
                // to the returned WinUser.
                entry.Dispose();
                return null;
            }
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            // A fresh context is opened for each lookup and disposed when the method returns.
            using var principalContext = new PrincipalContext(contextType);
            var userPrincipal = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
            if (userPrincipal != null)
            {
                var displayName = userPrincipal.DisplayName ?? userPrincipal.Name; //.DisplayName has FullName override so Name displays actual display name. DirectoryEntry.Properties["DisplayName"] seems to always be empty.
                return new UserDetails(displayName, userPrincipal.EmailAddress);
            }
        }
        catch (Exception e)
        {
            Shared.Logging.ApplicationLog.WriteError(e);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // Maps the SID back to an account name. An unmapped SID gives null instead of
            // throwing.
            var translatedIdentityReference = identityReference.Translate(typeof(NTAccount));
            // Passing this class's GetUserDetailsAsync means the user's details come from the
            // machine-then-domain search.
            return new WindowsUser(identityReference.ToString(), translatedIdentityReference.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
