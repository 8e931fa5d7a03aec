/*
 * Creates a directory if needed and replaces its access list so that only built-in Administrators
 * and LocalSystem hold full control, inherited by subfolders and files. A failure to create the
 * directory throws, but a failure to set the access list is written to the event log instead.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Torritix.Remediation.Agent.Common.Utilities
{
    public class FileUtility
    {
        public void CreateOrSetDirectoryAdminAndSystemOnlyAccess(string path)
        {
            var directory = Directory.CreateDirectory(path);
            try
            {
                var security = new DirectorySecurity();
                // True blocks rules inherited from the parent and false drops those already
                // inherited, so the two rules added below are the only entries.
                security.SetAccessRuleProtection(true, false);
                foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                }
                directory.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                new WindowsEventLogger().WriteEventLog(EventLogEntryType.Error, $"Could not restrict access to {path}: {ex.Message}");
            }
        }
    }
}
