/*
 * Runs the built installer exe in a child mono process, each test on its own Machine copy, and
 * judges the outcome by exit code, setup log, stderr, install folder, IIS store XML and Mono's
 * registry files. Fresh install, silent install, custom identity, update, uninstall, rollback,
 * Ctrl+C and missing prerequisites are covered, with exit code 0 for success and 1 for refusal or
 * failure. OlderVersionInstalled does a real install and then ages it, so the update tests start
 * from what a previous release leaves. Credentials decrypts the stored Impersonate settings for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using PelvoDex.SysConfig;
using Xunit;

namespace PelvoDex.Tests
{
    /// <summary>
    /// Each job run through the built installer under mono, on a stand-in machine of its own.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Key path of the application pool in the IIS store; tests read it through Machine.Value,
        /// and OlderVersionInstalled moves this key to another path.
        /// </summary>
        private const string Pool = "W3SVC/AppPools/JALLELIXPool";
        /// <summary>
        /// Key path of the virtual directory of a default install under site 1; an install with
        /// /vdir:Reports uses W3SVC/1/ROOT/Reports instead.
        /// </summary>
        private const string VDir = "W3SVC/1/ROOT/JALLELIX";

        /// <summary>
        /// Picks every add element whose key starts with Impersonate and decrypts its value with
        /// CryptUtil, keyed by name; a key written twice makes ToDictionary throw, so duplicates
        /// fail the test too.
        /// </summary>
        private static Dictionary<string, string> Credentials(string configFile)
        {
            return XDocument.Load(configFile).Descendants("add")
                .Where(a => ((string)a.Attribute("key")).StartsWith("Impersonate"))
                .ToDictionary(a => (string)a.Attribute("key"), a => new CryptUtil().ActualDecrypt((string)a.Attribute("value")));
        }

        [Fact]
        public void FreshInstall_ExtractsThePackageAndConfiguresIisAndTheRegistry()
        {
            Machine m = new Machine();

            // Install adds /site:Default Web Site and /dir: with the install folder, so no extra
            // arguments means the default, non-silent run.
            Assert.Equal(0, m.Install());

            Assert.True(File.Exists(m.In("installation/wsComplete.ashx")) && File.Exists(m.In("Install/logoSmall.ico")));
            // Extracted files keep the time stored for them in the package, not the time of
            // extraction.
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(m.In("Login.aspx")));
            Assert.True(Directory.Exists(m.In("App_Data/Temp")) && Directory.Exists(m.In("UserData")));
            Assert.Contains("Installation completed successfully.", m.Log);
            // A run without /silent writes progress percentages to stderr; the silent test asserts
            // the opposite.
            Assert.Contains("%", m.StdErr);

            bool isLocalUser;
            string user, password;
            // The account the installer picks when no /user is given; both the pool identity and
            // the stored credentials are expected to be it.
            Installer.GetDefWinUserDetails(out isLocalUser, out user, out password);
            Assert.Equal("v4.0", m.Value(Pool, "ManagedRuntimeVersion"));
            Assert.Equal(Environment.MachineName + "\\" + user, m.Value(Pool, "WAMUserName"));
            Assert.Equal("02:00:00", m.Value(Pool, "PeriodicRestartSchedule"));
            Assert.Equal("AlwaysRunning", m.Value(Pool, "startMode"));
            Assert.Equal("2", m.Value(Pool, "AppPoolState"));
            // The store keeps the folder with a trailing backslash, which Dir lacks.
            Assert.Equal(m.Dir + "\\", m.Value(VDir, "Path"));
            Assert.Equal("JALLELIXPool", m.Value(VDir, "AppPoolId"));
            Assert.Equal("True", m.Value(VDir, "preloadEnabled"));
            Assert.Equal("True", m.Value("system.webServer/security/isapiCgiRestriction/aspnet_isapi_64", "allowed"));

            Dictionary<string, string> credentials = Credentials(m.In("WebCommon.config"));
            Assert.Equal(new[] { Environment.MachineName, user, password }, new[] { credentials["ImpersonateDomainName"], credentials["ImpersonateUserName"], credentials["ImpersonatePassword"] });

            // DisplayVersion and DisplayName hold the same build in two forms;
            // Versions_ParsePrintAndCompare shows 14.07.30102 printing as 1.4.7.301.
            Assert.Equal("14.07.30102", m.RegistryValue(Machine.InstallProperties, "DisplayVersion"));
            Assert.Equal("JALLELIX (build 1.4.7.301)", m.RegistryValue(Machine.InstallProperties, "DisplayName"));
            Assert.Equal(m.Dir + "\\", m.RegistryValue(Machine.InstallProperties, "ProductDirectory"));
            // installConfig.xml records the install's settings for later runs;
            // Update_OnASiteThatIsGone edits the site name in it.
            Assert.True(File.Exists(m.In("installConfig.xml")));
        }

        [Fact]
        public void SilentInstall_CallsWsCompleteThenLogin()
        {
            Machine m = new Machine();
            // Binding port 0 lets the system choose a free port, which is read back and released
            // so HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // An empty IP and host with this port make the installer address the site as localhost
            // on that port, as CallWSComplete_BuildsTheUrlFromTheBindings shows for :8080:.
            m.SetStoreValue("W3SVC/1", "ServerBindings", ":" + port + ":");

            List<string> calls = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
                listener.Start();
                // Records the path of each request and answers OK; it is a background thread so it
                // does not keep the test process alive after the listener is disposed.
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The list is filled on this thread and read by the test thread, hence the
                        // lock.
                        lock (calls) calls.Add(context.Request.Url.AbsolutePath);
                        byte[] ok = { (byte)'O', (byte)'K' };
                        context.Response.OutputStream.Write(ok, 0, ok.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();

                // The install runs while the listener is open, because a silent install requests
                // the site during the run.
                Assert.Equal(0, m.Install("/silent"));
            }

            // Order counts: wsComplete.ashx is requested before Login.aspx, both under /JALLELIX/.
            Assert.Equal(new[] { "/JALLELIX/installation/wsComplete.ashx", "/JALLELIX/Login.aspx" }, calls);
            Assert.DoesNotContain("%", m.StdErr);
        }

        [Fact]
        public void CustomIdentity_IsThePoolsAndTheStoredOne()
        {
            Machine m = new Machine();

            Assert.Equal(0, m.Install("/domain:CORP", "/user:svc", "/password:S3cret!"));

            Assert.Equal("CORP\\svc", m.Value(Pool, "WAMUserName"));
            // The pool holds the password as given, while installConfig.xml may hold it only in
            // encrypted form.
            Assert.Equal("S3cret!", m.Value(Pool, "WAMUserPass"));
            Dictionary<string, string> credentials = Credentials(m.In("WebCommon.config"));
            Assert.Equal(new[] { "CORP", "svc", "S3cret!" }, new[] { credentials["ImpersonateDomainName"], credentials["ImpersonateUserName"], credentials["ImpersonatePassword"] });
            string installConfig = File.ReadAllText(m.In("installConfig.xml"));
            Assert.DoesNotContain("S3cret!", installConfig);
            Assert.Equal("S3cret!", new CryptUtil().ActualDecrypt(XDocument.Parse(installConfig).Root.Element("encPassword").Value));
        }

        /// <summary>
        /// An older version, installed with vdir Reports in the pool of the old name.
        /// </summary>
        private static Machine OlderVersionInstalled()
        {
            // A real install under vdir Reports, then DisplayVersion lowered to 14.07.20000, below
            // the build's 14.07.30102, so the next run sees an older version installed.
            Machine m = new Machine();
            Assert.Equal(0, m.Install("/vdir:Reports"));
            m.SetRegistryValue(Machine.InstallProperties, "DisplayVersion", "string", "14.07.20000");
            m.EditStore(store =>
            {
                // Renames the pool key itself, so no key is left at the Pool path and Reports
                // points at the renamed pool.
                m.Key(store, Pool).SetAttributeValue("Path", "W3SVC/AppPools/eXantBI14Pool");
                m.Key(store, "W3SVC/1/ROOT/Reports").Elements("Property").Single(p => (string)p.Attribute("Name") == "AppPoolId").Element("Value").Value = "eXantBI14Pool";
            });
            // Marker content that tells later checks whether Login.aspx was replaced or put back.
            File.WriteAllText(m.In("Login.aspx"), "previous");
            return m;
        }

        [Fact]
        public void Update_ReplacesFilesRemovesStaleOnesAndKeepsSettings()
        {
            Machine m = OlderVersionInstalled();
            // The first four are expected to go with the update; the files in UserData and
            // PendingDelete/manual must stay.
            foreach (string file in new[] { "sub/stale.aspx", "scripts/old.js", "bin/Old.dll", "OldReports/r.txt", "UserData/keep.js", "PendingDelete/manual/keep.css" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m.In(file)));
                File.WriteAllText(m.In(file), "x");
            }

            // No /site or /dir: the update has to find the installed folder and site on its own.
            Assert.Equal(0, m.Run());

            Assert.NotEqual("previous", File.ReadAllText(m.In("Login.aspx")));
            Assert.False(File.Exists(m.In("sub/stale.aspx")) || File.Exists(m.In("scripts/old.js")) || File.Exists(m.In("bin/Old.dll")) || Directory.Exists(m.In("OldReports")));
            Assert.True(File.Exists(m.In("UserData/keep.js")) && File.Exists(m.In("PendingDelete/manual/keep.css")));
            // Only the manual folder is left, so the update's own backup folder under
            // PendingDelete is gone after success.
            Assert.Equal(new[] { "manual" }, Directory.GetDirectories(m.In("PendingDelete")).Select(Path.GetFileName));
            Assert.Equal("JALLELIX (build 1.4.7.301)", m.RegistryValue(Machine.InstallProperties, "DisplayName"));
            // The vdir keeps the renamed pool instead of moving to JALLELIXPool, and
            // preloadEnabled is still applied to it.
            Assert.Equal("eXantBI14Pool", m.Value("W3SVC/1/ROOT/Reports", "AppPoolId"));
            Assert.Equal("True", m.Value("W3SVC/1/ROOT/Reports", "preloadEnabled"));
        }

        [Fact]
        public void Update_OverANewerVersion_IsRefused()
        {
            Machine m = OlderVersionInstalled();
            // 14.08.00001 is newer than the build's 14.07.30102, so the run is refused before any
            // file changes.
            m.SetRegistryValue(Machine.InstallProperties, "DisplayVersion", "string", "14.08.00001");

            Assert.Equal(1, m.Run());

            Assert.Contains("A newer version of Enhanced BI is already installed.", m.Log);
            Assert.Equal("previous", File.ReadAllText(m.In("Login.aspx")));
        }

        [Fact]
        public void Update_OfAnMsiInstall_RecoversTheSettings()
        {
            // No install is run; registry entries, a SOAP-serialized webSetupCA.InstallState and
            // an encrypted WebCommon.config are built by hand as an MSI-based install would leave
            // them.
            Machine m = new Machine();
            Directory.CreateDirectory(m.Dir);
            m.SetRegistryValue(Machine.InstallProperties, "ProductDirectory", "string", m.Dir + "\\");
            m.SetRegistryValue(Machine.InstallProperties, "DisplayVersion", "string", "14.07.20000");
            XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/", enc = "http://schemas.xmlsoap.org/soap/encoding/";
            // One array lists setting names and the other their values at the same positions:
            // TargetSite is /LM/W3SVC/1 and TargetVDir is Reports.
            new XDocument(new XElement(env + "Envelope", new XElement(env + "Body",
                new XElement(enc + "Array", new XAttribute("id", "ref-8"), new XElement("item", "TargetSite"), new XElement("item", "TargetVDir")),
                new XElement(enc + "Array", new XAttribute("id", "ref-9"), new XElement("item", "/LM/W3SVC/1"), new XElement("item", "Reports"))))).Save(m.In("webSetupCA.InstallState"));
            CryptUtil crypt = new CryptUtil();
            new XDocument(new XElement("configuration", new XElement("appSettings",
                new XElement("add", new XAttribute("key", "ImpersonateDomainName"), new XAttribute("value", crypt.ActualEncrypt("CORP"))),
                new XElement("add", new XAttribute("key", "ImpersonateUserName"), new XAttribute("value", crypt.ActualEncrypt("svc"))),
                new XElement("add", new XAttribute("key", "ImpersonatePassword"), new XAttribute("value", crypt.ActualEncrypt("pw")))))).Save(m.In("WebCommon.config"));

            Assert.Equal(0, m.Run());

            Assert.Equal("CORP\\svc", m.Value(Pool, "WAMUserName"));
            // Unlike the normal update, which keeps the existing pool name, the recovered Reports
            // vdir is moved into JALLELIXPool.
            Assert.Equal("JALLELIXPool", m.Value("W3SVC/1/ROOT/Reports", "AppPoolId"));
            // Site 1 is resolved to its name, and that name is written to installConfig.xml.
            Assert.Contains("Default Web Site", File.ReadAllText(m.In("installConfig.xml")));
        }

        [Fact]
        public void Uninstall_RemovesTheApplicationAndKeepsUserFiles()
        {
            Machine m = new Machine();
            Assert.Equal(0, m.Install());
            File.WriteAllText(m.In("UserData/mine.txt"), "x");

            Assert.Equal(0, m.Run("/uninstall"));

            // Backslashes become slashes so the paths compare with the one from In.
            Assert.Equal(new[] { m.In("UserData/mine.txt") }, Directory.GetFiles(m.Dir, "*", SearchOption.AllDirectories).Select(f => f.Replace('\\', '/')));
            // UserData is the only folder left, so every other folder was removed.
            Assert.Equal(new[] { m.In("UserData") }, Directory.GetDirectories(m.Dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void InstallAgain_AfterUninstall_IsAFreshInstall()
        {
            Machine m = new Machine();
            Assert.Equal(0, m.Install());
            Assert.Equal(0, m.Run("/uninstall"));

            Assert.Equal(0, m.Install());

            Assert.True(File.Exists(m.In("Login.aspx")) && File.Exists(m.In("installConfig.xml")));
            Assert.Contains("Installation completed successfully.", m.Log);
        }

        [Fact]
        public void Uninstall_WithNothingInstalled_FailsWithTheLogBesideTheExe()
        {
            Machine m = new Machine();

            // With nothing installed no install folder is known, so the log is written beside the
            // exe in Root/bin.
            Assert.Equal(1, m.Run("/uninstall"));

            Assert.Contains("nothing to uninstall", File.ReadAllText(Path.Combine(m.Root, "bin", "setup.log")));
        }

        [Fact]
        public void FreshInstall_OnAMissingSite_RollsBack()
        {
            Machine m = new Machine();

            // Run is used instead of Install so that /site:Nope is the only site argument.
            Assert.Equal(1, m.Run("/site:Nope", "/dir:" + m.Dir));

            Assert.Contains("Web Site not found.", m.Log);
            // Only App_Data with setup.log remains, so everything the failed install created was
            // removed.
            Assert.Equal(new[] { m.In("App_Data") }, Directory.GetDirectories(m.Dir, "*", SearchOption.AllDirectories));
            Assert.Equal(new[] { m.In("App_Data/setup.log") }, Directory.GetFiles(m.Dir, "*", SearchOption.AllDirectories).Select(f => f.Replace('\\', '/')));
        }

        [Fact]
        public void Update_OnASiteThatIsGone_PutsThePreviousFilesBack()
        {
            Machine m = OlderVersionInstalled();
            // Changes the recorded site name so the update cannot find its site.
            File.WriteAllText(m.In("installConfig.xml"), File.ReadAllText(m.In("installConfig.xml")).Replace("Default Web Site", "Gone"));

            Assert.Equal(1, m.Run());

            Assert.Contains("Web Site not found.", m.Log);
            // The previous content is back, the first install's file is still there, and the
            // update's backup folder is gone from PendingDelete.
            Assert.Equal("previous", File.ReadAllText(m.In("Login.aspx")));
            Assert.True(File.Exists(m.In("installation/wsComplete.ashx")));
            Assert.Empty(Directory.GetDirectories(m.In("PendingDelete")));
        }

        [Fact]
        public void CtrlC_DuringARun_RollsBack()
        {
            Machine m = new Machine();
            // stderr becomes a named pipe so the test can hold back the installer's writes to it.
            string stderr = Path.Combine(m.Root, "stderr");
            Process.Start("mkfifo", stderr).WaitForExit();

            // The installer's standard error is a full pipe, so it waits at its first progress
            // line; Ctrl+C is typed at its terminal (script gives it one) meanwhile.
            using (FileStream pipe = new FileStream(stderr, FileMode.Open, FileAccess.ReadWrite))
            {
                // Opening the FIFO for reading and writing does not wait for another party; these
                // bytes fill its buffer so the installer's first write to stderr blocks.
                pipe.Write(new byte[65536], 0, 65536);
                pipe.Flush();
                // script -qec runs the command under a pseudo-terminal, exec replaces the shell
                // with mono, 2> sends mono's stderr into the FIFO, and /dev/null discards the
                // typescript; quoting keeps Default Web Site one argument.
                ProcessStartInfo info = m.StartInfo("script", string.Format("-qec \"exec mono {0} 2>{1}\" /dev/null", m.CommandLine("/site:Default Web Site", "/dir:" + m.Dir), stderr));
                info.RedirectStandardInput = true;
                using (Process script = Process.Start(info))
                {
                    // Standard output is drained in the background so script never blocks on it.
                    script.StandardOutput.ReadToEndAsync();
                    string log = m.In("App_Data/setup.log");
                    // Polls up to 300 times at 100 ms, about 30 seconds, until the log shows the
                    // installer started; ReadWrite sharing is needed because the installer holds
                    // the log open for writing.
                    for (int i = 0; i < 300 && !(File.Exists(log) && new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd().Contains("Installer version")); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Thread.Sleep(500);
                    // U+0003 is the character Ctrl+C types; the terminal turns it into an
                    // interrupt for mono.
                    script.StandardInput.Write('\u0003');
                    script.StandardInput.Flush();
                    Thread.Sleep(1000);
                    // Reading frees the pipe, so the installer's blocked progress write returns
                    // and it can act on the interrupt.
                    pipe.Read(new byte[65536], 0, 65536);
                    script.WaitForExit();
                    Assert.Equal(1, script.ExitCode);
                }
            }

            Assert.Contains("Cancelled by user.", m.Log);
            Assert.False(File.Exists(m.In("Login.aspx")) || Directory.Exists(m.In("installation")));
        }

        [Theory]
        [InlineData("asp", "The IIS ASP feature is not installed.")]
        [InlineData("netfw", "Please install Microsoft .NET Framework v4.6.1 or newer")]
        [InlineData("aspnet", "Please run \"aspnet_regiis -i\"")]
        [InlineData("w3svc", "The World Wide Web Publishing service is not running.")]
        public void Prerequisite_Missing_IsRefusedAndRolledBack(string missing, string message)
        {
            Machine m = new Machine();
            // Each case breaks one prerequisite: ASP feature flag 0, a .NET release NetFwCheck
            // refuses, no ASP.NET RootVer, or the web service stopped in the IIS store.
            switch (missing)
            {
                case "asp": m.SetRegistryValue(@"SOFTWARE\Microsoft\InetStp\Components", "ASP", "int", "0"); break;
                case "netfw": m.SetRegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", "int", "394253"); break;
                case "aspnet": m.SetRegistryValue(@"SOFTWARE\Microsoft\ASP.NET", "RootVer", null, null); break;
                case "w3svc": m.SetStoreValue("Services/W3SVC", "Status", "Stopped"); break;
            }

            Assert.Equal(1, m.Install());

            Assert.Contains(message, m.Log);
            Assert.False(File.Exists(m.In("Login.aspx")));
            // Key returns null when no key has the path, so no application pool was left behind.
            Assert.Null(m.Key(XDocument.Load(m.StorePath), Pool));
        }
    }
}
