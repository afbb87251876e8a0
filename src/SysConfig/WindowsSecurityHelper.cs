/*
 * Grants a Windows account full control of a folder, inherited by its subfolders and files, by
 * adding an allow rule to the folder's existing access list.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelvoDex.SysConfig
{
    internal class WindowsSecurityHelper
    {
        public void GrantFullAccess(string folder, string domain, string username)
        {
            try
            {
                folder = folder.Replace("/", "\\");
                if (!folder.EndsWith("\\")) folder += "\\";

                string identity = string.Format(@"{0}\{1}", domain, username);
                Console.Write(string.Format(@"Granting full control of directory {0} to user {1} ... ", folder, identity));
              
                var folderInfo = new DirectoryInfo(folder);
                var folderSecurity = folderInfo.GetAccessControl();

                // PropagationFlags.None keeps the rule on the folder itself as well as on its
                // children.
                folderSecurity.AddAccessRule(
                    new FileSystemAccessRule(identity,
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow)
                    );                

                folderInfo.SetAccessControl(folderSecurity);
                Console.WriteLine("done.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
