/*
 * Switches the current thread to another Windows account for the lifetime of an instance. The
 * constructor logs the user on, duplicates the token at impersonation level and starts
 * impersonating with it, and Dispose undoes that. Construction throws Win32Exception when any
 * native step fails, so a successfully built instance holds an active impersonation context.
 * Wrapping it in a using block makes the undo run even when the guarded work throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelvoDex.SysConfig
{
    public class Impersonator : IDisposable
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(String lpszUserName,
            String lpszDomain,
            String lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken,
            int impersonationLevel,
            ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// Logon type 9 keeps the current identity locally and applies the given credentials only
        /// to outbound network access, such as UNC shares.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        bool logoutOnDispose = true;

        private WindowsImpersonationContext impersonationContext;

        public Impersonator(string userName, string domainName, string password)
        {
            ImpersonateValidUser(userName, domainName, password, false);
        }
        public Impersonator(string userName, string domainName, string password, bool useUNC)
        {
            ImpersonateValidUser(userName, domainName, password, useUNC);
        }

        public void Dispose()
        {
            UndoImpersonation();
        }

        private bool IsAlreadyImpersonated(string userName, string domain)
        {
            string currentUserName = WindowsIdentity.GetCurrent().Name.Split(new char[] { '\\' })[1].ToLower();
            string providedUserName = userName.ToLower();
            return currentUserName == providedUserName;
        }

        private void ImpersonateValidUser(String userName, String domain, String password, bool useUNC)
        {
            if (password == null)
                password = String.Empty;

            int logonType = useUNC ? LOGON32_LOGON_NEW_CREDENTIALS : LOGON32_LOGON_INTERACTIVE;
            WindowsIdentity tempWindowsIdentity = null;
            IntPtr token = IntPtr.Zero;
            IntPtr duplicatedToken = IntPtr.Zero;
            // Only interactive logons first drop any existing impersonation with RevertToSelf, so
            // the logon runs under the process identity. The || short-circuits, so the UNC path
            // never calls RevertToSelf.
            bool revertIsNeeded = !useUNC;

            try
            {
                bool canContinue = (!revertIsNeeded || RevertToSelf());

                if (canContinue)
                {
                    if (LogonUser(userName, domain, password, logonType, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
                    {
                        // Level 2 is SecurityImpersonation, which lets the duplicate serve as the
                        // thread's impersonation token.
                        if (DuplicateToken(token, 2, ref duplicatedToken) != 0)
                        {
                            tempWindowsIdentity = new WindowsIdentity(duplicatedToken);
                            impersonationContext = tempWindowsIdentity.Impersonate();
                            return;
                        }
                        else
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    else
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                else
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                // Both raw handles are closed on every path, whether the method returns or throws,
                // so a failed logon or duplication leaves no handle open.
                if (token != IntPtr.Zero)
                    CloseHandle(token);
                if (duplicatedToken != IntPtr.Zero)
                    CloseHandle(duplicatedToken);
            }
        }

        private void UndoImpersonation()
        {
            // The null check makes Dispose do nothing when no context was stored. Undo returns the
            // thread to the identity it had before Impersonate.
            if (logoutOnDispose && impersonationContext != null)
            {
                impersonationContext.Undo();
            }
        }
    }
}
