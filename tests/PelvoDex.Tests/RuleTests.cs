/*
 * Calls the installer's checks and helpers directly in the test process: .NET, OS, IIS and ASP.NET
 * checks, version parsing, CryptUtil, the login URL built from bindings, certificate validation,
 * script maps, rollback and the config writers. Every RuleTests test uses the one Machine owned by
 * the InProcessMachine fixture, which points this process's windir and MONO_REGISTRY_PATH at that
 * copy, so Registry.LocalMachine and the IIS store calls act on it. Registry values outlive a
 * test, so tests that change IIS MajorVersion restore it in finally. Private Installer members are
 * reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using PelvoDex.SysConfig;
using Xunit;

namespace PelvoDex.Tests
{
    /// <summary>
    /// The stand-in machine of this test process: Mono reads MONO_REGISTRY_PATH at the first
    /// registry access, and the IIS stand-in reads windir at each.
    /// </summary>
    public class InProcessMachine
    {
        /// <summary>
        /// Field initializers run before the constructor, so the copy exists before the variables
        /// point at it.
        /// </summary>
        internal readonly Machine machine = new Machine();

        public InProcessMachine()
        {
            // Set for the whole process, which is why this sits in a class fixture created before
            // any test touches the registry.
            Environment.SetEnvironmentVariable("windir", machine.Windir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(machine.Windir, "registry"));
        }
    }

    /// <summary>
    /// The rules the jobs rest on, run in this process. Each test sets the registry values it
    /// depends on; the IIS store starts from the seed in each.
    /// </summary>
    public class RuleTests : IClassFixture<InProcessMachine>
    {
        /// <summary>
        /// The fixture's machine, shared by every test of this class.
        /// </summary>
        private readonly Machine m;

        public RuleTests(InProcessMachine fixture)
        {
            m = fixture.machine;
            // xUnit builds a RuleTests instance per test, so each test starts from the seed store
            // and earlier store edits are overwritten.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows", "System32", "inetsrv", "MetaBase.xml"), m.StorePath, true);
        }

        private static void Set(string key, string name, object value)
        {
            // CreateSubKey opens the key or creates it.
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                if (value == null)
                {
                    // false: removing a value that is not there does not throw.
                    regKey.DeleteValue(name, false);
                }
                else
                {
                    // An int is stored as a DWORD and a string as a string value.
                    regKey.SetValue(name, value);
                }
            }
        }

        /// <summary>
        /// version "10.0" as Windows 10 and later report it, an older one as CurrentVersion; null
        /// leaves no version at all.
        /// </summary>
        private static void SetOs(string version, string installationType = "Server", string build = "17763", string releaseId = null)
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // For 10.0 the major and minor numbers are written and CurrentVersion reads 6.3;
            // otherwise they are removed and CurrentVersion is the version given, or removed when
            // null.
            Set(key, "CurrentMajorVersionNumber", version == "10.0" ? (object)10 : null);
            Set(key, "CurrentMinorVersionNumber", version == "10.0" ? (object)0 : null);
            Set(key, "CurrentVersion", version == "10.0" ? "6.3" : version);
            Set(key, "InstallationType", installationType);
            // A null build or releaseId removes the value.
            Set(key, "CurrentBuildNumber", build);
            Set(key, "ReleaseId", releaseId);
        }

        /// <summary>
        /// Releases 528040 and 394254 pass; at 394253 the page depends on the OS: 6.2 Client gives
        /// net461, Server 16299 net472, Server 14393 net48, Client 10586 net462, Client 17763
        /// net48.
        /// </summary>
        [Theory]
        [InlineData(528040, "10.0", "Server", "17763", "1809", null)]
        [InlineData(394254, "10.0", "Server", "17763", "1809", null)]
        [InlineData(394253, "6.2", "Client", "9200", null, "net461")]
        [InlineData(394253, "10.0", "Server", "16299", "1709", "net472")]
        [InlineData(394253, "10.0", "Server", "14393", "1607", "net48")]
        [InlineData(394253, "10.0", "Client", "10586", "1511", "net462")]
        [InlineData(394253, "10.0", "Client", "17763", "1809", "net48")]
        public void NetFwCheck_AsksForTheDownloadOfTheOsAndRelease(int release, string version, string installationType, string build, string releaseId, string page)
        {
            Set(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", release);
            SetOs(version, installationType, build, releaseId);

            string prompt = new NetFwCheck().CheckNetFw();

            // The page is appended to a fixed prompt; a null page means no prompt.
            Assert.Equal(page == null ? null : "Please install Microsoft .NET Framework v4.6.1 or newer: https://dotnet.microsoft.com/download/dotnet-framework/" + page, prompt);
        }

        /// <summary>
        /// Server 6.1 is supported but Client 6.1 is not, nothing older is, 6.3 and 10.0 are, and
        /// with no version at all the OS is accepted.
        /// </summary>
        [Theory]
        [InlineData("6.1", "Client", false)]
        [InlineData("6.0", "Server", false)]
        [InlineData("5.2", "Client", false)]
        [InlineData("6.1", "Server", true)]
        [InlineData("6.3", "Client", true)]
        [InlineData("10.0", "Client", true)]
        [InlineData(null, null, true)]
        public void OSCheck_SupportsTheDetectedVersion(string version, string installationType, bool supported)
        {
            SetOs(version, installationType, null);

            Assert.Equal(supported, new OSCheck().IsOsSupported());
        }

        [Fact]
        public void IISCheck_ListsEachIssue()
        {
            const string components = @"SOFTWARE\Microsoft\InetStp\Components";
            // All in order: IIS 10, ASP on, services as seeded; an absent ASPNET value raises
            // nothing on 10.0.
            Set(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 10);
            Set(components, "ASP", 1);
            Set(components, "ASPNET", null);
            SetOs("10.0");
            Assert.Null(new IISCheck().Check());

            // Three faults give a header line and one "- " line each, joined by CRLF, in the order
            // web service, IIS Admin service, ASP.
            Set(components, "ASP", 0);
            m.SetStoreValue("Services/W3SVC", "Status", "Stopped");
            m.EditStore(store => m.Key(store, "Services/IISADMIN").Remove());
            Assert.Equal("The following issues with IIS found:\r\n- The World Wide Web Publishing service is not running.\r\n"
                + "- The Internet Information Services (IIS Admin) service is not installed.\r\n- The IIS ASP feature is not installed.", new IISCheck().Check());

            // Windows Server 2008 R2 names the ASP.NET and .NET Extensibility features without 45.
            Set(components, "ASP", 1);
            m.SetStoreValue("Services/W3SVC", "Status", "Running");
            SetOs("6.1");
            // The only extension entry starts with 0, which yields the last issue below.
            m.SetStoreValue("W3SVC", "WebSvcExtRestrictionList", @"0,C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll,0,ASP.NET v4.0.30319,ASP.NET v4.0.30319");
            // EndsWith because the IIS Admin issue from above still heads the list.
            Assert.EndsWith("service is not installed.\r\n- The IIS ASP.NET feature is not installed.\r\n- The IIS .NET Extensibility feature is not installed.\r\n"
                + "- IIS Extensions are not configured properly.", new IISCheck().Check());

            // One allowed entry is enough.
            Set(components, "ASPNET", 1);
            Set(components, "NetFxExtensibility", 1);
            // A second entry starting with 1 clears the extension issue, leaving only the missing
            // IIS Admin service.
            m.SetStoreValue("W3SVC", "WebSvcExtRestrictionList", @"0,C:\a\aspnet_isapi.dll,0,ASP.NET v4.0.30319,ASP.NET v4.0.30319", @"1,C:\b\aspnet_isapi.dll,0,ASP.NET v4.0.30319,ASP.NET v4.0.30319");
            Assert.Equal("The following issues with IIS found:\r\n- The Internet Information Services (IIS Admin) service is not installed.", new IISCheck().Check());

            // An IIS major version of 5 makes Check throw; finally puts 10 back because later
            // tests share this registry.
            Set(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 5);
            try
            {
                Assert.Throws<Exception>(() => new IISCheck().Check());
            }
            finally
            {
                Set(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 10);
            }
        }

        /// <summary>
        /// Four-part numeric RootVer values pass; three parts or none ask for aspnet_regiis -i, and
        /// a non-numeric part reports an error.
        /// </summary>
        [Theory]
        [InlineData("4.0.30319.0", null)]
        [InlineData("2.0.50727.42", null)]
        [InlineData("1.1.4322.0", null)]
        [InlineData("4.0.30319", "Please run \"aspnet_regiis -i\"")]
        [InlineData(null, "Please run \"aspnet_regiis -i\"")]
        [InlineData("4.x.30319.0", "Error occurred")]
        public void AspRegisteredInIIS_NeedsAFourPartRootVer(string rootVer, string issueStart)
        {
            Set(@"SOFTWARE\Microsoft\ASP.NET", "RootVer", rootVer);

            string issue = new AspRegisteredInIIS().Check();

            // issue is passed as the message so a failure shows the text returned.
            Assert.True(issueStart == null ? issue == null : issue.StartsWith(issueStart), issue);
        }

        [Fact]
        public void Versions_ParsePrintAndCompare()
        {
            InstallerVersion installer = new InstallerVersion("1.4.7.30102");
            Assert.Equal("1.4.7.301", installer.Print());
            Assert.Equal("1.4.7.301", new JallelixVersion("14.07.30102", null).Print());
            Assert.Throws<Exception>(() => new InstallerVersion("1.4.7"));
            Assert.Throws<Exception>(() => new InstallerVersion("1.4.7.x"));
            Assert.Throws<Exception>(() => new JallelixVersion("14.07", null));

            // Earlier parts decide before later ones: 14.08.00001 is newer despite its small last
            // part, 13.09.99999 is not, and an equal version is not newer.
            Assert.True(new JallelixVersion("14.08.00001", null).IsNewerThan(installer));
            Assert.True(new JallelixVersion("14.07.30103", null).IsNewerThan(installer));
            Assert.False(new JallelixVersion("14.07.30102", null).IsNewerThan(installer));
            Assert.False(new JallelixVersion("13.09.99999", null).IsNewerThan(installer));
        }

        [Fact]
        public void CryptUtil_RoundTrips()
        {
            CryptUtil crypt = new CryptUtil();
            // Non-ASCII characters must survive the round trip.
            string cipherText = crypt.ActualEncrypt("Pässwörd 1");

            Assert.NotEqual("Pässwörd 1", cipherText);
            Assert.Equal("Pässwörd 1", crypt.ActualDecrypt(cipherText));
            // The static Encrypt passes null through as null.
            Assert.Null(CryptUtil.Encrypt(null));
        }

        /// <summary>
        /// An empty-host binding gives localhost and wins over a named host, port 80 is left out, a
        /// named host alone is used, a secure binding gives https on 443 with AccessSSLFlags 8 or
        /// no plain binding, and no bindings give no URL.
        /// </summary>
        [Theory]
        [InlineData(new[] { ":8080:" }, null, null, "http://localhost:8080/JALLELIX/Login.aspx")]
        [InlineData(new[] { ":80:" }, null, null, "http://localhost/JALLELIX/Login.aspx")]
        [InlineData(new[] { ":81:intranet", ":8080:" }, null, null, "http://localhost:8080/JALLELIX/Login.aspx")]
        [InlineData(new[] { ":81:intranet" }, null, null, "http://intranet:81/JALLELIX/Login.aspx")]
        [InlineData(new[] { ":80:" }, ":443:", "8", "https://localhost:443/JALLELIX/Login.aspx")]
        [InlineData(new string[0], ":443:", null, "https://localhost:443/JALLELIX/Login.aspx")]
        [InlineData(new string[0], null, null, null)]
        public void CallWSComplete_BuildsTheUrlFromTheBindings(string[] bindings, string secureBinding, string accessSslFlags, string urlLogin)
        {
            // Empty arrays remove the property, so each row starts without the previous row's
            // values.
            m.SetStoreValue("W3SVC/1", "ServerBindings", bindings);
            m.SetStoreValue("W3SVC/1", "SecureBindings", secureBinding == null ? new string[0] : new[] { secureBinding });
            m.SetStoreValue("W3SVC/1", "AccessSSLFlags", accessSslFlags == null ? new string[0] : new[] { accessSslFlags });

            // The vdir path and Login.aspx follow the scheme, host and port chosen.
            Assert.Equal(urlLogin, new CallWSComplete("IIS://localhost/W3SVC/1", "/JALLELIX/").urlLogin);
        }

        /// <summary>
        /// GetWebRequest is protected on WebClient, so this subclass reaches the callback the
        /// client sets on its requests.
        /// </summary>
        private class WebClientProbe : PatientWebClient
        {
            public bool Accepts(string url, SslPolicyErrors errors)
            {
                // Sender, certificate and chain are null; only the errors are passed, which is all
                // these cases depend on.
                return ((HttpWebRequest)GetWebRequest(new Uri(url))).ServerCertificateValidationCallback(null, null, null, errors);
            }
        }

        [Fact]
        public void PatientWebClient_ChecksTheCertificateOfANamedHost()
        {
            // localhost may present a certificate for another name; a named host is accepted only
            // without errors.
            WebClientProbe client = new WebClientProbe();

            Assert.True(client.Accepts("https://localhost:443/JALLELIX/", SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(client.Accepts("https://intranet:443/JALLELIX/", SslPolicyErrors.None));
            Assert.False(client.Accepts("https://intranet:443/JALLELIX/", SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void AppPoolHelper_OnIis6_MovesScriptMapsToNet40()
        {
            // IIS 6 for this test only; finally puts 10 back for the shared registry.
            Set(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 6);
            try
            {
                m.SetStoreValue("W3SVC/1/ROOT", "ScriptMaps", @".aspx,C:\Windows\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll,1,GET,HEAD,POST");

                Assert.Null(AppPoolHelper.SetAppPoolToNetV40IfNeeded("IIS://localhost/W3SVC/1", ""));

                // Only the framework folder changes, v2.0.50727 to v4.0.30319; extension, flags
                // and verbs stay.
                Assert.Equal(new[] { @".aspx,C:\Windows\Microsoft.NET\Framework\v4.0.30319\aspnet_isapi.dll,1,GET,HEAD,POST" }, m.Values("W3SVC/1/ROOT", "ScriptMaps"));
            }
            finally
            {
                Set(@"SOFTWARE\Microsoft\InetStp", "MajorVersion", 10);
            }
        }

        [Fact]
        public void Rollback_KeepsTheBackupOfAnOriginalThatCannotBeMovedBack()
        {
            // The folder takes a trailing backslash, the form install paths have in the store and
            // registry.
            string dir = NewFolder() + "\\";
            Installer installer = new Installer();
            // startDateTime is read from this instance so the backup folder gets the
            // yyyyMMddHHmmss name the installer uses.
            DateTime start = (DateTime)typeof(Installer).GetField("startDateTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(installer);
            string backup = Path.Combine(dir, "PendingDelete", start.ToString("yyyyMMddHHmmss"));
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(backup, "a.txt"), "original a");
            File.WriteAllText(Path.Combine(backup, "b.txt"), "original b");
            // a.txt's path is taken, so it cannot be moved back.
            Directory.CreateDirectory(Path.Combine(dir, "a.txt"));

            // Rollback is private; the first list names the originals to move back from the
            // backup, the other three are empty.
            typeof(Installer).GetMethod("Rollback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer,
                new object[] { dir, new List<string> { "a.txt", "b.txt" }, new List<string>(), new List<string>(), new List<string>() });

            // b.txt moves back, while a.txt stays in the backup instead of being lost when its
            // move fails.
            Assert.Equal("original b", File.ReadAllText(Path.Combine(dir, "b.txt")));
            Assert.Equal("original a", File.ReadAllText(Path.Combine(backup, "a.txt")));
        }

        private static string NewFolder()
        {
            // Under TestsRoot, so Machine's static constructor removes it in the next test
            // process.
            string dir = Path.Combine(Machine.TestsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void WebConfigHelper_UpdatesExistingKeysInPlace()
        {
            string dir = NewFolder();
            // ImpersonateUserName already exists; the other two credential keys do not.
            File.WriteAllText(Path.Combine(dir, "WebCommon.config"), "<configuration><appSettings><add key=\"useUserDSNs\" value=\"1\" /><add key=\"ImpersonateUserName\" value=\"old\" /></appSettings></configuration>");

            new WebConfigHelper().WriteCredentials(dir, "CORP", "svc", "pw");

            XElement[] adds = XDocument.Load(Path.Combine(dir, "WebCommon.config")).Descendants("add").ToArray();
            // Existing keys are updated where they stand and missing ones appended, so useUserDSNs
            // and ImpersonateUserName keep their places.
            Assert.Equal(new[] { "useUserDSNs", "ImpersonateUserName", "ImpersonateDomainName", "ImpersonatePassword" }, adds.Select(a => (string)a.Attribute("key")));
            Assert.Equal("1", (string)adds[0].Attribute("value"));
            Assert.Equal("svc", new CryptUtil().ActualDecrypt((string)adds[1].Attribute("value")));

            // The main one of several instance configurations takes the credentials instead.
            File.WriteAllText(Path.Combine(dir, "WebInstance-a.config"), "<instanceConfiguration><add key=\"IsMainInstance\" value=\"0\" /></instanceConfiguration>");
            File.WriteAllText(Path.Combine(dir, "WebInstance-b.config"), "<instanceConfiguration><add key=\"IsMainInstance\" value=\"1\" /><add key=\"ImpersonatePassword\" value=\"old\" /></instanceConfiguration>");

            // With an instance config marked IsMainInstance 1, the credentials go there instead of
            // WebCommon.config.
            new WebConfigHelper().WriteCredentials(dir, "CORP", "svc", "new");

            // WebCommon.config still holds the password from the first call.
            Assert.Equal("pw", new CryptUtil().ActualDecrypt((string)XDocument.Load(Path.Combine(dir, "WebCommon.config")).Descendants("add").Last().Attribute("value")));
            Assert.DoesNotContain("Impersonate", File.ReadAllText(Path.Combine(dir, "WebInstance-a.config")));
            XElement[] instanceAdds = XDocument.Load(Path.Combine(dir, "WebInstance-b.config")).Descendants("add").ToArray();
            // IsMainInstance, the updated password in its place, and the two appended keys.
            Assert.Equal(4, instanceAdds.Length);
            Assert.Equal("new", new CryptUtil().ActualDecrypt((string)instanceAdds[1].Attribute("value")));
        }

        [Fact]
        public void ResetWebConfig_CopiesTheRedirect()
        {
            string dir = NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "RedirectFromOldVDir"));
            File.WriteAllText(Path.Combine(dir, "Web.config"), "<configuration />");

            // With RedirectFromOldVDir present, a missing Install/web_config_redirect.xml makes
            // ResetWebConfig throw.
            Assert.Throws<Exception>(() => WebConfigHelper.ResetWebConfig(dir));

            Directory.CreateDirectory(Path.Combine(dir, "Install"));
            File.WriteAllText(Path.Combine(dir, "Install", "web_config_redirect.xml"), "<redirect />");
            File.WriteAllText(Path.Combine(dir, "RedirectFromOldVDir", "Web.config"), "<old />");

            WebConfigHelper.ResetWebConfig(dir);

            // WebCommon.config takes Web.config's content, and the redirect file replaces the old
            // Web.config in RedirectFromOldVDir.
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(dir, "WebCommon.config")));
            Assert.Equal("<redirect />", File.ReadAllText(Path.Combine(dir, "RedirectFromOldVDir", "Web.config")));
        }
    }
}
