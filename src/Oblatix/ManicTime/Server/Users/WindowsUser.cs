/*
 * Represents a Windows account as a user source, keyed by the string form of its security id.
 * Create builds one from a WindowsIdentity. GetUserDetailsAsync calls an optional delegate with
 * the security id under a timeout and turns any failure or missing delegate into null.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser:IUserSource
    {
        /// <summary>
        /// Optional. When null, GetUserDetailsAsync always returns null.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;
        public string UserType => "Windows";
        public string UserKey { get; }
        public string Username { get; }

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        /// <summary>
        /// Rejects a null identity and one without a user SID, such as an anonymous identity.
        /// UserKey becomes the SID string and Username the identity's name.
        /// </summary>
        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }

            if (windowsIdentity.User == null)
            {
                throw new ArgumentException($"Cannot create anonymous windows user.", nameof(windowsIdentity));
            }

            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                // The linked source cancels on the caller's token or once the timeout passes. With
                // a 30-second timeout, the delegate is cancelled at 30 seconds even if the caller
                // never cancels.
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedTokenSource.CancelAfter(timeout);
                if (_getUserDetailsBySidAsync != null)
                {
                    var details =
                        await _getUserDetailsBySidAsync(UserKey, linkedTokenSource.Token);
                    if (details != null)
                    {
                        return details;
                    }
                }
            }
            catch (Exception e)
            {
                Shared.Logging.ApplicationLog.WriteError(e);
            }

            return null;
        }
    }
}
