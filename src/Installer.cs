/*
 * Installs, updates or uninstalls the application's files in a folder from a zip package embedded
 * in the assembly, then configures IIS for it. Before any file is written, existing files that the
 * run will replace or remove are moved into a PendingDelete subfolder named after the run's start
 * time. If any step fails or the user cancels, Rollback deletes extracted files and created
 * folders and moves the saved files back. On success, that subfolder is emptied instead. The four
 * tracking lists and the success flag are shared by all steps, and Dispose reports the final
 * outcome from that flag.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using PelvoDex.SysConfig;

namespace PelvoDex
{
    /// <summary>
    /// Holds the state of one install or uninstall run. Create one instance per run: the start time
    /// and tracking lists are not reset between calls, and Dispose should follow the Install or
    /// Uninstall call so it can report the result.
    /// </summary>
    class Installer : IDisposable
    {
        /// <summary>
        /// Fourteen digits, year down to second. It is used both to name a run's PendingDelete
        /// subfolder and to parse those names back, so both directions must use the same format.
        /// </summary>
        private static readonly string timestampFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// Set once at construction and used to locate this run's PendingDelete subfolder when
        /// moving, restoring and cleaning up, so every step of a run works in the same subfolder.
        /// </summary>
        private DateTime startDateTime;
        private const string pendingDeleteDirName = "PendingDelete";

        /// <summary>
        /// Paths relative to the install folder, with backslashes, of files moved into
        /// PendingDelete; rollback moves each of them back to the same relative path.
        /// </summary>
        private List<string> relMovedFileList = new List<string>();
        /// <summary>
        /// Relative paths of whole directories moved into PendingDelete; each entry ends with a
        /// backslash, as read from the package's list of old folders.
        /// </summary>
        private List<string> relMovedDirList = new List<string>();
        /// <summary>
        /// Relative paths of files written by ExtractPackage; rollback deletes them, and after
        /// extraction they receive their recorded timestamps.
        /// </summary>
        private List<string> relExtractedFileList = new List<string>();
        /// <summary>
        /// Absolute paths of folders created during extraction, in creation order with parents
        /// before children; rollback deletes them in reverse order.
        /// </summary>
        private List<string> absCreatedDirList = new List<string>();

        /// <summary>
        /// Starts true and is cleared by any failed step or by cancellation seen inside a helper;
        /// Install, Uninstall and Dispose all read it.
        /// </summary>
        private bool success = true;

        public Installer()
        {
            this.startDateTime = DateTime.Now;
        }

        /// <summary>
        /// Reads the file version from the version resource of the calling assembly's file on disk.
        /// </summary>
        private string GetInstallerVersion()
        {   
            // Get Assembly (dll) Version from Assembly Info
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion;
        }
        
        /// <summary>
        /// The folder path is given a trailing backslash because every later path is built by plain
        /// concatenation, for example "C:\\App" becomes "C:\\App\\" so that "bin\\x.dll" is
        /// appended as "C:\\App\\bin\\x.dll". A null version tells Install that this is a fresh
        /// install.
        /// </summary>
        public bool FreshInstall(InstallConfig installConfig)
        {
            string jallelixFolderPath = installConfig.dirPath;
            if (!jallelixFolderPath.EndsWith("\\"))
            {
                jallelixFolderPath += "\\";
            }

            return Install(jallelixFolderPath, null);
        }

        /// <summary>
        /// Passes the stored folder path unchanged, so it must already end with a backslash for the
        /// concatenated paths in Install to be correct.
        /// </summary>
        public bool UpdateInstall(InstalledJallelixInfo installedJallelixInfo)
        {
            string jallelixFolderPath = installedJallelixInfo.jallelixFolderPath;

            return Install(jallelixFolderPath, installedJallelixInfo.jallelixVersion);
        }

        /// <summary>
        /// Uninstalls from the recorded folder, passing the recorded version for the newer-version
        /// check.
        /// </summary>
        public bool Uninstall(InstalledJallelixInfo installedJallelixInfo)
        {            
            string jallelixFolderPath = installedJallelixInfo.jallelixFolderPath;            

            return Uninstall(jallelixFolderPath, installedJallelixInfo.jallelixVersion);
        }

        /// <summary>
        /// Looks the site up by exact, case-sensitive name among the IIS sites. It returns null
        /// when no site matches and throws when more than one matches.
        /// </summary>
        internal static WebSiteInfo GetWebSiteInfo(string siteName)
        {
            return IISManager.GetWebSiteList().Where(wi => wi.name == siteName).SingleOrDefault();
        }

        /// <summary>
        /// Order matters here. The version check runs before any file is touched, so that early
        /// return needs no rollback. Files are moved aside before extraction so that extracted
        /// files never land on existing ones. IIS configuration runs only after a full extraction.
        /// Any failure up to and including IIS setup triggers Rollback. Failures while writing the
        /// registry or the config file are only logged and do not change the result.
        /// </summary>
        private bool Install(string jallelixFolderPath, JallelixVersion jallelixVersion)
        {
            Program.consoleRedirect.SetJALLELIXPath(jallelixFolderPath);

            InstallerVersion installerVersion = new InstallerVersion(GetInstallerVersion());

            string strCurrVersion = (jallelixVersion != null ? jallelixVersion.Print() : "none");

            Console.WriteLine("Current version: {0}", strCurrVersion);
            Console.WriteLine("Installer version: {0}", installerVersion.Print());

            // Refuses to downgrade: when the installed version is newer than this installer,
            // nothing is moved or written.
            if (jallelixVersion != null && jallelixVersion.IsNewerThan(installerVersion))
            {
                Program.exception = new Exception("A newer version of Enhanced BI is already installed.");
                success = false;
                return success;
            }

            // Empties PendingDelete subfolders left by earlier runs before this run adds its own.
            TryRemoveOldPendingDelete(jallelixFolderPath);

            // Move files to be extracted to PendingDelete folder.
            try
            {
                // Any exception thrown here stops the remaining moves and the extraction, and the
                // lists filled so far tell Rollback what to undo. Cancellation inside these
                // helpers clears success without throwing, and later helpers in this block still
                // run.
                MoveKnownFilesToPendingDelete(jallelixFolderPath);
                MoveFilesToDeleteToPendingDelete(jallelixFolderPath);
                MoveFilesOfCertainExtToPendingDelete(jallelixFolderPath);
                ExtractPackage(jallelixFolderPath);
            }
            catch (Exception ex)
            {
                Program.exception = ex;
                success = false;
            }
            
            // Also false when ExtractPackage or a move step saw a cancellation, so IIS is only
            // configured after a complete extraction.
            if (success)
            {
                WebSiteInfo webSiteInfo = GetWebSiteInfo(Program.installConfig.siteName);

                if (webSiteInfo == null)
                {
                    Program.exception = new Exception("Web Site not found.");
                    success = false;
                }
                else
                {
                    try
                    {
                        string environmentMachineName = Environment.MachineName;
                        string iwDomainName;
                        string iwusername;
                        string iwuserpass;
                        Boolean iwuserIsLocalUser;

                        // With the default identity, the user is treated as a local account on
                        // this machine. Otherwise the configured domain is used, and an empty
                        // domain falls back to the machine name.
                        if (Program.installConfig.useDefIdentity)
                        {
                            iwDomainName = environmentMachineName;
                            GetDefWinUserDetails(out iwuserIsLocalUser, out iwusername, out iwuserpass);
                        }
                        else
                        {
                            iwDomainName = Program.installConfig.domain;
                            iwusername = Program.installConfig.username;
                            iwuserpass = Program.installConfig.password;

                            if (string.IsNullOrEmpty(iwDomainName))
                            {
                                iwDomainName = environmentMachineName;
                            }
                                                       
                            // The comparison ignores case, so a domain of "web01" on machine
                            // "WEB01" counts as a local user, and so does an empty domain, since
                            // it was replaced by the machine name above.
                            iwuserIsLocalUser =  (environmentMachineName.ToLower() == iwDomainName.ToLower());
                        }

                        SysConfigManager sysConfigManager = new SysConfigManager(
                            Program.installConfig.dirPath,
                            webSiteInfo.metabasePath, 
                            Program.installConfig.vDirName,
                            iwDomainName,
                            iwuserIsLocalUser,
                            iwusername,
                            iwuserpass,
                            Program.jallelixExists
                            );
                        // Exceptions from this call and from the IIS steps after it land in the
                        // catch below and lead to a full rollback of the file changes.
                        sysConfigManager.Work();
                        WebConfigHelper.ResetWebConfig(Program.installConfig.dirPath);
                        AppPoolHelper.MakeSureAspNetV40IsapiIsAllowedInIIS();
                        AppPoolHelper.SetAppPoolToNetV40IfNeeded(webSiteInfo.metabasePath, Program.installConfig.vDirName);
                        var iisVersion = AppPoolHelper.GetIISVersion();
                        if (iisVersion != null && iisVersion >= 8) // IIS 8.0 or above (Windows 8 or Server 2012 or above)
                            AppPoolHelper.EnableAppInitialization(Program.installConfig.siteName, Program.installConfig.vDirName);
                        AppPoolHelper.StartAppPool();
                    }
                    catch (Exception ex)
                    {
                        Program.exception = ex;
                        success = false;
                    }                    
                }
            }

            // On failure, nothing is written to the registry or config file, and PendingDelete
            // keeps this run's saved files until Rollback moves them back.
            if (!success)
            {
                Rollback(jallelixFolderPath, this.relMovedFileList, this.relMovedDirList, this.relExtractedFileList, this.absCreatedDirList);
            }
            else
            {
                // A fresh install writes a new registry entry with the folder path, while an
                // update modifies the existing one based on the old version.
                try
                {
                    if (jallelixVersion != null)
                    {
                        installerVersion.UpdateRegistry(jallelixVersion);
                    }
                    else
                    {
                        installerVersion.WriteToRegistry(jallelixFolderPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                try
                {
                    Program.installConfig.WriteToFile();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                // Deletes the replaced files only now, after success is certain, because until
                // this point they were still needed for a possible rollback.
                TryRemovePendingDelete(jallelixFolderPath, this.startDateTime);

                // In silent mode, the site is looked up again and the completion call is sent to
                // it. When the site can't be found at this point, the call is skipped without
                // affecting the result.
                if (Program.silent)
                {
                    var webSiteInfo = GetWebSiteInfo(Program.installConfig.siteName);

                    if (webSiteInfo != null)
                    {
                        CallWSComplete callWSComplete = new CallWSComplete(webSiteInfo.metabasePath, Program.installConfig.vDirName);
                        callWSComplete.Call();
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Runs the same version check and move steps as Install, but with throwOnError false for
        /// the package-based moves. A locked file then stays in place instead of aborting the
        /// uninstall. No files are extracted, so a rollback here only moves saved files back.
        /// </summary>
        private bool Uninstall(string jallelixFolderPath, JallelixVersion jallelixVersion)
        {
            // Called before any output, so the uninstall log is not written into the folder that
            // is about to be removed.
            Program.consoleRedirect.SetSkipWritingToFile();

            InstallerVersion installerVersion = new InstallerVersion(GetInstallerVersion());

            string strCurrVersion = (jallelixVersion != null ? jallelixVersion.Print() : "none");

            Console.WriteLine("Current version: {0}", strCurrVersion);
            Console.WriteLine("Installer version: {0}", installerVersion.Print());

            if (jallelixVersion != null && jallelixVersion.IsNewerThan(installerVersion))
            {
                Program.exception = new Exception("A newer version of Enhanced BI is installed. Please use a newer installer to uninstall it.");
                success = false;
                return success;
            }

            TryRemoveOldPendingDelete(jallelixFolderPath);

            // Move installed files to PendingDelete folder.
            try
            {
                // Key configuration files are moved first, and any failure to move one throws, so
                // the uninstall stops before any package file is touched.
                MoveKeyFilesToPendingDelete(jallelixFolderPath);
                MoveKnownFilesToPendingDelete(jallelixFolderPath, false);
                MoveFilesToDeleteToPendingDelete(jallelixFolderPath, false);
                MoveFilesOfCertainExtToPendingDelete(jallelixFolderPath, false);
            }
            catch (Exception ex)
            {
                Program.exception = ex;
                success = false;
            }

            // Because extraction never ran, relExtractedFileList and absCreatedDirList are still
            // empty, so Rollback here only restores moved files and directories.
            if (!success)
            {
                Rollback(jallelixFolderPath, this.relMovedFileList, this.relMovedDirList, this.relExtractedFileList, this.absCreatedDirList);
            }
            else
            {
                TryRemovePendingDelete(jallelixFolderPath, this.startDateTime);

                // Runs after PendingDelete is emptied so that the pruning below sees as many empty
                // folders as possible.
                DeleteKnownLeftoverFiles(jallelixFolderPath);

                // Removes only folders that end up with no files at all. Data the uninstall did
                // not move, such as UserData content, keeps its folders and the install folder in
                // place.
                DeleteEmptyDirsOnly(jallelixFolderPath);
            }

            return success;
        }

        /// <summary>
        /// Creates a desktop shortcut by writing a temporary VBScript file and running it.
        /// </summary>
        public static void CreateShortcut(string jallelixDir, string url)
        {
            if (!jallelixDir.EndsWith("\\"))
            {
                jallelixDir += "\\";
            }

            // GetTempFileName creates an empty file with a unique name; it is then renamed with a
            // .vbs extension so that starting it runs it as a script.
            string filePath = Path.GetTempFileName();
            // The first argument is evaluated before the assignment in the second, so the file
            // moves from the original temp name to that name plus ".vbs", and filePath then holds
            // the new name.
            File.Move(filePath, filePath = filePath + ".vbs");

            // {0} is a double quote, so each {0}...{0} pair becomes a VBScript string literal, and
            // {1} and {2} are escaped before insertion. The icon path is the install folder with
            // its trailing backslash plus Install\\logoSmall.ico.
            string vbs = String.Format(@"Set Shell = CreateObject({0}WScript.Shell{0})
                DesktopPath = Shell.SpecialFolders({0}Desktop{0})
                Set link = Shell.CreateShortcut(DesktopPath & {0}\Enhanced BI.lnk{0})
                link.Description = {0}Enhanced BI{0}
                link.IconLocation = {0}{1}Install\logoSmall.ico{0}
                link.TargetPath = {0}{2}{0}
                link.Save", "\"", EscapeVbsString(jallelixDir), EscapeVbsString(url));

            // Saved as UTF-16 so that non-ASCII characters in the folder path or URL reach the
            // script intact.
            File.WriteAllText(filePath, vbs, Encoding.Unicode);

            using (Process process = new Process
            {
                StartInfo = { FileName = filePath }
            })
            {
                process.Start();
                // Waits at most five seconds, and the temporary script is deleted afterwards in
                // either case.
                process.WaitForExit(5000);
            }

            File.Delete(filePath);
        }

        /// <summary>
        /// VBScript escapes a double quote inside a string literal by doubling it, so a value like
        /// a"b becomes a""b. A null value is returned unchanged.
        /// </summary>
        private static string EscapeVbsString(string value)
        {
            return value == null ? value : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Supplies the identity used when the default identity option is set: a local account with
        /// a fixed user name and password.
        /// </summary>
        public static void GetDefWinUserDetails(out Boolean isLocalUser, out string impUser, out string impPass)
        {
            isLocalUser = true;
            impUser = "JALLELIXWinUser";
            impPass = "<DEFAULT_IDENTITY_PASSWORD>";
        }        

        /// <summary>
        /// Turns a run's start time into the name of its PendingDelete subfolder.
        /// </summary>
        private string DateTimeToFolderName(DateTime timestamp)
        {
            return timestamp.ToString(timestampFormat);
        }

        /// <summary>
        /// Reverses DateTimeToFolderName. Any folder name that is not exactly fourteen digits
        /// forming a valid time yields null, so unrelated folders in PendingDelete are ignored.
        /// </summary>
        private DateTime? FolderNameToDateTime(string folderName)
        {
            DateTime dateTime;
            if (DateTime.TryParseExact(folderName, timestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
            {
                return dateTime;
            }
            return null;
        }

        /// <summary>
        /// Cleans up after earlier runs, whose subfolders may remain when a file in them was locked
        /// or a rollback could not restore everything. All errors are swallowed, and the
        /// PendingDelete folder itself is left in place.
        /// </summary>
        private void TryRemoveOldPendingDelete(string installPath)
        {
            try
            {
                DirectoryInfo pendingDeleteFolder = new DirectoryInfo(installPath + pendingDeleteDirName + "\\");

                if (pendingDeleteFolder.Exists)
                {
                    var subfolders = pendingDeleteFolder.GetDirectories();

                    foreach (DirectoryInfo subfolder in subfolders)
                    {
                        // The parsed time is turned back into the same folder name inside
                        // TryRemovePendingDelete, so only subfolders that match the format exactly
                        // are emptied.
                        DateTime? timestamp = FolderNameToDateTime(subfolder.Name);
                        if (timestamp.HasValue)
                        {
                            TryRemovePendingDelete(installPath, timestamp.Value);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes one run's subfolder on a best-effort basis. A missing folder, or any error,
        /// leaves things as they are without failing the run.
        /// </summary>
        private void TryRemovePendingDelete(string installPath, DateTime timestamp)
        {
            try
            {
                DirectoryInfo subDir = new DirectoryInfo(installPath + pendingDeleteDirName + "\\" + DateTimeToFolderName(timestamp));

                if (subDir.Exists)
                {
                    EmptyFolder(subDir);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes depth-first, files first and then subfolders, and then tries the folder itself.
        /// A file that can't be deleted stays, and its folder then also stays, because deleting a
        /// folder that is not empty throws and that exception is swallowed.
        /// </summary>
        private void EmptyFolder(DirectoryInfo directoryInfo)
        {
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
            foreach (DirectoryInfo subfolder in directoryInfo.GetDirectories())
            {
                EmptyFolder(subfolder);
            }

            try
            {
                directoryInfo.Delete();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes files that the uninstall does not move but that would otherwise keep their
        /// folders from being pruned. Missing files are skipped and failed deletes are ignored.
        /// </summary>
        private void DeleteKnownLeftoverFiles(string installPath)
        {
            List<string> leftoverFiles = new List<string>
            {
                "App_Data\\setup.log",
                "App_Data\\installState.txt",
                "UserData\\SysAdmin\\log\\log.txt"
            };

            // Adds every file in App_Data\\Temp matching the pattern, in that folder only and not
            // in its subfolders, to the fixed list above.
            DirectoryInfo tempDir = new DirectoryInfo(Path.Combine(installPath, "App_Data\\Temp"));
            if (tempDir.Exists)
            {
                FileInfo[] regFiles = tempDir.GetFiles("Office*FixPatternFilled.reg", SearchOption.TopDirectoryOnly);
                foreach (FileInfo regFile in regFiles)
                {
                    leftoverFiles.Add("App_Data\\Temp\\" + regFile.Name);
                }
            }

            foreach (string relFilePath in leftoverFiles)
            {
                string absFilePath = Path.Combine(installPath, relFilePath);

                if (File.Exists(absFilePath))
                {
                    try
                    {
                        File.Delete(absFilePath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Starts pruning at the install folder itself, which is also deleted when it ends up
        /// empty.
        /// </summary>
        private void DeleteEmptyDirsOnly(string installPath)
        {
            DirectoryInfo jallelixDir = new DirectoryInfo(installPath);
            if (jallelixDir.Exists)
            {
                DeleteEmptyDirsOnly(jallelixDir);
            }
        }

        /// <summary>
        /// Post-order pass: children are pruned before their parent is checked. For example, with
        /// A\\B holding nothing, B is deleted first, then A, now empty, is deleted too.
        /// </summary>
        private void DeleteEmptyDirsOnly(DirectoryInfo directoryInfo)
        {
            DirectoryInfo[] subfolders = directoryInfo.GetDirectories();
            foreach (DirectoryInfo subfolder in subfolders)
            {
                DeleteEmptyDirsOnly(subfolder);
            }

            // Rechecked after recursion because the subfolders may have just been deleted; a
            // folder with any file anywhere below it survives.
            bool hasChildren = directoryInfo.GetFiles().Any() || directoryInfo.GetDirectories().Any();

            if (!hasChildren)
            {
                try
                {
                    directoryInfo.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lists every part in the embedded package as a path relative to the install folder,
        /// including the special .info entries.
        /// </summary>
        private List<string> GetPackageRelFileList()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = "PelvoDex.package.zip";
            using (Stream input = assembly.GetManifestResourceStream(resource))
            using (Package package = Package.Open(input, FileMode.Open, FileAccess.Read))
            {
                List<string> partPathList = new List<string>();

                foreach (PackagePart part in package.GetParts())
                {
                    string relFilePath = part.Uri.OriginalString;
                    // Part URIs start with "/" and use forward slashes, so "/bin/App.dll" becomes
                    // "bin\\App.dll", the form used in all relative paths here.
                    partPathList.Add(relFilePath.Substring(1).Replace("/", "\\"));
                }

                return partPathList;
            }
        }

        /// <summary>
        /// Reads the package's list of old paths to remove. A line ending in a backslash is a
        /// directory, and every other line is a file. Returns true only when that entry exists and
        /// has at least one line; otherwise both lists stay empty.
        /// </summary>
        private bool GetOldFilesToDelList(out List<string> oldFilesToDelList, out List<string> oldDirsToDelList)
        {
            oldFilesToDelList = new List<string>();
            oldDirsToDelList = new List<string>();

            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = "PelvoDex.package.zip";
            using (Stream input = assembly.GetManifestResourceStream(resource))
            using (Package package = Package.Open(input, FileMode.Open, FileAccess.Read))
            {
                foreach (PackagePart part in package.GetParts())
                {
                    string relFilePath = part.Uri.OriginalString;
                    if (relFilePath.Substring(1).Replace("/", "\\") == "_oldfilestodel.info")
                    {
                        List<string> linesInFile = GetLinesFromFile(part);

                        if (linesInFile.Any())
                        {
                            foreach (string relPath in linesInFile)
                            {
                                // Directory entries keep their trailing backslash, which also
                                // makes the later concatenated destination paths end in a
                                // backslash.
                                if (relPath.EndsWith("\\"))
                                {
                                    oldDirsToDelList.Add(relPath);
                                }
                                else
                                {
                                    oldFilesToDelList.Add(relPath);
                                }
                            }

                            // Returns on the first matching entry; parts after it are not read.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes each package part to the same relative path under installPath and records what it
        /// writes for Rollback. The .info entries are not written as files: one supplies file
        /// timestamps, one lists empty folders to create, and one is skipped.
        /// </summary>
        private void ExtractPackage(string installPath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = "PelvoDex.package.zip";

            Dictionary<string, DateTime> dictLastWriteTimestamp = new Dictionary<string, DateTime>();

            using (Stream input = assembly.GetManifestResourceStream(resource))
            using (Package package = Package.Open(input, FileMode.Open, FileAccess.Read))
            {
                int stepCount = 0;
                // The maximum counts every part, including the .info entries, while the counter
                // only advances for extracted files.
                int stepMax = package.GetParts().Count();

                foreach (PackagePart part in package.GetParts())
                {
                    string relFilePath = part.Uri.OriginalString;
                    relFilePath = relFilePath.Substring(1).Replace("/", "\\");

                    // Timestamps are only stored here and applied after the loop, because this
                    // entry may appear anywhere in the part order and writing a file's contents
                    // would reset its last-write time.
                    if (relFilePath == "_timestamps.info")
                    {
                        dictLastWriteTimestamp = ReadDictLastWriteTimestamp(part);
                    }
                    else if (relFilePath == "_emptyfolders.info")
                    {
                        List<string> emptyFolderList = GetLinesFromFile(part);
                        CreateEmptyFolders(installPath, emptyFolderList);
                    }
                    else if (relFilePath == "_oldfilestodel.info")
                    {
                        // not extracted; read by GetOldFilesToDelList
                    }
                    else
                    {
                        // installPath must end with a backslash for this concatenation to give a
                        // valid path.
                        string absFilePath = installPath + relFilePath;

                        string absDirPath = Path.GetDirectoryName(absFilePath);
                        // Only folders that did not exist are recorded, so Rollback removes
                        // exactly the folders this run created.
                        if (!Directory.Exists(absDirPath))
                        {
                            this.absCreatedDirList.AddRange(CreateDirectoryTree(absDirPath));
                        }

                        // OpenWrite neither creates anew nor truncates an existing file, so this
                        // relies on any previous file at this path having been moved to
                        // PendingDelete first; otherwise leftover bytes of a longer old file would
                        // remain.
                        using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                        using (Stream destination = File.OpenWrite(absFilePath))
                        {
                            byte[] buffer = new byte[4096];
                            int read;

                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                destination.Write(buffer, 0, read);
                            }
                        }

                        this.relExtractedFileList.Add(relFilePath);

                        Program.SetProgress(Program.EStage.stage_50_100, stepCount, stepMax);
                        stepCount++;

                        // Checked after each file. Returning here skips the timestamp pass, and
                        // the files written so far are already in relExtractedFileList for
                        // Rollback.
                        if (Program.cancelled)
                        {
                            success = false;
                            return;
                        }
                    }
                }
            }

            // Each file whose relative path, compared exactly and with case, is a key in the
            // timestamp map gets that last-write time; missing keys and failures are skipped.
            foreach (string relFilePath in this.relExtractedFileList)
            {
                try
                {
                    DateTime lastWriteTimestamp;
                    if (dictLastWriteTimestamp.TryGetValue(relFilePath, out lastWriteTimestamp))
                    {
                        File.SetLastWriteTimeUtc(installPath + relFilePath, lastWriteTimestamp);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads a part as text, one entry per line. Empty lines are kept, so callers must tolerate
        /// empty strings.
        /// </summary>
        private List<string> GetLinesFromFile(PackagePart part)
        {
            List<string> lines = new List<string>();

            using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(source))
            {
                while (!reader.EndOfStream)
                {
                    lines.Add(reader.ReadLine());
                }
            }

            return lines;
        }

        /// <summary>
        /// Empty lines are skipped. Each listed folder is created with all missing parents, and
        /// each created folder is recorded so that Rollback can remove it.
        /// </summary>
        private void CreateEmptyFolders(string installPath, List<string> emptyFolderList)
        {
            if (emptyFolderList != null && emptyFolderList.Any())
            {
                foreach (string emptyFolder in emptyFolderList)
                {
                    if (!string.IsNullOrEmpty(emptyFolder))
                    {
                        string absEmptyFolderPath = installPath + emptyFolder;
                        if (!Directory.Exists(absEmptyFolderPath))
                        {
                            this.absCreatedDirList.AddRange(CreateDirectoryTree(absEmptyFolderPath));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each line has a relative path, a tab, and a FILETIME value. A line without a tab, or
        /// with a value that is not a number, throws, and the exception aborts the extraction and
        /// leads to Rollback in Install.
        /// </summary>
        private Dictionary<string, DateTime> ReadDictLastWriteTimestamp(PackagePart part)
        {
            Dictionary<string, DateTime> dictLastWriteTimestamp = new Dictionary<string, DateTime>();

            using (Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(source))
            {
                string cont = reader.ReadToEnd();
                // Normalises line endings and drops blank lines, so a trailing newline adds no
                // entry.
                string[] lines = cont.Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (string line in lines)
                {
                    string[] parts = line.Split(new[] { '\t' });
                    string relFilePath = parts[0];
                    long ticks = Int64.Parse(parts[1]);

                    // FromFileTimeUtc reads the number as 100-nanosecond intervals since 1601 UTC.
                    // When a path appears twice, the later line wins.
                    dictLastWriteTimestamp[relFilePath] = DateTime.FromFileTimeUtc(ticks);
                }
            }

            return dictLastWriteTimestamp;
        }

        /// <summary>
        /// Creates each missing folder from the drive root down and returns only the ones it
        /// actually created, each with a trailing backslash. For example, for "C:\\App\\bin\\x"
        /// with only "C:\\App\\" existing, it returns "C:\\App\\bin\\" and "C:\\App\\bin\\x\\".
        /// </summary>
        private List<string> CreateDirectoryTree(string absDirPath)
        {
            absDirPath = absDirPath.Replace("/", "\\");

            string driveRoot = Path.GetPathRoot(absDirPath).Replace("/", "\\");
            if (!driveRoot.EndsWith("\\"))
            {
                driveRoot += "\\";
            }

            // Strips the root so that splitting on backslashes yields only folder names; the root
            // itself is assumed to exist and is never created or returned.
            if (absDirPath.StartsWith(driveRoot))
            {
                absDirPath = absDirPath.Substring(driveRoot.Length);
            }

            string[] folders = absDirPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            string accumDirPath = driveRoot;

            List<string> absCreatedDirList = new List<string>();

            // Each level is appended to the accumulated path and created only when missing, so the
            // result is parent-first, which is the order DeleteDirs reverses.
            for (int i = 0; i < folders.Length; i++)
            {
                accumDirPath += folders[i] + "\\";
                if (!Directory.Exists(accumDirPath))
                {
                    Directory.CreateDirectory(accumDirPath);
                    absCreatedDirList.Add(accumDirPath);
                }
            }

            return absCreatedDirList;
        }

        /// <summary>
        /// Returns this run's backup folder, PendingDelete\\&lt;start time&gt;\\, with a trailing
        /// backslash, creating it if needed.
        /// </summary>
        private string CreatePendingDeleteSubDir(string installPath)
        {
            string pendingDeletePath = installPath + pendingDeleteDirName + "\\";
            if (!Directory.Exists(pendingDeletePath))
            {
                Directory.CreateDirectory(pendingDeletePath);
            }

            // Derived from startDateTime rather than the current time, so every call in one run
            // returns the same folder, and RestoreFilesFromPendingDelete can rebuild the same path
            // later.
            string pendingDeleteSubDirPath = pendingDeletePath + DateTimeToFolderName(startDateTime) + "\\";
            if (!Directory.Exists(pendingDeleteSubDirPath))
            {
                Directory.CreateDirectory(pendingDeleteSubDirPath);
            }

            return pendingDeleteSubDirPath;
        }

        /// <summary>
        /// Moves the configuration files at the top of the install folder aside during uninstall.
        /// Unlike the package-based moves, a failed move always throws, which aborts the uninstall
        /// before package files are moved.
        /// </summary>
        private void MoveKeyFilesToPendingDelete(string installPath)
        {
            // WebInstance-*.config
            // installConfig.xml
            // webSetupCA.InstallState
            // webSetupCA_copy.InstallState
            // WebCommon.config

            List<string> keyFiles = new List<string>
            {
                "installConfig.xml",
                "webSetupCA.InstallState",
                "webSetupCA_copy.InstallState",
                "WebCommon.config"
            };

            // Adds every WebInstance-*.config found directly in the install folder, by file name
            // only, to the fixed list.
            string[] WebInstanceConfigFileNames = Directory.GetFiles(installPath, "WebInstance-*.config", SearchOption.TopDirectoryOnly);
            foreach (string WebInstanceConfigFileName in WebInstanceConfigFileNames)
            {
                keyFiles.Add(Path.GetFileName(WebInstanceConfigFileName));
            }

            string pendingDeleteSubDirPath = null;

            foreach (string relFilePath in keyFiles)
            {
                string absCurrentFilePath = Path.Combine(installPath, relFilePath);

                if (File.Exists(absCurrentFilePath))
                {
                    // The backup folder is created lazily, so a run that finds nothing to move
                    // leaves no empty subfolder behind.
                    if (pendingDeleteSubDirPath == null)
                    {
                        pendingDeleteSubDirPath = CreatePendingDeleteSubDir(installPath);
                    }

                    string absMovedFilePath = Path.Combine(pendingDeleteSubDirPath, relFilePath);

                    string absMovedDirPath = Path.GetDirectoryName(absMovedFilePath);
                    if (!Directory.Exists(absMovedDirPath))
                    {
                        CreateDirectoryTree(absMovedDirPath);
                    }

                    try
                    {
                        File.Move(absCurrentFilePath, absMovedFilePath);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(string.Format("Error moving file \"{0}\" to pending delete.", absCurrentFilePath), ex);
                    }
                    relMovedFileList.Add(relFilePath);
                }

                if (Program.cancelled)
                {
                    success = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves every existing file that the package also contains, so extraction can write to
        /// free paths and Rollback can bring the old copies back. With throwOnError false, a failed
        /// move is ignored, but the path is still recorded in relMovedFileList.
        /// </summary>
        private void MoveKnownFilesToPendingDelete(string installPath, bool throwOnError = true)
        {
            var packageRelFileList = GetPackageRelFileList();

            string pendingDeleteSubDirPath = null;

            foreach (string relFilePath in packageRelFileList)
            {
                // Only files are checked; a directory with a package path is not moved.
                string absCurrentFilePath = installPath + relFilePath;
                if (File.Exists(absCurrentFilePath))
                {
                    if (pendingDeleteSubDirPath == null)
                    {
                        pendingDeleteSubDirPath = CreatePendingDeleteSubDir(installPath);
                    }

                    string absMovedFilePath = pendingDeleteSubDirPath + relFilePath;

                    string absMovedDirPath = Path.GetDirectoryName(absMovedFilePath);
                    if (!Directory.Exists(absMovedDirPath))
                    {
                        CreateDirectoryTree(absMovedDirPath);
                    }

                    try
                    {
                        File.Move(absCurrentFilePath, absMovedFilePath);
                    }
                    catch (Exception ex)
                    {
                        // During uninstall the error is swallowed, and a locked file stays in the
                        // install folder.
                        if (throwOnError)
                        {
                            throw new Exception(string.Format("Error moving file \"{0}\" to pending delete.", absCurrentFilePath), ex);
                        }
                    }
                    relMovedFileList.Add(relFilePath);
                }

                // IndexOf returns the first match, so for a path listed twice the progress uses
                // the earlier position.
                Program.SetProgress(Program.EStage.stage_0_49, packageRelFileList.IndexOf(relFilePath), packageRelFileList.Count);

                if (Program.cancelled)
                {
                    success = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves aside the old files and folders that the package lists for removal, so they
        /// disappear once the run succeeds and are restored on rollback. Nothing is done when the
        /// list is missing or empty.
        /// </summary>
        private void MoveFilesToDeleteToPendingDelete(string installPath, bool throwOnError = true)
        {
            List<string> oldFilesToDelList;
            List<string> oldDirsToDelList;
            // Files are moved before folders; a listed file inside a listed folder is thereby
            // recorded as a file move, not as part of the folder.
            if (GetOldFilesToDelList(out oldFilesToDelList, out oldDirsToDelList))
            {
                // oldfilestodel
                string pendingDeleteSubDirPath = null;

                foreach (string relFilePath in oldFilesToDelList)
                {
                    string absCurrentFilePath = installPath + relFilePath;

                    if (File.Exists(absCurrentFilePath))
                    {
                        if (pendingDeleteSubDirPath == null)
                        {
                            pendingDeleteSubDirPath = CreatePendingDeleteSubDir(installPath);
                        }

                        string absMovedFilePath = pendingDeleteSubDirPath + relFilePath;

                        string absMovedDirPath = Path.GetDirectoryName(absMovedFilePath);
                        if (!Directory.Exists(absMovedDirPath))
                        {
                            CreateDirectoryTree(absMovedDirPath);
                        }

                        try
                        {
                            File.Move(absCurrentFilePath, absMovedFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (throwOnError)
                            {
                                throw new Exception(string.Format("Error moving file \"{0}\" to pending delete.", absCurrentFilePath), ex);
                            }
                        }                        
                        relMovedFileList.Add(relFilePath);
                    }
                }

                // oldfolderstodel
                foreach (string relFilePath in oldDirsToDelList)
                {
                    string absCurrentFilePath = installPath + relFilePath;

                    if (Directory.Exists(absCurrentFilePath))
                    {
                        if (pendingDeleteSubDirPath == null)
                        {
                            pendingDeleteSubDirPath = CreatePendingDeleteSubDir(installPath);
                        }

                        string absMovedFilePath = pendingDeleteSubDirPath + relFilePath;

                        // Creating the full path and then deleting the last level leaves the
                        // parent folders in place but the destination itself absent, which
                        // Directory.Move needs in order to move the folder there.
                        if (!Directory.Exists(absMovedFilePath))
                        {
                            CreateDirectoryTree(absMovedFilePath);
                            Directory.Delete(absMovedFilePath);
                        }

                        try
                        {
                            Directory.Move(absCurrentFilePath, absMovedFilePath);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("Error moving directory \"{0}\" to pending delete.", absCurrentFilePath), ex);
                        }
                        relMovedDirList.Add(relFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Catches page and script files left over from any earlier release, found anywhere under
        /// the install folder, whether the package lists them or not. It runs after the
        /// package-based moves, so it only finds what those moves left behind. PendingDelete and
        /// anything whose path starts with the UserData prefix are excluded, and the extension
        /// match ignores case.
        /// </summary>
        private void MoveFilesOfCertainExtToPendingDelete(string installPath, bool throwOnError = true)
        {
            string absPendingDeleteFolder = installPath + pendingDeleteDirName + "\\";
            string absUserDataFolderStart = installPath + "UserData";
            string[] extArr = { ".ashx", ".aspx", ".ascx", ".js", ".css" };

            // Every path is rebuilt as installPath plus a backslash-separated relative part, so
            // the prefix checks and the later removal of installPath work no matter how
            // installPath ends.
            var foundFileList = Directory.EnumerateFiles(installPath, "*", SearchOption.AllDirectories)
                .Select(file => installPath + file.Substring(installPath.Length).TrimStart('/', '\\').Replace("/", "\\")) // installPath + backslash relative form
                .Where(file => !file.StartsWith(absPendingDeleteFolder)) // exclude PendingDelete files
                .Where(file => !file.StartsWith(absUserDataFolderStart)) // exclude UserData files
                .Where(file => extArr.Any(ex => file.ToLower().EndsWith(ex))) // only specific file extensions                
                .ToList();

            if (foundFileList.Any())
            {
                string pendingDeleteSubDirPath = null;

                foreach (string absCurrentFilePath in foundFileList)
                {
                    // Turns the absolute path back into the relative form used by relMovedFileList
                    // and the backup folder layout.
                    string relFilePath = absCurrentFilePath.Replace(installPath, "");

                    if (pendingDeleteSubDirPath == null)
                    {
                        pendingDeleteSubDirPath = CreatePendingDeleteSubDir(installPath);
                    }

                    string absMovedFilePath = pendingDeleteSubDirPath + relFilePath;

                    string absMovedDirPath = Path.GetDirectoryName(absMovedFilePath);
                    if (!Directory.Exists(absMovedDirPath))
                    {
                        CreateDirectoryTree(absMovedDirPath);
                    }

                    try
                    {
                        File.Move(absCurrentFilePath, absMovedFilePath);
                    }
                    catch (Exception ex)
                    {
                        if (throwOnError)
                        {
                            throw new Exception(string.Format("Error moving file \"{0}\" to pending delete.", absCurrentFilePath), ex);
                        }
                    }                    
                    relMovedFileList.Add(relFilePath);
                }
            }
        }

        /// <summary>
        /// Order matters. Extracted files are deleted first, so the original paths are free when
        /// the saved files are moved back. Folders created by this run are deleted next, deepest
        /// first. Only then are saved files and folders restored. The lists are those filled during
        /// the run; in an uninstall, the first two are empty.
        /// </summary>
        private void Rollback(string installPath, List<string> relMovedFileList, List<string> relMovedDirList, List<string> relExtractedFileList, List<string> absCreatedDirList)
        {
            Program.isRollingBack = true;
            DeleteFiles(installPath, relExtractedFileList);
            DeleteDirs(absCreatedDirList);
            RestoreFilesFromPendingDelete(installPath, relMovedFileList, relMovedDirList);
        }

        /// <summary>
        /// Best-effort: a file that can't be deleted is skipped, and the restore step later fails
        /// on that path.
        /// </summary>
        private void DeleteFiles(string installPath, List<string> relFileList)
        {
            foreach (string relFilePath in relFileList)
            {
                try
                {
                    File.Delete(installPath + relFilePath);
                }
                catch
                {
                }

                // IndexOf gives the position of the first occurrence, which matches the loop
                // position whenever paths are unique.
                Program.SetProgress(Program.EStage.rollback_50_100, relFileList.IndexOf(relFilePath), relFileList.Count);
            }
        }

        /// <summary>
        /// Directory.Delete without recursion only removes empty folders, so a created folder that
        /// still holds a file is left alone.
        /// </summary>
        private void DeleteDirs(List<string> absCreatedDirList)
        {
            // Reverses the list in place so that children are removed before their parents; for
            // example, "C:\\App\\bin\\x\\" is removed before "C:\\App\\bin\\".
            absCreatedDirList.Reverse();

            foreach (string absCreatedDir in absCreatedDirList)
            {
                try
                {
                    Directory.Delete(absCreatedDir);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves each saved file and folder from this run's backup folder back to its original
        /// relative path, recreating missing parent folders as needed. A failed move leaves the
        /// item in the backup folder and clears restoredAll, which keeps that folder for later
        /// cleanup.
        /// </summary>
        private void RestoreFilesFromPendingDelete(string installPath, List<string> relMovedFileList, List<string> relMovedDirList)
        {
            // Rebuilt from startDateTime, which matches the folder the move steps created through
            // CreatePendingDeleteSubDir.
            string pendingDeleteSubDirPath = installPath + pendingDeleteDirName + "\\" + DateTimeToFolderName(this.startDateTime) + "\\";
            bool restoredAll = true;

            if (relMovedFileList != null)
            {
                foreach (string relMovedFile in relMovedFileList)
                {
                    string absCurrentFilePath = installPath + relMovedFile;
                    string absMovedFilePath = pendingDeleteSubDirPath + relMovedFile;

                    string absCurrentFileDir = Path.GetDirectoryName(absCurrentFilePath);
                    // File.Move needs the destination folder to exist; it may be missing if it was
                    // created by this run and removed by DeleteDirs, or if it was inside a folder
                    // that was moved aside.
                    if (!Directory.Exists(absCurrentFileDir))
                    {
                        try
                        {
                            CreateDirectoryTree(absCurrentFileDir);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        File.Move(absMovedFilePath, absCurrentFilePath);
                    }
                    catch
                    {
                        restoredAll = false;
                    }

                    Program.SetProgress(Program.EStage.rollback_0_49, relMovedFileList.IndexOf(relMovedFile), relMovedFileList.Count);
                }
            }

            if (relMovedDirList != null)
            {
                foreach (string relMovedDir in relMovedDirList)
                {
                    string absCurrentFilePath = installPath + relMovedDir;
                    string absMovedFilePath = pendingDeleteSubDirPath + relMovedDir;

                    // Same approach as when moving folders aside: only the parents are created,
                    // and the leaf is removed again, since Directory.Move needs a destination that
                    // does not exist.
                    if (!Directory.Exists(absCurrentFilePath))
                    {
                        try
                        {
                            CreateDirectoryTree(absCurrentFilePath);
                            Directory.Delete(absCurrentFilePath);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        Directory.Move(absMovedFilePath, absCurrentFilePath);
                    }
                    catch
                    {
                        restoredAll = false;
                    }
                }
            }

            // Removes this run's backup subfolder only when all its contents have been moved back,
            // so an original that could not be restored stays in it.
            if (restoredAll)
            {
                TryRemovePendingDelete(installPath, this.startDateTime);
            }
        }

        /// <summary>
        /// Writes the result to the console. The output depends on success, Program.cancelled and
        /// Program.exception, so it is correct only after Install or Uninstall has returned.
        /// </summary>
        public void Dispose()
        {
            string timestamp = DateTime.Now.ToLongTimeString();

            // A cancellation is reported instead of any stored exception, since cancelling clears
            // success without raising one.
            if (success)
            {
                Console.WriteLine("[" + timestamp + "] Installation completed successfully.");
            }
            else
            {
                Console.WriteLine("[" + timestamp + "] Installation failed.");

                if (Program.cancelled)
                {
                    Console.WriteLine("[" + timestamp + "] Cancelled by user.");
                }
                else
                {
                    if (Program.exception != null)
                    {
                        Console.WriteLine(Program.exception.Message);
                        Console.WriteLine(Program.exception.StackTrace);
                    }
                }
            }
        }
    }
}
