/*
 * Makes sure a local account's profile exists by logging the account on and loading its profile,
 * which Windows creates on first load, then unloading it again. CreateUserProfileIfMissing chains
 * the three helpers: the logon token feeds LoadUserProfile, and the filled-in PROFILEINFO supplies
 * the handle for UnloadUserProfile. It returns null on success and otherwise a message with the
 * last Win32 error or the exception text.
 */
using System;
using System.Runtime.InteropServices;

namespace PelvoDex.SysConfig
{
    /// <summary>
    /// Sequential layout mirrors the native profile structure field by field; the strings are
    /// marshalled as LPTStr to match the CharSet.Auto imports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PROFILEINFO
    {
        /// <summary>
        /// Must hold the marshalled size of the struct before the call; CallLoadUserProfile sets it
        /// with Marshal.SizeOf.
        /// </summary>
        public int dwSize;
        public int dwFlags;
        [MarshalAs(UnmanagedType.LPTStr)] public String lpUserName;
        [MarshalAs(UnmanagedType.LPTStr)] public String lpProfilePath;
        [MarshalAs(UnmanagedType.LPTStr)] public String lpDefaultPath;
        [MarshalAs(UnmanagedType.LPTStr)] public String lpServerName;
        [MarshalAs(UnmanagedType.LPTStr)] public String lpPolicyPath;
        /// <summary>
        /// Output field: LoadUserProfile writes the handle of the loaded profile here, and
        /// UnloadUserProfile needs it later.
        /// </summary>
        public IntPtr hProfile;
    }

    class UserProfileUtil
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LoadUserProfile(IntPtr hToken, ref PROFILEINFO lpProfileInfo);

        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

        public string CreateUserProfileIfMissing(string userName, string password)
        {
            try
            {
                IntPtr phToken;

                IntPtr? phTokenOrNull = CallLogonUser(userName, password);
                if (phTokenOrNull != null)
                {
                    phToken = (IntPtr)phTokenOrNull;

                    PROFILEINFO? piOrNull = CallLoadUserProfile(userName, phToken);
                    if (piOrNull != null)
                    {
                        PROFILEINFO pi = (PROFILEINFO)piOrNull;
                        // The unload result is not checked; success is judged on the load alone.
                        CallUnloadUserProfile(phToken, pi);
                        return null;
                    }
                    else
                    {
                        // Read straight after the failed native call, before any other native call
                        // can overwrite it; the uint cast prints the code as an unsigned number.
                        uint errorCode = (uint)Marshal.GetLastWin32Error();
                        return string.Format("CreateUserProfile: LoadUserProfile returned null. Last error: {0}", errorCode);
                    }
                }
                else
                {
                    uint errorCode = (uint)Marshal.GetLastWin32Error();
                    return string.Format("CreateUserProfile: LogonUser returned null. Last error: {0}", errorCode);
                }
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
        }

        private IntPtr? CallLogonUser(string userName, string password)
        {
            IntPtr phToken;
            // "." names the local machine; logon type 3 is a network logon and provider 0 is the
            // default provider.
            if (LogonUser(userName, ".", password, 3, 0, out phToken))
            {
                return phToken;
            }
            return null;
        }

        private PROFILEINFO? CallLoadUserProfile(string userName, IntPtr phToken)
        {
            PROFILEINFO pi = new PROFILEINFO();
            pi.dwSize = Marshal.SizeOf(typeof(PROFILEINFO));
            pi.lpUserName = userName;
            // Flag 1 is PI_NOUI, so loading the profile shows no user interface.
            pi.dwFlags = 1;
            if (LoadUserProfile(phToken, ref pi))
            {
                // Because pi is passed by ref, the returned copy carries the hProfile the native
                // call filled in.
                return pi;
            }
            return null;
        }

        private bool CallUnloadUserProfile(IntPtr phToken, PROFILEINFO pi)
        {
            return UnloadUserProfile(phToken, pi.hProfile);
        }
    }
}
