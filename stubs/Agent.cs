// Stand-in for the Torritix agent framework, the host that runs the service and loads its plugins.
// It prints what it was configured with and raises each line of standard input as a plugin's event.
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Agent
{
    public class Agent : IDisposable
    {
        private readonly UnifiedAgentConfigWindows config;
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> handlers = new();
        private readonly ManualResetEvent stopped = new(false);

        public Agent(UnifiedAgentConfigWindows config)
        {
            this.config = config;
        }

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            handlers[eventId] = handler;
        }

        public void RunAndBlock()
        {
            Console.WriteLine($"{config.ServiceName} {config.ProductVersion} running, plugins: {string.Join(" ", config.PluginWildcards)}");
            string? line;
            while (!stopped.WaitOne(0) && (line = Console.ReadLine()) != null)
            {
                if (handlers.TryGetValue(line.Trim(), out var handler))
                {
                    handler(this, new EventManagerArgs());
                }
            }
            stopped.WaitOne();
            Console.WriteLine($"{config.ServiceName} agent stopped");
        }

        public void StopAgent()
        {
            stopped.Set();
        }

        public void Dispose()
        {
            stopped.Dispose();
        }
    }
}

namespace Torritix.Client.Framework.Common
{
    public class EventManagerArgs : EventArgs
    {
    }

    public enum FailureAction
    {
        RestartService
    }

    public static class LogFile
    {
        public enum RolloverScheme
        {
            TimeOfDaySize
        }
    }
}

namespace Torritix.UnifiedAgent.Common
{
    public class UnifiedAgentConfigWindows
    {
        public UnifiedAgentConfigWindows(Guid agentId, Guid productId)
        {
        }

        public string? ProductName { get; set; }
        public string? ProductVersion { get; set; }
        public string? ServiceName { get; set; }
        public string[] ValidCertificateHashes { get; set; } = new string[0];
        public bool StopAgentOnShutdown { get; set; }
        public LogFile.RolloverScheme LogFileScheme { get; set; }
        public FailureAction FailureRecoveryAction { get; set; }
        public LogFile.RolloverScheme UserProcessLogFileScheme { get; set; }
        public int NumberSecondsToWaitForUserProcessExit { get; set; }
        public string? LogPrefixName { get; set; }
        public string[] PluginWildcards { get; set; } = { "Torritix.UnifiedAgent.Plugin.*.dll" };
    }
}
