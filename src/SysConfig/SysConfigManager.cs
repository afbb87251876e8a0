using System;

namespace PelvoDex.SysConfig
{
    /// <summary>
    /// Checks the machine's prerequisites, then configures it for the application: the user
    /// profile, the folder's access, the stored credentials, the system profile's folders and, last,
    /// the IIS application pool and virtual directory. A failed prerequisite is thrown, so the
    /// Installer rolls back and logs it.
    /// </summary>
    class SysConfigManager
    {
        private string appDir;
        private string siteMetabasePath;
        private string vDirName;
        private string domain;
        private bool isLocalUser;
        private string username;
        private string password;
        private bool isUpdateInstall;

        public SysConfigManager(string appDir, string siteMetabasePath, string vDirName, string domain, bool isLocalUser, string username, string password, bool isUpdateInstall)
        {
            this.appDir = appDir;
            this.siteMetabasePath = siteMetabasePath;
            this.vDirName = vDirName;
            this.domain = domain;
            this.isLocalUser = isLocalUser;
            this.username = username;
            this.password = password;
            this.isUpdateInstall = isUpdateInstall;
        }

        public void Work()
        {
            if (!new OSCheck().IsOsSupported())
            {
                throw new Exception("This version of Windows is not supported.");
            }

            ThrowIfIssue(new NetFwCheck().CheckNetFw());
            ThrowIfIssue(new IISCheck().Check());
            ThrowIfIssue(new AspRegisteredInIIS().Check());

            if (isLocalUser)
            {
                Console.WriteLine(new UserProfileUtil().CreateUserProfileIfMissing(username, password));
            }

            new WindowsSecurityHelper().GrantFullAccess(appDir, domain, username);
            new WebConfigHelper().WriteCredentials(appDir, domain, username, password);
            new ExcelHelper().CreateDesktopDir();
            new AppPoolHelper().Work(siteMetabasePath, vDirName, appDir, domain, username, password, isUpdateInstall);
        }

        private static void ThrowIfIssue(string issue)
        {
            if (issue != null)
            {
                throw new Exception(issue);
            }
        }
    }
}
