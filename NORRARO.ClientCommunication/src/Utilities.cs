using System;
using System.Security.Principal;
using System.Reflection;
using System.IO;
using System.Security.AccessControl;

namespace NORRARO.ClientCommunication
{
    public static class Utilities
    {
        /// <summary>
        /// Any failure while querying the identity counts as not administrator.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
               return false;
            }
        }
        
        public static bool SetPermissions()
        {            
            // Targets the folder that holds the running executable.
            SetPermissions(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            return true;
        }

        //grant full control to everyone
        public static bool SetPermissions(string directory)
        {
            FileSystemRights rights = FileSystemRights.FullControl;

            // WorldSid is the Everyone group, which needs no domain SID.
            var sid = new System.Security.Principal.SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Create the FileSystemAccessRule for the directory itself. 

            FileSystemAccessRule rule = new FileSystemAccessRule(sid, rights, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);

            // Get a DirectoryInfo object for the specified directory. 
            DirectoryInfo dInfo = new DirectoryInfo(directory);
            // Get a DirectorySecurity object that represents the current security settings.
            DirectorySecurity dSecurity = dInfo.GetAccessControl(AccessControlSections.Access);

            bool isModified = false;
            // Set replaces existing Everyone allow entries with one that covers the directory
            // itself only.
            dSecurity.ModifyAccessRule(AccessControlModification.Set, rule, out isModified); 


            // Nothing is written to disk before SetAccessControl, so an early return leaves the
            // ACL unchanged.
            if (!isModified)
            {
                return false;
            }

            InheritanceFlags inheritFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // InheritOnly means this rule reaches subfolders and files but not the directory,
            // which keeps the first rule.
            rule = new FileSystemAccessRule(sid, rights, inheritFlags, PropagationFlags.InheritOnly, AccessControlType.Allow);

            isModified = false;
            // Add merges with the entry just set instead of replacing it.
            dSecurity.ModifyAccessRule(AccessControlModification.Add, rule, out isModified);

            if (!isModified)
            {
                return false;
            }

            // Apply the changes to the existing directory.
            dInfo.SetAccessControl(dSecurity);            

            // If the FileSystemAccessRule is successfully applied (ModifyAccessRule returned true), 
            // then the operation is complete. 

            return true;
        }
    }
}
