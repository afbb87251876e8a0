/*
 * Gives each test a private folder under TestsRoot holding a copy of the seed windows folder and
 * of the built PelvoDex.exe with IISStandIn.dll, and runs the exe under mono with windir and
 * MONO_REGISTRY_PATH pointing into that copy. Tests read and change the IIS store, an XML file of
 * Key elements holding Property and Value elements, through Key, Values, Value, EditStore and
 * SetStoreValue, and Mono's file-based registry through RegistryValue and SetRegistryValue. Run
 * leaves the child's stderr in StdErr, and Log reads the install folder's setup log, so both show
 * the latest run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PelvoDex.Tests
{
    /// <summary>
    /// A copy of the stand-in machine (stubs/windows) and of the built installer in a folder of its
    /// own, run under mono as the start command runs it. Dir is the install folder.
    /// </summary>
    class Machine
    {
        /// <summary>
        /// The installer's product entry in the registry; tests read DisplayVersion, DisplayName
        /// and ProductDirectory here and plant older versions in it.
        /// </summary>
        public const string InstallProperties = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\E136A2EFAD04A6B4AB3D473E0DD174E1\InstallProperties";

        /// <summary>
        /// Every test's folders lie here; those of an earlier run are removed first.
        /// </summary>
        public static readonly string TestsRoot = Path.Combine(Path.GetTempPath(), "pelvodex-tests-" + Environment.UserName);

        /// <summary>
        /// A fresh 32-hex-digit folder name per instance keeps tests apart.
        /// </summary>
        public readonly string Root = Path.Combine(TestsRoot, Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by Run; null until Run has been called.
        /// </summary>
        public string StdErr;

        /// <summary>
        /// Runs once per process, before the first Machine, so this process's folders stay on disk
        /// until the next test run starts.
        /// </summary>
        static Machine()
        {
            if (Directory.Exists(TestsRoot))
            {
                Directory.Delete(TestsRoot, true);
            }
        }

        public Machine()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string seed = Path.Combine(baseDir, "windows");
            foreach (string file in Directory.GetFiles(seed, "*", SearchOption.AllDirectories))
            {
                // Substring keeps the leading separator of the relative part, so seed/registry/x
                // lands at Root/windows/registry/x.
                string target = Windir + file.Substring(seed.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            // The exe sits in Root/bin, which is where setup.log lands when no install folder is
            // known.
            File.Copy(Path.Combine(baseDir, "PelvoDex.exe"), Exe);
            File.Copy(Path.Combine(baseDir, "IISStandIn.dll"), Path.Combine(Root, "bin", "IISStandIn.dll"));
        }

        public string Windir { get { return Path.Combine(Root, "windows"); } }
        public string Exe { get { return Path.Combine(Root, "bin", "PelvoDex.exe"); } }
        public string Dir { get { return Path.Combine(Root, "app"); } }
        /// <summary>
        /// Throws if the installer has not written the log.
        /// </summary>
        public string Log { get { return File.ReadAllText(In("App_Data/setup.log")); } }

        public string In(string relPath)
        {
            return Path.Combine(Dir, relPath);
        }

        public ProcessStartInfo StartInfo(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // windir leads the IIS store to System32/inetsrv/MetaBase.xml in this copy,
            // MONO_REGISTRY_PATH moves the registry into it, and MONO_IOMAP=all lets mono map
            // Windows-style paths onto the file system.
            info.EnvironmentVariables["windir"] = Windir;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Windir, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TERM"] = "xterm";
            // Removed so HTTP requests to a local listener are not routed through a proxy from the
            // environment.
            foreach (string proxy in new[] { "http_proxy", "HTTP_PROXY" })
            {
                info.EnvironmentVariables.Remove(proxy);
            }
            return info;
        }

        /// <summary>
        /// The exe and its arguments in single quotes, as sh and mono's Process.Start both read them.
        /// </summary>
        public string CommandLine(params string[] args)
        {
            // CommandLine("/site:Default Web Site") gives '<Exe>' '/site:Default Web Site', one
            // argument with its spaces.
            return string.Join(" ", new[] { Exe }.Concat(args).Select(a => "'" + a + "'"));
        }

        public int Run(params string[] args)
        {
            using (Process process = Process.Start(StartInfo("mono", CommandLine(args))))
            {
                // stdout is drained in the background while stderr is read to the end, so neither
                // pipe fills and stalls the child.
                process.StandardOutput.ReadToEndAsync();
                StdErr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public int Install(params string[] args)
        {
            // Further arguments such as /vdir:Reports follow the site and folder.
            return Run(new[] { "/site:Default Web Site", "/dir:" + Dir }.Concat(args).ToArray());
        }

        // The IIS stand-in's store.
        public string StorePath { get { return Path.Combine(Windir, "System32", "inetsrv", "MetaBase.xml"); } }

        public XElement Key(XDocument store, string path)
        {
            // Paths match regardless of case; null when no key has the path, an exception when two
            // have it.
            return store.Root.Elements("Key").SingleOrDefault(k => string.Equals((string)k.Attribute("Path"), path, StringComparison.OrdinalIgnoreCase));
        }

        public string[] Values(string keyPath, string name)
        {
            // Gathers the Value children of every property of that name; the key must exist.
            return Key(XDocument.Load(StorePath), keyPath).Elements("Property")
                .Where(p => string.Equals((string)p.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Elements("Value")).Select(v => v.Value).ToArray();
        }

        public string Value(string keyPath, string name)
        {
            // null when the property is missing, an exception when it has more than one value.
            return Values(keyPath, name).SingleOrDefault();
        }

        public void EditStore(Action<XDocument> edit)
        {
            // Each call reloads the file, so changes the installer made since the last call are
            // kept.
            XDocument store = XDocument.Load(StorePath);
            edit(store);
            store.Save(StorePath);
        }

        /// <summary>
        /// Sets the string values of a property; none removes it.
        /// </summary>
        public void SetStoreValue(string keyPath, string name, params string[] values)
        {
            EditStore(store =>
            {
                XElement key = Key(store, keyPath);
                // Properties of that name in any case are removed first, so a name never appears
                // twice; an empty values array only removes it.
                key.Elements("Property").Where(p => string.Equals((string)p.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase)).Remove();
                if (values.Length > 0)
                {
                    key.Add(new XElement("Property", new XAttribute("Name", name), values.Select(v => new XElement("Value", v))));
                }
            });
        }

        // The registry, in Mono's format: a folder a key, lower case, values in values.xml.
        private string RegistryFile(string keyPath)
        {
            // InstallProperties maps to
            // Windir/registry/LocalMachine/software/microsoft/windows/... in lower case, ending in
            // values.xml.
            return Path.Combine(Windir, "registry", "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        public string RegistryValue(string keyPath, string name)
        {
            string file = RegistryFile(keyPath);
            // null when the key's file or the value is missing.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault() : null;
        }

        /// <summary>
        /// Sets a value of Mono's type name (string, int), or removes it when value is null.
        /// </summary>
        public void SetRegistryValue(string keyPath, string name, string type, string value)
        {
            string file = RegistryFile(keyPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A new key gets its folder and an empty values document.
            XDocument doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // Any earlier value of the name is dropped first, so setting and removing share one
            // path.
            doc.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            if (value != null)
            {
                doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
            }
            doc.Save(file);
        }
    }
}
