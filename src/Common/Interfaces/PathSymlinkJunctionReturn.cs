/*
 * Result of a reparse-point check: no link found, or one found.
 */
namespace Torritix.Remediation.Agent.Common.Interfaces
{
    public enum PathSymlinkJunctionReturn
    {
        NoError,
        SymlinkJunctionFound
    }
}
