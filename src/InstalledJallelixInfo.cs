/*
 * Locates an existing install of the web application through the Windows Installer registry data
 * and models the two version formats the installer works with. Find walks each subkey under
 * Installer\UserData and asks JallelixVersion.GetJallelixVersion for a matching product there. It
 * then searches that subkey's Components for the product's Login.aspx path, whose folder becomes
 * the install folder; failing that, it reads a fixed InstallProperties key directly.
 * InstallerVersion parses the installer's own four-part version and writes it into that registry
 * data. JallelixVersion parses the installed three-part DisplayVersion so IsNewerThan can compare
 * the two.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;

namespace PelvoDex
{
    // You create an InstalledJallelixInfo object and it tries to determine where JALLELIX is installed on the
    // machine. If the object is not null, you can retrieve the JALLELIX folder path and version information
    // from it.
    internal class InstalledJallelixInfo
    {
        public string jallelixFolderPath { get; private set; }
        /// <summary>
        /// Carries the open, writable InstallProperties key that UpdateRegistry later writes
        /// through.
        /// </summary>
        public JallelixVersion jallelixVersion { get; private set; }

        private InstalledJallelixInfo(string jallelixFolderPath, JallelixVersion jallelixVersion)
        {
            this.jallelixFolderPath = jallelixFolderPath;
            this.jallelixVersion = jallelixVersion;
        }

        /// <summary>
        /// Returns null when nothing is found. The first UserData subkey whose product matches and
        /// whose Login.aspx exists on disk wins. A matching product without a registered or
        /// existing Login.aspx moves the search on to the next subkey.
        /// </summary>
        public static InstalledJallelixInfo Find()
        {
            RegistryKey regUserOrMachine, regS;

            // Opened read-only, because only the nested InstallProperties key needs writing; a
            // missing key skips straight to the fallback below.
            RegistryKey regUserInstaller = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", false);
            if (regUserInstaller != null)
            {
                foreach (string userOrMachineString in regUserInstaller.GetSubKeyNames())
                {
                    regUserOrMachine = regUserInstaller.OpenSubKey(userOrMachineString, false);

                    if (regUserOrMachine != null)
                    {
                        string guidMsi;
                        JallelixVersion jallelixVersion = JallelixVersion.GetJallelixVersion(regUserOrMachine, out guidMsi);
                        if (jallelixVersion != null)
                        {
                            string loginFilepath = GetLoginFilePath(regUserOrMachine, guidMsi);
                            if (string.IsNullOrEmpty(loginFilepath) == false)
                            {
                                if (File.Exists(loginFilepath) == true)
                                {
                                    string loginfilename = "Login.aspx";
                                    // Removes the last 10 characters, the length of "Login.aspx",
                                    // to keep the folder with its trailing backslash, e.g.
                                    // "C:\inetpub\wwwroot\app\Login.aspx" becomes
                                    // "C:\inetpub\wwwroot\app\". Because GetLoginFilePath matches
                                    // case-insensitively, only the name's length matters here.
                                    string jallelixFolderPath = loginFilepath.Substring(0, loginFilepath.Length - loginfilename.Length);

                                    return new InstalledJallelixInfo(jallelixFolderPath, jallelixVersion);
                                }
                            }
                        }
                    }
                }
            }

            // If nothing's already installed -- see if there's an empty JALLELIX directory that was left over from an
            // installation attempt with nothing on it... we can install.

            regS = Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\E136A2EFAD04A6B4AB3D473E0DD174E1\\InstallProperties",
                true);
            // Opened writable because the key is kept inside the returned version. Both values
            // must be non-empty, and ProductDirectory is returned as written, without checking
            // that the folder exists. A DisplayVersion that is not three dot-separated integers
            // makes the constructor throw out of Find, whereas GetJallelixVersion skips such
            // entries.
            if (regS != null)
            {
                string productDirectory = (regS.GetValue("ProductDirectory") ?? "").ToString();
                string displayVersion = (regS.GetValue("DisplayVersion") ?? "").ToString();

                if ((string.IsNullOrEmpty(productDirectory) == false) &&
                    (string.IsNullOrEmpty(displayVersion) == false))
                {
                    JallelixVersion jallelixVersion = new JallelixVersion(displayVersion, regS);

                    return new InstalledJallelixInfo(productDirectory, jallelixVersion);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the value named by the product's subkey name from every component subkey and
        /// returns the first path ending in \login.aspx in any letter case; null when the
        /// Components key is missing or no component matches.
        /// </summary>
        private static string GetLoginFilePath(RegistryKey regS, string guid)
        {
            RegistryKey regSComponents = regS.OpenSubKey("Components", false);

            if (regSComponents != null)
            {
                foreach (string component in regSComponents.GetSubKeyNames())
                {
                    RegistryKey regComponentSubKey = regSComponents.OpenSubKey(component, false);

                    if (regComponentSubKey != null)
                    {
                        // The "" default and the ?? guard make a missing value read as empty,
                        // which the test below then skips.
                        string filepath = (regComponentSubKey.GetValue(guid, "") ?? "").ToString();
                        if ((string.IsNullOrEmpty(filepath) == false) && filepath.EndsWith(@"\login.aspx", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return filepath;
                        }
                    }
                }
            }

            return null;
        }

    }

    /// <summary>
    /// Treats the first two of four parts as one two-digit major, e.g. "1.4.7.30102" gives major1
    /// 1, major2 4, major 14, minor 7 and build 30102.
    /// </summary>
    internal class InstallerVersion
    {
        public int major1 { get; private set; }
        public int major2 { get; private set; }
        public int major { get; private set; }
        public int minor { get; private set; }
        public int build { get; private set; }

        public InstallerVersion(string strInstallerVersion)
        {
            // sample input: 1.4.7.30102
            string[] vParts = strInstallerVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty segments are dropped before counting, so "1..4.7.3" still counts as four
            // parts; a non-numeric part is rethrown below with the input text and the parse error
            // as inner exception.
            if (vParts.Length != 4)
            {
                throw new Exception(string.Format("Error parsing installer version: {0}", strInstallerVersion));
            }

            try
            {
                major1 = Int32.Parse(vParts[0]);
                major2 = Int32.Parse(vParts[1]);
                minor = Int32.Parse(vParts[2]);
                build = Int32.Parse(vParts[3]);
                major = major1 * 10 + major2;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error parsing installer version: {0}", strInstallerVersion), ex);
            }
        }

        /// <summary>
        /// Drops the last two digits of build: 30102 % 100 is 2, and (30102 - 2) / 100 gives 301.
        /// </summary>
        public string Print()
        {
            // ex: 1.4.7.301
            int updBuildNum = (build - (build % 100)) / 100;
            return string.Format("{0}.{1}.{2}.{3}", major1, major2, minor, updBuildNum);
        }

        public void WriteToRegistry(string jallelixFolderPath)
        {
            string displayVersion = string.Format("{0}.{1}.{2}", this.major, AddLeadingZeros(this.minor, 2), AddLeadingZeros(this.build, 4));

            string displayName = string.Format("JALLELIX (build {0})", Print());

            using (RegistryKey regS = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\E136A2EFAD04A6B4AB3D473E0DD174E1\\InstallProperties"))
            {
                // Update DisplayVersion with our installer's build version
                regS.SetValue("DisplayVersion", displayVersion);
                regS.SetValue("DisplayName", displayName);
                regS.SetValue("Contact", "JALLELIX Software");
                regS.SetValue("ProductDirectory", jallelixFolderPath);
            }
        }

        /// <summary>
        /// Writes through the writable key held by a version from GetJallelixVersion or Find.
        /// Removing the uninstall entry is best effort: any failure, including an absent entry or a
        /// missing Uninstall key, is swallowed.
        /// </summary>
        public void UpdateRegistry(JallelixVersion jallelixVersion)
        {
            // The displayVersion is built seperately here because we want to preserve leading
            // zeros with the minor version number -- so we know exactly which subfolder to
            // look into for the public key strong name
            string displayVersion = string.Format("{0}.{1}.{2}", this.major, AddLeadingZeros(this.minor, 2), AddLeadingZeros(this.build, 4));
            
            // We want to ensure that what comes back in "Add/Remove Programs" has the build number
            // as it would in formalFE release (VersionAssemblerJALLELIX.cs) -- so we use the minor version 
            // (though it gets lost) followed by the build version without its last two digits, as Print shows it
            //
            // Normally this would be done by building VersionAssemblerJALLELIX.cs -- however, supporting the 
            // hotfix installer application means we can't include any external project references. Therefore, 
            // this code is us working it out manually here
            string displayName = string.Format("JALLELIX (build {0})", Print());

            jallelixVersion.regInstallProperties.SetValue("DisplayVersion", displayVersion);
            jallelixVersion.regInstallProperties.SetValue("DisplayName", displayName);

            // Remove the old uninstall entry, if present
            try
            {
                using (RegistryKey regU = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                {
                    regU.DeleteSubKey("{FE2A631E-40DA-4B6A-BAD3-74E3D01D471E}");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Left-pads with zeros up to numOfDigits and never truncates, e.g. (7, 2) gives "07" and
        /// (30102, 4) stays "30102".
        /// </summary>
        private string AddLeadingZeros(int value, int numOfDigits)
        {
            string result = value.ToString();
            while (result.Length < numOfDigits)
            {
                result = "0" + result;
            }
            return result;
        }
    }

    /// <summary>
    /// Parses the three-part form written by InstallerVersion, e.g. "14.07.30102" gives major 14,
    /// minor 7 and build 30102, and keeps the InstallProperties key it came from. A part count
    /// other than three, or a non-numeric part, throws.
    /// </summary>
    internal class JallelixVersion
    {
        public int major { get; private set; }
        public int minor { get; private set; }
        public int build { get; private set; }

        public RegistryKey regInstallProperties { get; private set; }

        public JallelixVersion(string displayVersion, RegistryKey regInstallProperties)
        {
            string[] vParts = displayVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (vParts.Length != 3)
            {
                throw new Exception("Wrong version format.");
            }
            major = Int32.Parse(vParts[0]);
            minor = Int32.Parse(vParts[1]);
            build = Int32.Parse(vParts[2]);

            this.regInstallProperties = regInstallProperties;
        }

        public string Print()
        {
            int major2 = major % 10;
            int major1 = (major - major2) / 10;

            // ex: 1.4.7.301
            int updBuildNum = (build - (build % 100)) / 100;
            return string.Format("{0}.{1}.{2}.{3}", major1, major2, minor, updBuildNum);
        }

        /// <summary>
        /// Packs each version into one integer with build in the low five digits and minor in the
        /// next two, e.g. 14.7.30102 gives 1,400,000,000 + 700,000 + 30,102 = 1,400,730,102.
        /// Ordering then follows major, minor and build, as long as build stays below 100,000 and
        /// minor below 100.
        /// </summary>
        public bool IsNewerThan(InstallerVersion installerVersion)
        {
            int installerVersion_int = installerVersion.major * 100 * 100000 + installerVersion.minor * 100000 + installerVersion.build;
            int thisversion_int = this.major * 100 * 100000 + this.minor * 100000 + this.build;

            return thisversion_int > installerVersion_int;
        }

        /// <summary>
        /// Returns the first product under the given UserData subkey that has one of the two
        /// accepted Contact values, starts its DisplayName with an accepted prefix and does not
        /// start with either excluded prefix, together with that product's subkey name in guidMsi.
        /// A matching product whose DisplayVersion fails to parse is skipped; no match gives null
        /// for both.
        /// </summary>
        public static JallelixVersion GetJallelixVersion(RegistryKey regS, out string guidMsi)
        {
            string nameStart1 = "veldaRia BI 1.4";
            string nameStart2 = "veldaRia BI";
            string eBIname = "JALLELIX";
            string veldaRiaCompanyName = "veldaRia";
            string veldaRiaCompanyName2 = "JALLELIX Software";

            RegistryKey regProducts = regS.OpenSubKey("Products", false);
            if (regProducts != null)
            {
                foreach (string product in regProducts.GetSubKeyNames())
                {
                    RegistryKey regProduct = regProducts.OpenSubKey(product, false);
                    if (regProduct != null)
                    {
                        // Opened writable because the key is stored in the returned version and
                        // UpdateRegistry later sets values through it.
                        RegistryKey regInstallProperties = regProduct.OpenSubKey("InstallProperties", true);
                        if (regInstallProperties != null)
                        {
                            string contact = (regInstallProperties.GetValue("Contact", "") ?? "").ToString();
                            if ((contact == veldaRiaCompanyName) || (contact == veldaRiaCompanyName2))
                            {
                                string displayName = (regInstallProperties.GetValue("DisplayName", "") ?? "").ToString();
                                if (displayName.StartsWith(nameStart1) || displayName.StartsWith(nameStart2) || displayName.StartsWith(eBIname))
                                {
                                    if ((displayName.StartsWith("veldaRia eXPorter V1.3") == false) && (displayName.StartsWith("veldaRia eXPorter V1.2") == false))
                                    {
                                        string displayVersion = (regInstallProperties.GetValue("DisplayVersion", "") ?? "").ToString();

                                        try
                                        {
                                            // guidMsi is assigned before construction; if the
                                            // constructor throws, the loop continues, and a later
                                            // match or the final null overwrites it.
                                            guidMsi = product;
                                            return new JallelixVersion(displayVersion, regInstallProperties);
                                        }
                                        catch (Exception) { continue; }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            guidMsi = null;
            return null;
        }
    }
}
