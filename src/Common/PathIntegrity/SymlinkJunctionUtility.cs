/*
 * Detects symbolic links and junctions, which both carry the reparse-point attribute, on a
 * directory and optionally on each of its ancestors. It logs a warning for the first one found. A
 * registry key under HKLM marks that the check is wanted; the code only tests whether that key
 * exists and can delete it, never reading values inside it.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Torritix.Remediation.Agent.Common.Interfaces;

namespace Torritix.Remediation.Agent.Common.PathIntegrity
{
    public class SymlinkJunctionUtility
    {
        // The installer creates this key under HKLM to ask for the check.
        private const string sanityCheckKey = @"SOFTWARE\Torritix\Torritix Remediation\SanityCheck";
        private readonly WindowsEventLogger logger;

        public SymlinkJunctionUtility(WindowsEventLogger logger)
        {
            this.logger = logger;
        }

        public bool IsSanityCheckRequired()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(sanityCheckKey))
            {
                return key != null;
            }
        }

        public PathSymlinkJunctionReturn ValidateCorrectPathSymlinkJunction(string path, bool includeParents)
        {
            // Without includeParents the loop runs once; with it, C:\A\B checks B, then A, then
            // C:\, whose Parent is null and ends the loop.
            for (var directory = new DirectoryInfo(path); directory != null; directory = includeParents ? directory.Parent : null)
            {
                // A directory that does not exist is skipped rather than reported, so its existing
                // ancestors are still checked.
                if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    logger.WriteEventLog(EventLogEntryType.Warning, $"Symbolic link or junction found at {directory.FullName}");
                    return PathSymlinkJunctionReturn.SymlinkJunctionFound;
                }
            }
            return PathSymlinkJunctionReturn.NoError;
        }

        public void CleanupSanityCheckRegistryKey()
        {
            // Passing false makes an already absent key no error.
            Registry.LocalMachine.DeleteSubKeyTree(sanityCheckKey, false);
        }
    }
}
