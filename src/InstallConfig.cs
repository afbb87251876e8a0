/*
 * Holds the settings for installing the web application into IIS: target folder, virtual
 * directory, site and the identity to run under. It saves them as XML in the target folder,
 * encrypting the password through CryptUtil on write and decrypting it on read. When no saved
 * settings exist, ReadFromMSIInstall builds them from what an MSI install left behind. It reads
 * TargetSite and TargetVDir from a SOAP-serialised InstallState file, matches the site against
 * IISManager's site list, and takes the impersonation credentials from the main
 * WebInstance-*.config or else WebCommon.config. Finally it compares those credentials with the
 * default Windows user to set useDefIdentity.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using PelvoDex.SysConfig;

namespace PelvoDex
{
    [DataContract]
    internal class InstallConfig
    {
        public InstallConfig() { }

        // siteName can be the name of the site (such as "Default Web Site") -- or, it can be numeric metabase
        // information... such as "1"... or "1/ROOT"
        [DataMember]
        public string siteName;

        // domainOrCompName can be null -- implying local machine.
        [DataMember]
        public string domain;

        [DataMember]
        public string username;

        /// <summary>
        /// Encrypted form of password, the only form that reaches the file; WriteToFile recomputes
        /// it on every call and sets it to null when password is null or empty.
        /// </summary>
        [DataMember]
        public string encPassword;

        /// <summary>
        /// Kept without a trailing backslash, because WriteToFile and ReadFromFile put "\\" between
        /// it and the file name themselves.
        /// </summary>
        [DataMember]
        public string dirPath = @"c:\inetpub\wwwroot\JALLELIX";

        [DataMember]
        public string vDirName = "JALLELIX";

        /// <summary>
        /// Plain-text password, deliberately not a DataMember, so it is never serialised;
        /// WriteToFile derives encPassword from it and ReadFromFile restores it by decrypting
        /// encPassword.
        /// </summary>
        public string password;

        /// <summary>
        /// ReadFromMSIInstall sets this to true only when the credentials it read match the default
        /// user from Installer.GetDefWinUserDetails on this machine.
        /// </summary>
        [DataMember]
        public bool useDefIdentity = true;

        /// <summary>
        /// One "name: value" line per serialised field; it shows encPassword and leaves out the
        /// plain-text password.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("dirPath: {0}", dirPath));
            sb.AppendLine(string.Format("vDirName: {0}", vDirName));
            sb.AppendLine(string.Format("siteName: {0}", siteName));
            sb.AppendLine(string.Format("siteName: {0}", siteName));
            sb.AppendLine(string.Format("useDefIdentity: {0}", useDefIdentity));
            sb.AppendLine(string.Format("domain: {0}", domain));
            sb.AppendLine(string.Format("username: {0}", username));
            sb.AppendLine(string.Format("encPassword: {0}", encPassword));

            return sb.ToString();
        }

        /// <summary>
        /// Settings file name, always placed directly inside the folder it describes.
        /// </summary>
        private static readonly string filename = "installConfig.xml";

        /// <summary>
        /// Refreshing encPassword first makes the file reflect the current password.
        /// File.WriteAllText overwrites an existing file but does not create dirPath, so the folder
        /// must already exist.
        /// </summary>
        public void WriteToFile()
        {
            CryptUtil util = new CryptUtil();
            encPassword = (string.IsNullOrEmpty(password) == false) ? util.ActualEncrypt(password) : null;

            string serialized = LinqSerializer.SerializeLINQtoXML<InstallConfig>(this);

            File.WriteAllText(dirPath + "\\" + filename, serialized);
        }

        /// <summary>
        /// A missing file returns null rather than throwing. After deserialising, password is
        /// filled back in from encPassword, since the file holds only the encrypted form.
        /// </summary>
        public static InstallConfig ReadFromFile(string dirPath)
        {
            string filepath = dirPath + "\\" + filename;

            if (File.Exists(filepath) == false)
            {
                return null;
            }

            InstallConfig installConfig = LinqSerializer.DeserializeLINQfromXML<InstallConfig>(File.ReadAllText(filepath));
            CryptUtil util = new CryptUtil();

            installConfig.password = (string.IsNullOrEmpty(installConfig.encPassword) == false) ? util.ActualDecrypt(installConfig.encPassword) : null;

            return installConfig;
        }

        // Installing via MSI creates an InstallConfig.xml file, however it is incomplete -- the file
        // needs the ApplicationPool user... but I didn't have time to figure out how to get that information 
        // from the MSI installation routine.
        //
        // Instead, we will read that info in from the webinstance or webcommon.config file..
        public static InstallConfig ReadFromMSIInstall(string dirPath)
        {
            // Ensures the file names below can be appended directly, e.g. "C:\site" becomes
            // "C:\site\" and then "C:\site\webSetupCA.InstallState".
            if (dirPath.EndsWith("\\") == false)
            {
                dirPath += "\\";
            }

            if (Directory.Exists(dirPath) == false)
            {
                Console.WriteLine("Directory does not exist: \"{0}\"", dirPath);
                return null;
            }

            string siteMetabasePathEnd, siteMetabasePathEnd2;
            // The copy is read only when the first file yields no TargetSite, whether because that
            // file is missing or because it lacks the entry.
            GetTargetSite(dirPath + "webSetupCA.InstallState", out siteMetabasePathEnd, out siteMetabasePathEnd2);

            if (string.IsNullOrEmpty(siteMetabasePathEnd))
            {
                GetTargetSite(dirPath + "webSetupCA_copy.InstallState", out siteMetabasePathEnd, out siteMetabasePathEnd2);
            }
            if (string.IsNullOrEmpty(siteMetabasePathEnd))
            {
                Console.WriteLine("TargetSite is null");
                return null;
            }

            string siteMetabasePathEnd3 = siteMetabasePathEnd.Substring(siteMetabasePathEnd.IndexOf(@"/W3SVC/"));

            // SingleOrDefault gives null when no site matches, which ends the read below, and
            // throws when more than one site matches.
            WebSiteInfo site = IISManager.GetWebSiteList().Where(wi => wi.metabasePath.EndsWith(siteMetabasePathEnd3)).SingleOrDefault();

            if (site == null)
            {
                Console.WriteLine("WebSiteInfo is null");
                return null;
            }

            string domainOrCompName, username, password;
            // WebCommon.config is consulted only when the WebInstance file yields no username or
            // password; each reader first resets all three outputs to null, so nothing carries
            // over from the first attempt.
            bool readCredsFromWebInstanceCfg = ReadCredentialsFromWebInstanceConfig(dirPath, out domainOrCompName, out username, out password);

            if (readCredsFromWebInstanceCfg == false)
            {
                Console.WriteLine("No credentials read from webinstance.config.");
                readCredsFromWebInstanceCfg = ReadCredentialsFromWebCommonConfig(dirPath, out domainOrCompName, out username, out password);
            }

            if (readCredsFromWebInstanceCfg == false)
            {
                Console.WriteLine("No credentials read from webcommon.config");
                return null;
            }

            string machineName = Environment.MachineName;

            string defUserName, defUserPassword;
            bool isLocalUser;
            Installer.GetDefWinUserDetails(out isLocalUser, out defUserName, out defUserPassword);

            // An empty domain counts as the local machine, and both username and password must
            // equal the default user's for the identity to count as the default one.
            bool isMachineUser = ((string.IsNullOrEmpty(domainOrCompName) || domainOrCompName == machineName) 
                && username == defUserName && password == defUserPassword);

            CryptUtil util = new CryptUtil();
            // Encrypting here, as WriteToFile does, makes the returned object carry both forms of
            // the password consistently.
            string encPassword = (string.IsNullOrEmpty(password) == false) ? util.ActualEncrypt(password) : null;

            return new InstallConfig { dirPath = dirPath, vDirName = siteMetabasePathEnd2, siteName = site.name, domain = domainOrCompName, 
                username = username, password = password, encPassword = encPassword, useDefIdentity = isMachineUser };
        }


        /// <summary>
        /// Both outputs stay null when the file is absent, when the two arrays hold different item
        /// counts, or when neither name appears; a document lacking either array makes SelectNodes
        /// run on a null node and throw.
        /// </summary>
        private static void GetTargetSite(string absInstallStateFilePath, out string targetSite, out string targetVDir)
        {
            targetSite = null;
            targetVDir = null;

            if (File.Exists(absInstallStateFilePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(absInstallStateFilePath);

                // XPath can resolve the prefixes only after they are registered; they must match
                // the prefixes in the query strings, not necessarily those written in the file.
                XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
                manager.AddNamespace("SOAP-ENV", @"http://schemas.xmlsoap.org/soap/envelope/");
                manager.AddNamespace("SOAP-ENC", @"http://schemas.xmlsoap.org/soap/encoding/");

                // ref-8 holds the property names, ref-9 holds the matching values.
                XmlNode item8 = doc.SelectSingleNode(@"/SOAP-ENV:Envelope/SOAP-ENV:Body/SOAP-ENC:Array[@id='ref-8']", manager);
                XmlNode item9 = doc.SelectSingleNode(@"/SOAP-ENV:Envelope/SOAP-ENV:Body/SOAP-ENC:Array[@id='ref-9']", manager);

                XmlNodeList item8List = item8.SelectNodes("item");
                XmlNodeList item9List = item9.SelectNodes("item");

                // Names pair with values by position, so only equal counts are trusted. If a name
                // occurs twice, the later value wins.
                if (item8List.Count == item9List.Count)
                {
                    for (int i = 0; i < item8List.Count; i++)
                    {
                        string item8Name = item8List[i].InnerText;
                        if (item8Name == "TargetVDir")
                        {
                            targetVDir = item9List[i].InnerText;
                        }
                        else if (item8Name == "TargetSite")
                        {
                            targetSite = item9List[i].InnerText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a bare file name. A single match is returned without being opened; with several,
        /// the first flagged as the main instance wins, in the order Directory.GetFiles returns
        /// them. No matches, or no flagged one, give null.
        /// </summary>
        public static string GetMainWebInstanceConfigFileName(string appPath)
        {
            string[] files = Directory.GetFiles(appPath, "WebInstance-*.config", SearchOption.TopDirectoryOnly);
            if (files.Length == 1)
            {
                return Path.GetFileName(files[0]);
            }
            else if (files.Length > 1)
            {
                foreach (var filepath in files)
                {
                    if (IsMainWebInstanceConfigFile(filepath))
                    {
                        return Path.GetFileName(filepath);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Main means an add element keyed IsMainInstance, directly under an instanceConfiguration
        /// root, with value exactly "1".
        /// </summary>
        private static bool IsMainWebInstanceConfigFile(string filepath)
        {

            XmlDocument doc = new XmlDocument();
            doc.Load(filepath);
            XmlNode addnode = doc.SelectSingleNode(string.Format("instanceConfiguration/add[@key='{0}']", "IsMainInstance"));
            return addnode != null && addnode.Attributes["value"].Value == "1";
        }

        /// <summary>
        /// Each impersonation entry is optional and stored encrypted, and a missing or empty one
        /// leaves its output null. Success needs only username and password, so an absent domain
        /// still returns true and counts as the local machine for the caller.
        /// </summary>
        private static bool ReadCredentialsFromWebInstanceConfig(string appPath, out string domainOrCompName, out string username, out string password)
        {
            domainOrCompName = null;
            username = null;
            password = null;

            if (appPath.EndsWith("\\") == false && appPath.EndsWith("/") == false)
            {
                appPath += "\\";
            }           
            // No WebInstance file, or several with none marked main, returns false here, so the
            // caller falls back to WebCommon.config.
            string mainConfigFileName = GetMainWebInstanceConfigFileName(appPath);
            if (string.IsNullOrEmpty(mainConfigFileName))
            {
                return false;
            }
            string mainConfigFilePath = appPath + mainConfigFileName;

            XmlDocument doc = new XmlDocument();
            doc.Load(mainConfigFilePath);

            CryptUtil util = new CryptUtil();

            XmlNode node = doc.SelectSingleNode(string.Format("instanceConfiguration/add[@key='{0}']", "ImpersonateDomainName"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    domainOrCompName = util.ActualDecrypt(encValue);
                }
            }

            node = doc.SelectSingleNode(string.Format("instanceConfiguration/add[@key='{0}']", "ImpersonateUserName"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    username = util.ActualDecrypt(encValue);
                }
            }

            node = doc.SelectSingleNode(string.Format("instanceConfiguration/add[@key='{0}']", "ImpersonatePassword"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    password = util.ActualDecrypt(encValue);
                }
            }

            return string.IsNullOrEmpty(username) == false && string.IsNullOrEmpty(password) == false;
        }

        /// <summary>
        /// Uses the same three keys and the same success rule as the WebInstance reader, but under
        /// configuration/appSettings; a missing file or appSettings section returns false before
        /// anything is decrypted.
        /// </summary>
        private static bool ReadCredentialsFromWebCommonConfig(string appPath, out string domainOrCompName, out string username, out string password)
        {
            domainOrCompName = null;
            username = null;
            password = null;

            if (appPath.EndsWith(@"\") == false)
            {
                appPath += @"\";
            }

            string filepath = appPath + "WebCommon.config";

            if (File.Exists(filepath) == false)
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(filepath);

            if (doc.SelectSingleNode("configuration/appSettings") == null)
            {
                return false;
            }

            CryptUtil util = new CryptUtil();

            XmlNode node = doc.SelectSingleNode(string.Format("configuration/appSettings/add[@key='{0}']", "ImpersonateDomainName"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    domainOrCompName = util.ActualDecrypt(encValue);
                }
            }

            node = doc.SelectSingleNode(string.Format("configuration/appSettings/add[@key='{0}']", "ImpersonateUserName"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    username = util.ActualDecrypt(encValue);
                }
            }

            node = doc.SelectSingleNode(string.Format("configuration/appSettings/add[@key='{0}']", "ImpersonatePassword"));
            if (node != null)
            {
                string encValue = node.Attributes["value"].Value;
                if (string.IsNullOrEmpty(encValue) == false)
                {
                    password = util.ActualDecrypt(encValue);
                }
            }

            return string.IsNullOrEmpty(username) == false && string.IsNullOrEmpty(password) == false;
        }

    }
}
