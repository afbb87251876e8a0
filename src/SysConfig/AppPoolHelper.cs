/*
 * Sets up an IIS application pool and points a site root or virtual directory at it. It also
 * supplies helpers that adjust the pool and the site afterwards. Work drives the install: it
 * builds the ADSI path, picks a pool name, creates or updates the pool, schedules its recycle,
 * assigns it and writes the physical path, then sets the run-as identity. Version-dependent steps
 * read the IIS major version from the registry through GetIISVersion, using ADSI metabase calls
 * for IIS 6 and the ServerManager API or appcmd for 7 and up. Pool lookups try two fixed names,
 * and most methods report failure as a returned or printed message instead of throwing.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace PelvoDex.SysConfig
{
    /// <summary>
    /// Holds no state: each call opens its own DirectoryEntry or ServerManager, so the helpers
    /// share nothing but the two fixed pool names.
    /// </summary>
    class AppPoolHelper
    {
        /// <summary>
        /// Returns nothing and catches and prints any exception. CreateAppPool, AssignSiteToAppPool
        /// and SetAppPoolIdentity report their own failures as strings, which are printed, and the
        /// following step still runs. isUpdateInstall lets an existing pool under either known name
        /// be reused.
        /// </summary>
        public void Work(string siteAddress, string vDir, string appDir, string domainOrCompName, string username, string password, bool isUpdateInstall)
        {                
            try
            {
                // Normalizing first makes null, "" and "/" all mean the site root, e.g. "/"
                // becomes "" and isSitePath is true.
                vDir = NormalizeVDirName(vDir);
                bool isSitePath = string.IsNullOrEmpty(vDir);

                // Built before anything is changed, so a siteAddress without "/W3SVC/" and a site
                // number after it throws here and no IIS setting is touched.
                var directoryEntryPath = GetDirectoryEntryPath(siteAddress, vDir);

                // Trailing slashes, backslashes and quotes are removed so the one backslash
                // appended when the path is written is the only one, e.g. C:\Jallelix\ becomes C:\Jallelix
                // and is written as C:\Jallelix\. Leading quotes are kept.
                while (appDir.EndsWith("/") || appDir.EndsWith("\\") || appDir.EndsWith("\""))
                    appDir = appDir.Substring(0, appDir.Length - 1);

                // Stays null on a fresh install and is filled only when an update finds an
                // existing pool.
                string appPoolName = null;

                //reuse the old app pool if it is possible
                if (isUpdateInstall) 
                {
                    // The old name is checked first, so an update keeps a pool already present
                    // under that name; the new name is tried second.
                    string[] appPoolNames = new string[] { GetAppPoolName_old(), GetAppPoolName_new() };

                    DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");
                    foreach (string appPoolNameCheck in appPoolNames)
                    {
                        // GetAppPool turns the exception Find throws for a missing child into
                        // null, so a missing pool just moves the loop on to the next name.
                        if (GetAppPool(appPools, appPoolNameCheck) != null)
                        {
                            appPoolName = appPoolNameCheck;
                            break; //look no more
                        }
                    }
                }

                // A fresh install, or an update where neither pool exists, falls back to the new
                // name.
                if (string.IsNullOrEmpty(appPoolName))
                    appPoolName = GetAppPoolName_new();

                // Also runs for a reused pool and resets its IdleTimeout and runtime version. A
                // returned string is error text; null means done, or skipped because IIS is below
                // 6 or its version is unreadable.
                var result = CreateAppPool("IIS://Localhost/W3SVC/AppPools", appPoolName);
                if (result != null)
                    Console.WriteLine(result);

                // Must follow CreateAppPool, since it looks the pool up by name through
                // ServerManager and prints a failure when it is absent.
                ConfigureNightlyRecycle(appPoolName);

                if (isSitePath)
                {
                    var root = new DirectoryEntry(directoryEntryPath);
                    result = AssignSiteToAppPool(root, appPoolName);
                    if (result != null)
                        Console.WriteLine(result);

                    // The root's physical path is overwritten even when the site already existed,
                    // and is committed on the same entry that received AppPoolId.
                    root.Properties["path"].Value = appDir + "\\";
                    root.CommitChanges();
                }
                else
                {
                    //vDir
                    IISManager.ActualCreateVDir(
                        Program.installConfig.vDirName,
                        siteAddress,
                        Program.installConfig.dirPath,
                        appPoolName);

                    // ActualCreateVDir above takes its name and folder from Program.installConfig,
                    // while this entry is built from this method's vDir. Both must name the same
                    // directory for the pool assignment and the path to land on the one just
                    // created.
                    DirectoryEntry vDirEntry = new DirectoryEntry(directoryEntryPath);
                    IISManager.AssignVDirToAppPool(vDirEntry, appPoolName);

                    vDirEntry.Properties["path"].Value = appDir + "\\";
                    vDirEntry.CommitChanges();                    
                }

                // Runs last because it finds the pool with Children.Find, which throws if
                // CreateAppPool failed; on IIS 7+ it also turns on loading the user profile.
                result = SetAppPoolIdentity(appPoolName, domainOrCompName, username, password);
                if (result != null)
                    Console.WriteLine(result);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }            
        }

        #region Methods Public        
        /// <summary>
        /// Name given to newly created pools; StartAppPool, RecycleAppPool and the other lookups
        /// try it before the old name.
        /// </summary>
        public static string GetAppPoolName_new()
        {
            return "JALLELIXPool";
        }

        /// <summary>
        /// Second pool name. Most lookups fall back to it, while Work on an update tries it first.
        /// </summary>
        public static string GetAppPoolName_old()
        {
            return "eXantBI14Pool";
        }   
        #endregion
        #region Methods Private

        /// <summary>
        /// Linear scan of the pool container comparing Name with ==, so the match is ordinal and
        /// case-sensitive; returns null when no child matches.
        /// </summary>
        private static DirectoryEntry GetAppPoolByName(string name, DirectoryEntry appPools)
        {
            foreach (DirectoryEntry child in appPools.Children)
            {
                if (child.Name == name)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the pool under metabasePath when no child has that name, otherwise reuses it,
        /// and in both cases applies the defaults. Returns null on success and when IIS is below 6
        /// or unreadable, and error text otherwise.
        /// </summary>
        private string CreateAppPool(string metabasePath, string appPoolName)
        {            
            try
            {
                var version = GetIISVersion();
                if (version.HasValue && version.Value >= 6) //IIS 6+
                {
                    Console.WriteLine(string.Format("Creating IIS application pool '{0}' ... ", appPoolName));

                    // Only the AppPools container path is accepted; any other path returns the
                    // failure message without touching IIS.
                    if (metabasePath.EndsWith("/W3SVC/AppPools"))
                    {
                        //create new one
                        var appPools = new DirectoryEntry(metabasePath);

                        var appPool = GetAppPoolByName(appPoolName, appPools);

                        if (appPool == null)
                        {
                            // The added child lives only in the ADSI cache until the CommitChanges
                            // below.
                            appPool = appPools.Children.Add(appPoolName, "IIsApplicationPool");                            
                        }

                        //set the default settings for new/existing pool
                        appPool.Properties["IdleTimeout"][0] = 180; //in minutes                                                
                        if (version.Value >= 7) //IIS7+
                            appPool.Properties["ManagedRuntimeVersion"][0] = "v4.0";

                        // One commit saves the creation and both properties; an exception here is
                        // returned as message plus stack trace.
                        appPool.CommitChanges();

                        Console.WriteLine("done.");
                        return null;
                    }
                    else
                    {
                        return "Failed to create IIS application pool.";
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message + "\r\n" + ex.StackTrace;                
            }
        }

        /// <summary>
        /// Replaces any interval or scheduled recycling with a single daily restart at 02:00. Does
        /// nothing below IIS 7 or when the version is unknown, and prints rather than throws on
        /// failure, including a missing pool.
        /// </summary>
        public static void ConfigureNightlyRecycle(string appPoolName)
        {
            try
            {
                var version = GetIISVersion();
                if (!version.HasValue || version.Value < 7) //no iis7+
                    return; //can't configure schedule

                Console.WriteLine(string.Format("Configuring IIS Application Pool '{0}' nightly recycle (02:00) ... ", appPoolName));
                var recycleTime = new TimeSpan(2, 0, 0);

                using (var serverManager = new ServerManager())
                {
                    // Exact, case-sensitive name match against the pools in applicationHost
                    // configuration.
                    var appPool = serverManager.ApplicationPools.Where(p => p.Name == appPoolName).SingleOrDefault();
                    if (appPool == null)
                        throw new Exception("App Pool not found");

                    // A zero Time turns off the interval-based restart, so only the schedule
                    // triggers recycling.
                    appPool.Recycling.PeriodicRestart.Time = TimeSpan.Zero;
                    // Clearing first keeps repeated runs from stacking duplicate 02:00 entries.
                    appPool.Recycling.PeriodicRestart.Schedule.Clear();

                    appPool.Recycling.PeriodicRestart.Schedule.Add(recycleTime);

                    serverManager.CommitChanges();

                    Console.WriteLine("done.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }            
        }
        
        /// <summary>
        /// Sets AppPoolId on the given entry through ADSI Put and commits it. Returns null on
        /// success and the exception message on failure, so the caller decides whether to print it.
        /// </summary>
        private string AssignSiteToAppPool(DirectoryEntry root, string appPoolName)
        {            
            try
            {
                Console.WriteLine("Assigning site to IIS application pool ... ");

                root.Invoke("Put", new object[] { "AppPoolId", appPoolName });
                root.CommitChanges();

                Console.WriteLine("done.");
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        
        private string SetAppPoolIdentity(string appPoolName, string domainOrCompName, string username, string password)
        {                        
            try
            {
                Console.WriteLine("Checking IIS version ... ");
                var version = GetIISVersion();
                if (version.HasValue)
                {
                    Console.WriteLine("done.");
                    // Versions are whole numbers, so > 5 is the same test as the >= 6 used by the
                    // other methods.
                    if (version.Value > 5) //IIS 6+
                    {
                        var metabasePath = "IIS://localhost/W3SVC/AppPools";

                        string appPoolIdentityName = string.Format("{0}\\{1}", domainOrCompName, username);
                        Console.WriteLine(string.Format("Configuring IIS (version {0}) application pool {1} to use identity of user {2} ... ", 
                            version.Value, appPoolName, appPoolIdentityName));

                        //set 'runs as identity'
                        DirectoryEntry appPools = new DirectoryEntry(metabasePath);
                        DirectoryEntry appPool = appPools.Children.Find(appPoolName, "IIsApplicationPool");

                        appPool.InvokeSet("AppPoolIdentityType", new object[] { 3 }); //SpecificUser
                        appPool.InvokeSet("WAMUserName", new object[] { appPoolIdentityName });
                        appPool.InvokeSet("WAMUserPass", new object[] { password });
                        // SetInfo writes the ADSI property cache for the three values;
                        // CommitChanges follows on the same entry.
                        appPool.Invoke("SetInfo");
                        appPool.CommitChanges();
                        
                        Console.WriteLine("done.");

                        //set 'Load User Profile'
                        if (version.Value > 6) //IIS 7+
                        {
                            Console.WriteLine(string.Format("Setting \"Load User Profile\" to \"true\" for the IIS application pool {0} ... ",
                                    appPoolName));

                            // Goes through appcmd instead of ADSI and blocks for up to one minute.
                            SetLoadUserProfile(appPoolName);

                            Console.WriteLine("done.");
                        }
                    }

                    return null;
                }
                else
                {
                    throw new Exception("Cannot read IIS version.");
                }                                
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return string.Format("Error setting IIS Application Pool identity: {0}", ex.Message);
            }            
        }        
        
        /// <summary>
        /// Find throws when the child is missing, so every exception, whatever its cause, is turned
        /// into null here.
        /// </summary>
        private static DirectoryEntry GetAppPool(DirectoryEntry appPools, string appPoolName)
        {
            try
            {
                return appPools.Children.Find(appPoolName, "IIsApplicationPool");
            }
            catch
            {
            }

            return null;
        }
        
        /// <summary>
        /// IIS 6 form: each entry of the restriction list is a comma-separated string. An entry
        /// that mentions "ASP.NET v4.0" and doesn't start with "1," gets its first character
        /// replaced by "1", e.g. "0,&lt;dll&gt;,..." becomes "1,&lt;dll&gt;,...". Commits only when
        /// some entry changed.
        /// </summary>
        private static void MakeSureAspNetV40IsapiIsAllowedInIIS_iis6()
        {
            try
            {
                Console.WriteLine("Making sure ASP.NET v4.0 Web Service Extension is allowed in IIS.");
                using (var de = new DirectoryEntry("IIS://localhost/W3SVC"))
                {
                    var webSvcExtRestrictionList = de.Properties["WebSvcExtRestrictionList"];
                    if (webSvcExtRestrictionList != null)
                    {
                        var isDirty = false;
                        for (int i = 0; i < webSvcExtRestrictionList.Count; ++i)
                        {
                            // A null entry is read as "", which never matches and so stays as it
                            // is.
                            var item = (webSvcExtRestrictionList[i] ?? "").ToString();
                            if (item.IndexOf("ASP.NET v4.0") != -1 && !item.StartsWith("1,"))
                            {
                                item = "1" + item.Substring(1);
                                webSvcExtRestrictionList[i] = item;
                                isDirty = true;
                            }
                        }

                        if (isDirty)
                        {
                            de.CommitChanges();
                        }
                    }
                }

                Console.WriteLine("done.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// IIS 7+ form: in the isapiCgiRestriction section, each entry whose description starts
        /// with "ASP.NET v4.0" and whose allowed flag is false is switched to true. The commit runs
        /// even when nothing changed, and failures are printed, not thrown.
        /// </summary>
        private static void MakeSureAspNetV40IsapiIsAllowedInIIS_iis7orNewer()
        {
            try
            {
                Console.WriteLine("Making sure ASP.NET v4.0 Isapi Extension is allowed in IIS.");
                using (ServerManager serverManager = new ServerManager())
                {
                    ConfigurationElement isapiCgiRestriction = serverManager
                        .GetApplicationHostConfiguration()
                        .GetSection("system.webServer/security/isapiCgiRestriction");
                    if (isapiCgiRestriction != null)
                    {
                        ConfigurationElementCollection coll = isapiCgiRestriction.GetCollection();

                        foreach (ConfigurationElement item in coll)
                        {
                            if (((item.GetAttributeValue("description") ?? "").ToString().StartsWith("ASP.NET v4.0"))
                                && ! ((bool)item.GetAttributeValue("allowed"))
                                )
                            {
                                Console.WriteLine("Changing NOT ALLOWED to ALLOWED.");
                                item.SetAttributeValue("allowed", true);
                            }
                        }
                    }

                    serverManager.CommitChanges();

                    Console.WriteLine("done.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }        

        /// <summary>
        /// Dispatches on the IIS major version: 6 uses the metabase list, 7 and up the
        /// configuration section, and other versions do nothing. Returns null unless the version
        /// can't be read, since both helpers print their own failures.
        /// </summary>
        public static string MakeSureAspNetV40IsapiIsAllowedInIIS()
        {            
            try
            {
                Console.WriteLine("Checking IIS version ... ");
                var version = GetIISVersion();
                if (version.HasValue)
                {
                    Console.WriteLine(string.Format("{0} done.", version.Value));

                    //IIS 7/8 (win 7/8) has Script Maps as ISAPI and CGI Restrictions, even for virtual directories
                    if (version == 6) //IIS 6 for both pools and virtual directories
                        MakeSureAspNetV40IsapiIsAllowedInIIS_iis6();
                    else if (version.Value >= 7) //IIS 7+ for both pools and virtual directories
                        MakeSureAspNetV40IsapiIsAllowedInIIS_iis7orNewer();


                    return null;
                }
                else
                {
                    throw new Exception("Cannot read IIS version.");
                }                
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return string.Format("Error allowing ASP.NET v4.0 Isapi Extension in IIS: {0}", ex.Message);
            }
        }

        #region For 'Run On Install' option

        /// <summary>
        /// Strips leading / and \ and trailing /, \ and " characters, and maps null to "". For
        /// example, "/apps\report/" becomes "apps\report" and "/" becomes "", which callers treat
        /// as the site root.
        /// </summary>
        private static string NormalizeVDirName(string vDir)
        {
            vDir = vDir ?? "";

            while (vDir.StartsWith("/") || vDir.StartsWith("\\"))
                vDir = vDir.Substring(1);

            while (vDir.EndsWith("/") || vDir.EndsWith("\\") || vDir.EndsWith("\""))
                vDir = vDir.Substring(0, vDir.Length - 1);

            return vDir;
        }

        private static string GetDirectoryEntryPath(string siteAddress, string vDir)
        {
            vDir = NormalizeVDirName(vDir);
            bool isSitePath = string.IsNullOrEmpty(vDir);

            var markerLook = "/W3SVC/";
            int idx = siteAddress.IndexOf(markerLook);
            if (idx < 0)
            { throw new Exception(string.Format("No '{0}' found in site address: {1}", markerLook, siteAddress)); }
            int idxNum = idx + markerLook.Length;
            if (siteAddress.Length <= idxNum)
            { throw new Exception(string.Format("Wrong site address: {0}", siteAddress)); }

            var siteNum = siteAddress.Substring(idxNum);
            string s;
            if (isSitePath)
            {
                s = "IIS://LocalHost" + "/W3SVC/" + siteNum + "/root";
            }
            else
            {
                // Backslashes in nested names become ADSI path separators.
                s = "IIS://LocalHost" + "/W3SVC/" + siteNum + "/root/" + vDir.Replace("\\", "/");
            }
            return s;
        }

        #endregion
        #region For 'Configuration' page

        /// <summary>
        /// The entry path is built with a null vDir, so it always opens the site root. vDir only
        /// chooses between updating the root's own script maps and those of every direct child of
        /// type IIsWebVirtualDir. The pool is recycled once, and only if an entry changed.
        /// </summary>
        private static void SetSiteToNetV40IfNeeded_iis6_allVDirs(string siteAddress, string vDir)
        {
            Console.WriteLine("Checking IIS 6 site/vdir NET Framework version... ");

            vDir = NormalizeVDirName(vDir);
            bool isSitePath = string.IsNullOrEmpty(vDir);

            bool somethingChanged = false;

            var directoryEntryPath = GetDirectoryEntryPath(siteAddress, null);

            if (isSitePath) //site root
            {
                using (var de = new DirectoryEntry(directoryEntryPath))
                {
                    if (SetSiteToNetV40IfNeeded_iis6(de))
                        somethingChanged = true;
                }
            }
            else //vDirs
            {
                //virtual directories                
                using (var de = new DirectoryEntry(directoryEntryPath))
                {
                    foreach (DirectoryEntry vDirEntry in de.Children)
                    {
                        // Only direct children are checked; nested virtual directories and other
                        // child types are left as they are.
                        if ((vDirEntry.SchemaClassName ?? "") == "IIsWebVirtualDir")
                        {
                            Console.WriteLine(string.Format("Virtual Directory: {0}", vDirEntry.Name));
                            if (SetSiteToNetV40IfNeeded_iis6(vDirEntry))
                                somethingChanged = true;
                        }
                    }
                }
            }

            if (somethingChanged)
              RecycleAppPool();

            Console.WriteLine("done.");
        }

        /// <summary>
        /// Replaces v2.0.50727 with v4.0.30319 in every string entry of the entry's ScriptMaps and
        /// copies non-string entries unchanged. Writes and commits only when something changed, and
        /// returns whether it did so that the caller can decide to recycle.
        /// </summary>
        private static bool SetSiteToNetV40IfNeeded_iis6(DirectoryEntry directoryEntry)
        {
            bool somethingChanged = false;

            var scriptMaps = directoryEntry.Properties["ScriptMaps"];

            if (scriptMaps != null)
            {
                // Value is null when empty and the entry itself when single, so the entries are
                // read from the collection.
                object[] scriptMapsValue = scriptMaps.Cast<object>().ToArray();
                // A second array of the same length keeps each entry at its original position.
                object[] scriptMapsValueNew = new object[scriptMapsValue.Length];

                string replaceTarget = "v2.0.50727";
                string replaceWith = "v4.0.30319";

                for (int i = 0; i < scriptMapsValue.Length; i++)
                {
                    if (scriptMapsValue[i] is string)
                    {
                        var scriptMapItem = scriptMapsValue[i] as String;
                        if (scriptMapItem.Contains(replaceTarget))
                        {
                            somethingChanged = true;

                            scriptMapsValueNew[i] = scriptMapItem.Replace(replaceTarget, replaceWith);
                            Console.WriteLine(string.Format("Changing NET Framework version from {0} to {1}.", replaceTarget, replaceWith));
                        }
                        else
                        {
                            scriptMapsValueNew[i] = scriptMapsValue[i];
                        }
                    }
                    else
                    {
                        scriptMapsValueNew[i] = scriptMapsValue[i];
                    }
                }

                if (somethingChanged)
                {
                    // The whole array is assigned back, replacing every value of the property at
                    // once.
                    scriptMaps.Value = scriptMapsValueNew;
                    directoryEntry.CommitChanges();
                }
            }

            return somethingChanged;
        }
        
        /// <summary>
        /// Empties the script maps of the site root or virtual directory and recycles the pool,
        /// whatever the entries were. Has no catch, so a bad siteAddress or an ADSI failure
        /// propagates to SetAppPoolToNetV40IfNeeded.
        /// </summary>
        private static void SetSiteToNetV40IfNeeded_iis7OrNewer_ClearScriptMaps(string siteAddress, string vDir)
        {
            Console.WriteLine("Clearing IIS 7+ Script Maps... ");                        

            var directoryEntryPath = GetDirectoryEntryPath(siteAddress, vDir);
            Console.WriteLine(string.Format("IIS Directory Entry: {0}", directoryEntryPath));
            using (var de = new DirectoryEntry(directoryEntryPath))
            {
                var scriptMaps = de.Properties["ScriptMaps"];

                if (scriptMaps != null)
                {
                    scriptMaps.Clear();
                    de.CommitChanges();

                    RecycleAppPool();
                }
            }

            Console.WriteLine("done.");
        }

        /// <summary>
        /// Finds the pool under the new name, then the old one, and sets its ManagedRuntimeVersion
        /// to "v4.0" when the current value differs. A missing pool or an empty property leaves
        /// everything untouched.
        /// </summary>
        private static void SetAppPoolToNetV40IfNeeded_iis7orNewer()
        {
            Console.WriteLine("Checking IIS 7+ Application Pool NET Framework version... ");

            DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");

            string appPoolName = GetAppPoolName_new();
            var appPool = GetAppPool(appPools, appPoolName);
            if (appPool == null)
            {
                appPoolName = GetAppPoolName_old();
                appPool = GetAppPool(appPools, appPoolName);
            }            

            if (appPool != null)
            {
                var prop = appPool.Properties["ManagedRuntimeVersion"];

                // Count > 0 guards the [0] read; a property with no value is skipped rather than
                // created.
                if (prop != null && prop.Count > 0)
                {
                    var currentVersion = (prop[0] ?? "").ToString();
                    var targetVersion = "v4.0";
                    if (currentVersion != targetVersion)
                    {
                        Console.WriteLine(string.Format("Changing NET Framework version from {0} to {1}.", currentVersion, targetVersion));
                        appPool.Properties["ManagedRuntimeVersion"][0] = targetVersion;
                        appPool.CommitChanges();
                    }
                }
            }

            Console.WriteLine("done.");
        }
                
        /// <summary>
        /// Public entry for the configuration page. IIS 6 rewrites the script maps from v2.0.50727
        /// to v4.0.30319, while IIS 7+ clears the script maps and then sets the pool runtime to
        /// v4.0; other versions do nothing. Exceptions from these steps are caught here and
        /// returned as error text.
        /// </summary>
        public static string SetAppPoolToNetV40IfNeeded(string siteAddress, string vDir)
        {
            try
            {
                Console.WriteLine("Checking IIS version ... ");
                var version = GetIISVersion();
                if (version.HasValue)
                {
                    Console.WriteLine(string.Format("{0} done.", version.Value));

                    //IIS 7/8 (win 7/8) has Script Maps as ISAPI and CGI Restrictions, even for virtual directories
                    if (version == 6) //IIS 6 for both pools and virtual directories
                        SetSiteToNetV40IfNeeded_iis6_allVDirs(siteAddress, vDir);
                    else if (version.Value >= 7) //IIS 7+ for both pools and virtual directories
                    {
                        SetSiteToNetV40IfNeeded_iis7OrNewer_ClearScriptMaps(siteAddress, vDir);
                        SetAppPoolToNetV40IfNeeded_iis7orNewer();
                    }

                    return null;
                }
                else
                {
                    throw new Exception("Cannot read IIS version.");
                }
                                
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return string.Format("Error setting IIS Application Pool NET Framework version: {0}", ex.Message);
            }
        }
        
        /// <summary>
        /// Sets the pool to AlwaysRunning and turns on preloadEnabled for the application at "/" +
        /// vDirName in siteName that uses that pool. Both changes are saved in one commit, so if
        /// the application isn't found neither is saved. Failures are printed, not thrown.
        /// </summary>
        public static void EnableAppInitialization(string siteName, string vDirName)
        {
            try
            {
                Console.WriteLine("Enabling Application Initialization in IIS.");
                using (var serverManager = new ServerManager())
                {
                    //Enable 'Start Mode'
                    string appPoolName = GetAppPoolName_new();
                    var appPool = serverManager.ApplicationPools.Where(p => p.Name == appPoolName).SingleOrDefault();
                    if (appPool == null)
                    {
                        appPoolName = GetAppPoolName_old();
                        appPool = serverManager.ApplicationPools.Where(p => p.Name == appPoolName).SingleOrDefault();
                    }

                    if (appPool == null)
                        throw new Exception("App Pool not found");

                    // Only held in the ServerManager's in-memory configuration until CommitChanges
                    // below.
                    appPool["startMode"] = "AlwaysRunning";

                    
                    //Enable 'Preload App Domain'
                    var site = serverManager.Sites[siteName];

                    // For example, vDirName "reports" gives "/reports", and an empty name gives
                    // "/", the site's root application.
                    var path = "/" + vDirName;

                    // The application must match both the path and the pool, so one at that path
                    // assigned to another pool is reported as not found.
                    var app = site.Applications.Where(a => a.ApplicationPoolName == appPoolName)
                        .Where(a => a.Path == path)
                        .SingleOrDefault();

                    if (app == null)
                        throw new Exception("App not found");

                    app.SetAttributeValue("preloadEnabled", true);


                    //save
                    serverManager.CommitChanges();

                    Console.WriteLine("done.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Starts the pool under the new name, falling back to the old one. When neither exists
        /// nothing is started and it still prints done. Below IIS 6 it does nothing; an unreadable
        /// version or a failing Start returns error text.
        /// </summary>
        public static string StartAppPool()
        {  
            try
            {
                Console.WriteLine("Checking IIS version ... ");
                var version = GetIISVersion();
                if (version.HasValue)
                {
                    Console.WriteLine(string.Format("{0} done.", version.Value));

                    if (version.Value >= 6) //IIS 6+
                    {
                        Console.WriteLine("Starting IIS Application Pool ... ");

                        DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");

                        string appPoolName = GetAppPoolName_new();
                        var appPool = GetAppPool(appPools, appPoolName);
                        if (appPool == null)
                        {
                            appPoolName = GetAppPoolName_old();
                            appPool = GetAppPool(appPools, appPoolName);
                        }                        

                        if (appPool != null)
                        {
                            // ADSI Invoke on the pool entry; an exception here is returned as
                            // error text by the catch.
                            appPool.Invoke("Start");
                        }

                        Console.WriteLine("done.");
                    }

                    return null;
                }
                else
                {
                    throw new Exception("Cannot read IIS version.");
                }                                               
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return string.Format("Error starting IIS Application Pool: {0}", ex.Message);
            }
        }
        
        /// <summary>
        /// Same lookup and rules as StartAppPool but calls Recycle.
        /// SetSiteToNetV40IfNeeded_iis6_allVDirs and the IIS 7+ script-map clearing call it after
        /// changing configuration.
        /// </summary>
        public static string RecycleAppPool()
        {            
            try
            {
                Console.WriteLine("Checking IIS version ... ");
                var version = GetIISVersion();
                if (version.HasValue)
                {
                    Console.WriteLine(string.Format("{0} done.", version.Value));

                    if (version.Value >= 6) //IIS 6+
                    {
                        Console.WriteLine("Recycling IIS Application Pool ... ");

                        DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");

                        string appPoolName = GetAppPoolName_new();
                        var appPool = GetAppPool(appPools, appPoolName);
                        if (appPool == null)
                        {
                            appPoolName = GetAppPoolName_old();
                            appPool = GetAppPool(appPools, appPoolName);
                        }

                        if (appPool != null)
                        {
                            appPool.Invoke("Recycle");
                        }

                        Console.WriteLine("done.");
                    }

                    return null;
                }
                else
                {
                    throw new Exception("Cannot read IIS version.");
                }                                               
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return string.Format("Error recycling IIS Application Pool: {0}", ex.Message);
            }
        }
        #endregion
        
        /// <summary>
        /// Joins WindowsUserHelper.windir directly with "SYSTEM32\...", so windir must end in a
        /// path separator. Sets processModel.loadUserProfile for the named pool through
        /// ExecuteConsoleProcess with a one-minute limit.
        /// </summary>
        private void SetLoadUserProfile(string appPoolName)
        {
            //Required to load user profile, otherwise we could not load the registry
            string fileName = WindowsUserHelper.windir + @"SYSTEM32\inetsrv\appcmd.exe";
            string args = string.Format(@"set config -section:applicationPools /[name='{0}'].processModel.loadUserProfile:true", appPoolName);
            TimeSpan timeOut = new TimeSpan(0, 1, 0);
            WindowsUserHelper.ExecuteConsoleProcess(fileName, args, timeOut);
        }

        /// <summary>
        /// Reads the IIS major version from HKLM\Software\Microsoft\InetStp, e.g. MajorVersion 10
        /// gives 10. Returns null when either MajorVersion or MinorVersion is missing; most callers
        /// turn that into a "Cannot read IIS version" error. MinorVersion is checked only for
        /// presence.
        /// </summary>
        public static int? GetIISVersion()
        {
            const string REGISTRY_INETSTP_KEY = @"Software\Microsoft\InetStp";
            object iisMajor = GetRegistryValue(RegistryHive.LocalMachine, REGISTRY_INETSTP_KEY, "MajorVersion");
            object iisMinor = GetRegistryValue(RegistryHive.LocalMachine, REGISTRY_INETSTP_KEY, "MinorVersion");

            if (iisMajor == null || iisMinor == null)
                return null;

            // The cast needs the value to be a DWORD, which the registry returns boxed as int.
            return (int)iisMajor;
        }

        /// <summary>
        /// Opens the local machine's hive in its 64-bit view. Returns null if the key or value
        /// is missing.
        /// </summary>
        public static object GetRegistryValue(RegistryHive hive, string key, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                if (baseKey != null)
                {
                    // ReadSubTree opens the key read-only; a missing key gives null rather than an
                    // exception.
                    using (RegistryKey rk = baseKey.OpenSubKey(key, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (rk != null)
                        {
                            // The null default makes a missing value come back as null instead of
                            // throwing.
                            object val = rk.GetValue(valueName, null);
                            if (val != null)
                            {
                                return val;
                            }
                        }
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
