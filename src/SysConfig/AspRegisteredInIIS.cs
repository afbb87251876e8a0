/*
 * Reads the ASP.NET root version recorded in the local machine's 64-bit registry view and reports
 * whether a four-part version is present. Check returns null when it is, and otherwise a message
 * telling the user to run aspnet_regiis. Any exception, including a non-numeric version part,
 * becomes an error string instead. Whether the version is an accepted one only decides a console
 * warning, not the return value.
 */
using Microsoft.Win32;
using System;

namespace PelvoDex.SysConfig
{
    class AspRegisteredInIIS
    {
        public string Check()
        {
            try
            {
                string aspNetRootVer = null;
                // Opens the local machine's hive in its 64-bit view.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (key != null)
                    {
                        // ReadSubTree opens the key for reading only; a missing key gives null,
                        // which leaves aspNetRootVer null and leads to the aspnet_regiis message.
                        using (RegistryKey aspNetKey = key.OpenSubKey("SOFTWARE\\Microsoft\\ASP.NET", RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            object val = aspNetKey != null ? aspNetKey.GetValue("RootVer") : null;
                            if (val != null)
                            {
                                aspNetRootVer = val.ToString();
                            }
                        }
                    }
                }

                bool exactVersionRegistered = false;
                if (aspNetRootVer != null)
                {
                    Console.WriteLine("Registered ASP.NET version: " + aspNetRootVer);
                    string[] arr = aspNetRootVer.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    bool versionIsOk = false;

                    // Only the part count decides the result: "1.1.4322.0" has four parts, so null
                    // is still returned even though the warning below prints.
                    if (arr.Length == 4)
                    {
                        exactVersionRegistered = true;
                        int aspNetMajorVer = int.Parse(arr[0]);
                        int aspNetMinorVer = int.Parse(arr[1]);
                        int aspNetBuild = int.Parse(arr[2]);
                        // && binds tighter than ||, so 2.0.50727 must match exactly, while any
                        // major version of 4 or above passes whatever its minor and build;
                        // "4.0.30319.0" passes through the second branch.
                        if (aspNetMajorVer == 2 && aspNetMinorVer == 0 && aspNetBuild == 50727 || aspNetMajorVer >= 4)
                        {
                            versionIsOk = true;
                        }
                    }

                    if (!versionIsOk)
                    {
                        Console.WriteLine("ASP.NET is registered with IIS, but the ASP.NET version differ from the expected one.");
                    }
                }

                if (exactVersionRegistered)
                {
                    return null;
                }
                else
                {
                    return @"Please run ""aspnet_regiis -i"" command from this directory: ""%windir%\Microsoft.NET\Framework\v2.0.50727\"" or ""%windir%\Microsoft.NET\Framework\v4.0.30319\"".";
                }
            }
            catch (Exception exc)
            {
                return "Error occurred during the checking whether ASP.NET is registered with IIS: " + exc.Message;
            }
        }
    }
}
