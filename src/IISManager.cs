using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace PelvoDex
{
    /// <summary>
    /// A web site of the local IIS: its ServerComment and its metabase path,
    /// "IIS://localhost/W3SVC/&lt;number&gt;".
    /// </summary>
    class WebSiteInfo
    {
        public string name;
        public string metabasePath;
    }

    /// <summary>
    /// Lists the sites of the local IIS and creates the application's virtual directory through
    /// ADSI (IIS metabase compatibility).
    /// </summary>
    class IISManager
    {
        public static List<WebSiteInfo> GetWebSiteList()
        {
            List<WebSiteInfo> list = new List<WebSiteInfo>();

            using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                foreach (DirectoryEntry site in w3svc.Children)
                {
                    if (site.SchemaClassName == "IIsWebServer")
                    {
                        list.Add(new WebSiteInfo
                        {
                            name = (site.Properties["ServerComment"].Value ?? "").ToString(),
                            metabasePath = "IIS://localhost/W3SVC/" + site.Name
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Creates the virtual directory vDirName under the site's ROOT, or reuses it when it
        /// exists, points it at dirPath and makes it an application in appPoolName.
        /// </summary>
        public static void ActualCreateVDir(string vDirName, string siteAddress, string dirPath, string appPoolName)
        {
            Console.WriteLine(string.Format("Creating virtual directory '{0}' ... ", vDirName));

            using (DirectoryEntry root = new DirectoryEntry(siteAddress + "/ROOT"))
            {
                DirectoryEntry vDir;
                try
                {
                    vDir = root.Children.Find(vDirName, "IIsWebVirtualDir");
                }
                catch
                {
                    vDir = root.Children.Add(vDirName, "IIsWebVirtualDir");
                }

                vDir.Properties["Path"].Value = dirPath;
                vDir.CommitChanges();

                AssignVDirToAppPool(vDir, appPoolName);
            }

            Console.WriteLine("done.");
        }

        public static void AssignVDirToAppPool(DirectoryEntry vDir, string appPoolName)
        {
            Console.WriteLine("Assigning virtual directory to IIS application pool ... ");

            vDir.Invoke("Put", new object[] { "AppPoolId", appPoolName });
            vDir.CommitChanges();

            Console.WriteLine("done.");
        }
    }
}
