/*
 * Impersonates a logon built from a user name and password on the calling thread until Dispose
 * reverts it. The constructor splits an optional domain prefix off the name and copies the
 * password into unmanaged memory only for the LogonUser call. It then starts impersonation with
 * the token it receives. Dispose undoes that impersonation and then closes the token.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace MusicShareClient.Helper
{
    /// <summary>
    /// Uses the given credentials for network access from this thread until disposed. A user
    /// name may be given as DOMAIN\user.
    /// </summary>
    public class LoginContext : IDisposable
    {
        /// <summary>
        /// With a new-credentials logon, the token keeps the current user for local access and
        /// presents the given credentials only on outbound network connections, so the account need
        /// not exist on this machine; this logon type needs the WINNT50 provider.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private readonly IntPtr _token;
        private readonly WindowsImpersonationContext _impersonation;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public LoginContext(string username, SecureString password)
        {
            string domain = null;
            // A name with no backslash keeps a null domain; a name with two or more backslashes,
            // such as a\b\c, gives three or more parts and is passed whole as the user name.
            var parts = username.Split('\\');
            if (parts.Length == 2)
            {
                domain = parts[0];
                username = parts[1];
            }
            var passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                if (!LogonUser(username, domain, passwordPtr, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // The unmanaged copy of the password is zeroed and freed whether LogonUser
                // succeeded or threw.
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }
            _impersonation = WindowsIdentity.Impersonate(_token);
        }

        public void Dispose()
        {
            _impersonation.Undo();
            CloseHandle(_token);
        }
    }
}
