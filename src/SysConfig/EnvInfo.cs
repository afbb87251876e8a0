using System;
using Microsoft.Win32;

namespace PelvoDex.SysConfig
{
    /// <summary>
    /// The Windows version, read from the registry key SOFTWARE\Microsoft\Windows NT\CurrentVersion.
    /// </summary>
    class EnvInfo
    {
        private const string currentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public enum OSVersion
        {
            Unknown,
            Win95,
            Win98,
            WinME,
            WinNT351,
            WinNT4,
            Win2000,
            WinXP,
            Win2003,
            WinXPx64,
            WinCE,
            Vista,
            Win7,
            Win2008,
            Win2008R2,
            Win8,
            Win8_1,
            Win10,
            Win2012,
            Win2012R2,
            Win2016,
            Win2019
        }

        public class OSVersionInfo
        {
            public OSVersion OSVersion { get; protected set; }
        }

        /// <summary>
        /// Detects the version from the version numbers, the build and whether the system is a
        /// client or a server; Unknown where the values are absent.
        /// </summary>
        public class OperatingSystemVersion : OSVersionInfo
        {
            public OperatingSystemVersion()
            {
                OSVersion = Detect();
            }

            private static OSVersion Detect()
            {
                // Windows 10 and later still report CurrentVersion 6.3; only they have the
                // CurrentMajorVersionNumber value.
                object major = GetValue("CurrentMajorVersionNumber");
                object minor = GetValue("CurrentMinorVersionNumber");
                string version = major != null && minor != null ? major + "." + minor : (string)GetValue("CurrentVersion");
                int build;
                int.TryParse((string)GetValue("CurrentBuildNumber"), out build);
                bool isServer = ((string)(GetValue("InstallationType") ?? GetValue("ProductName")) ?? "").Contains("Server");

                switch (version)
                {
                    case "10.0":
                        // Windows Server 2019 is build 17763; earlier server builds, including the
                        // semi-annual releases such as version 1709, are Windows Server 2016.
                        return isServer ? (build >= 17763 ? OSVersion.Win2019 : OSVersion.Win2016) : OSVersion.Win10;
                    case "6.3":
                        return isServer ? OSVersion.Win2012R2 : OSVersion.Win8_1;
                    case "6.2":
                        return isServer ? OSVersion.Win2012 : OSVersion.Win8;
                    case "6.1":
                        return isServer ? OSVersion.Win2008R2 : OSVersion.Win7;
                    case "6.0":
                        return isServer ? OSVersion.Win2008 : OSVersion.Vista;
                    case "5.2":
                        return isServer ? OSVersion.Win2003 : OSVersion.WinXPx64;
                    case "5.1":
                        return OSVersion.WinXP;
                    case "5.0":
                        return OSVersion.Win2000;
                    case "4.0":
                        return OSVersion.WinNT4;
                    case "3.51":
                        return OSVersion.WinNT351;
                    default:
                        return OSVersion.Unknown;
                }
            }
        }

        public class EnvInfoUtil
        {
            /// <summary>
            /// The ReleaseId, such as 1709; null when absent.
            /// </summary>
            public static int? DetectWindowsReleaseId()
            {
                int releaseId;
                return int.TryParse((string)GetValue("ReleaseId"), out releaseId) ? releaseId : (int?)null;
            }
        }

        private static object GetValue(string valueName)
        {
            return AppPoolHelper.GetRegistryValue(RegistryHive.LocalMachine, currentVersionKey, valueName);
        }
    }
}
