using System;
using System.Linq;

namespace PelvoDex
{
    /// <summary>
    /// Console start of the installer:
    /// &lt;exe&gt; [/silent] [/uninstall] [/site:NAME] [/dir:PATH] [/vdir:NAME] [/domain:NAME /user:NAME /password:TEXT]
    /// Installs when nothing is installed, updates an installed version, or uninstalls it. Standard
    /// output goes to the setup log; the progress is shown on standard error. Exit code 0 on
    /// success, 1 otherwise.
    /// </summary>
    class Program
    {
        public enum EStage { stage_0_49, stage_50_100, rollback_0_49, rollback_50_100 }

        public static ConsoleRedirect consoleRedirect;
        public static Exception exception;
        public static InstallConfig installConfig;
        public static bool jallelixExists;
        public static bool silent;
        public static volatile bool cancelled;
        public static bool isRollingBack;

        static int Main(string[] args)
        {
            consoleRedirect = new ConsoleRedirect();
            bool success = false;

            try
            {
                success = Run(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            consoleRedirect.Dispose();
            return success ? 0 : 1;
        }

        private static bool Run(string[] args)
        {
            silent = HasArg(args, "silent");

            // Ctrl+C only asks the Installer to stop, so it rolls back before the process ends.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                cancelled = true;
            };

            InstalledJallelixInfo installedJallelixInfo = InstalledJallelixInfo.Find();
            jallelixExists = installedJallelixInfo != null;
            bool success;

            if (HasArg(args, "uninstall"))
            {
                if (!jallelixExists)
                {
                    Console.WriteLine("JALLELIX is not installed, so there is nothing to uninstall.");
                    return false;
                }

                using (Installer installer = new Installer())
                {
                    return installer.Uninstall(installedJallelixInfo);
                }
            }

            if (jallelixExists)
            {
                installConfig = InstallConfig.ReadFromFile(installedJallelixInfo.jallelixFolderPath) ?? InstallConfig.ReadFromMSIInstall(installedJallelixInfo.jallelixFolderPath);
                if (installConfig == null)
                {
                    // Uninstall leaves the registry entry behind, so this is installed afresh.
                    Console.WriteLine("The settings of the installed JALLELIX in \"{0}\" cannot be read, so a fresh install follows.", installedJallelixInfo.jallelixFolderPath);
                    jallelixExists = false;
                }
            }

            if (!jallelixExists)
            {
                installConfig = new InstallConfig();
                installConfig.siteName = GetArg(args, "site") ?? installConfig.siteName;
                installConfig.dirPath = GetArg(args, "dir") ?? installConfig.dirPath;
                installConfig.vDirName = GetArg(args, "vdir") ?? installConfig.vDirName;
                installConfig.domain = GetArg(args, "domain");
                installConfig.username = GetArg(args, "user");
                installConfig.password = GetArg(args, "password");
                installConfig.useDefIdentity = installConfig.username == null;
            }

            Console.WriteLine(installConfig);

            using (Installer installer = new Installer())
            {
                success = jallelixExists ? installer.UpdateInstall(installedJallelixInfo) : installer.FreshInstall(installConfig);
            }

            if (success && !silent)
            {
                // A silent run has already called the site inside the Installer.
                try
                {
                    WebSiteInfo site = Installer.GetWebSiteInfo(installConfig.siteName);
                    Installer.CreateShortcut(installConfig.dirPath, new CallWSComplete(site.metabasePath, installConfig.vDirName).urlLogin);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The desktop shortcut was not created: {0}", ex.Message);
                }
            }

            return success;
        }

        /// <summary>
        /// Shows the percentage of the whole run on standard error: the stage gives the range,
        /// 0-49 or 50-100, and step of stepMax the place in it.
        /// </summary>
        public static void SetProgress(EStage stage, int step, int stepMax)
        {
            if (silent || stepMax <= 0)
            {
                return;
            }

            bool firstHalf = stage == EStage.stage_0_49 || stage == EStage.rollback_0_49;
            int percent = firstHalf ? 49 * (step + 1) / stepMax : 50 + 50 * (step + 1) / stepMax;
            Console.Error.WriteLine("{0}{1}%", isRollingBack ? "Rolling back: " : "", percent);
        }

        private static bool HasArg(string[] args, string name)
        {
            return args.Any(arg => string.Equals(arg, "/" + name, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetArg(string[] args, string name)
        {
            string prefix = "/" + name + ":";
            string arg = args.LastOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return arg == null ? null : arg.Substring(prefix.Length);
        }
    }
}
