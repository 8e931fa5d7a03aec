/*
 * Writes messages to the Windows event log under one fixed source name, with a caller-chosen entry
 * type.
 */
using System.Diagnostics;

namespace Torritix.Remediation.Agent.Common
{
    public class WindowsEventLogger
    {
        private const string source = "TorritixRemediation";

        public void WriteEventLog(EventLogEntryType type, string message)
        {
            EventLog.WriteEntry(source, message, type);
        }
    }
}
