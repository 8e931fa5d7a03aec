/*
 * When started with no arguments, Main checks the ProgramData folder for symlink or junction
 * problems, applies FileUtility's admin-and-system access call to it, builds a unified agent
 * configuration and runs the framework agent until it stops. A plugin event registered by GUID
 * calls back into the shared static agent field to stop it. With any argument, Main does nothing
 * and returns.
 */
using System.Diagnostics;
using System.Reflection;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common;
using Torritix.Remediation.Agent.Common.Utilities;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Remediation.Agent
{
    static class Program
    {
        /// <summary>
        /// Static so that OnShutdownEvent can reach the running agent. It is null until Main builds
        /// it, hence the null-conditional call in the handler.
        /// </summary>
        private static Client.Framework.Agent.Agent? agent;
        private static readonly string productName = "Torritix Remediation";

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", productName);

                // The check runs before the access call, so on failure the folder is left
                // untouched and the process exits without creating an agent.
                if (!ExecuteSanityCheck(appDataPath))
                {
                    return;
                }

                new FileUtility().CreateOrSetDirectoryAdminAndSystemOnlyAccess(appDataPath);

                string serviceName = "TorritixRemediation";
                var config = new UnifiedAgentConfigWindows(new Guid("{DF8A6A6B-A0A1-4B52-AA34-6AA501B205FA}"), new Guid("{EFDE7149-5963-43C7-89F5-20D70D75173C}"))
                {
                    ProductName = productName,
                    ProductVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                    ServiceName = serviceName,
                    ValidCertificateHashes = SecurityInfo.ValidHashes,
                    StopAgentOnShutdown = true,
                    LogFileScheme = LogFile.RolloverScheme.TimeOfDaySize,
                    FailureRecoveryAction = FailureAction.RestartService,
                    UserProcessLogFileScheme = LogFile.RolloverScheme.TimeOfDaySize,
                    NumberSecondsToWaitForUserProcessExit = 1,
                    LogPrefixName = serviceName
                };

                // Starts from the configuration's existing wildcards and appends three more. The
                // property is then replaced with a new array rather than changed in place.
                var pluginWildcardUpdate = new List<string>(config.PluginWildcards)
                {
                    "Torritix.Client.Framework.Plugin.*.dll",
                    "Torritix.Ddp.Plugin.*.dll",
                    "Torritix.TechHub.Instrumentation.Sdk.dll"
                };
                config.PluginWildcards = pluginWildcardUpdate.ToArray();

                agent = new Client.Framework.Agent.Agent(config);
                // Registered before RunAndBlock so the handler is in place for the whole run.
                // Dispose is reached only after RunAndBlock returns.
                agent.RegisterForEvent("{C6A8D545-C650-4833-AEE1-354CD8F89116}", OnShutdownEvent);
                agent.RunAndBlock();
                agent.Dispose();
            }
        }

        /// <summary>
        /// Handle shutdown notifications from plugins by relaying instructions to the Framework agent
        /// </summary>
        /// <param name="sender">The agent which raised this request</param>
        /// <param name="e">EventArgs which gives details on the source of the request</param>
        private static void OnShutdownEvent(object? sender, EventManagerArgs e)
        {
            agent?.StopAgent();
        }

        /// <summary>
        /// Executes a sanity check to verify that there is a valid symlink/junction within path provided.
        /// </summary>
        /// <param name="appDataPath">The ProgramData path to check.</param>
        /// <returns>True if the path is fine or not required.  False if there are issues with symlinks/junctions.</returns>
        static bool ExecuteSanityCheck(string appDataPath)
        {
            var windowsEventLogger = new WindowsEventLogger();
            bool sanityPassed = false;
            var symlinkJunctionUtility = new Agent.Common.PathIntegrity.SymlinkJunctionUtility(windowsEventLogger);

            // When no check is required, the result is true without validating the path.
            if (symlinkJunctionUtility.IsSanityCheckRequired())
            {
                try
                {
                    Agent.Common.Interfaces.PathSymlinkJunctionReturn returnValue = 
                        symlinkJunctionUtility.ValidateCorrectPathSymlinkJunction(appDataPath, true);
                    
                    // Any result other than NoError counts as a failure and is only logged as a
                    // warning, leaving sanityPassed false.
                    if (returnValue != Agent.Common.Interfaces.PathSymlinkJunctionReturn.NoError)
                    {
                        windowsEventLogger.WriteEventLog(EventLogEntryType.Warning, 
                            $"Sanity check failed. Torritix Remediation will not run. Returned: {returnValue}");
                    }
                    else
                    {
                        sanityPassed = true;
                        windowsEventLogger.WriteEventLog(EventLogEntryType.Information, 
                            "Sanity check was successful.");

                        // sanityPassed is already true here, so if this cleanup throws, the catch
                        // logs an error but the method still returns true and Main proceeds.
                        symlinkJunctionUtility.CleanupSanityCheckRegistryKey();
                    }
                }
                catch (Exception ex)
                {
                    // An exception from validation is logged as an error and leaves sanityPassed
                    // false, so the agent is not started.
                    windowsEventLogger.WriteEventLog(EventLogEntryType.Error, 
                        $"Sanity check failed. Torritix Remediation will not run. Returned: {ex}");
                }
            }
            else
            {
                sanityPassed = true;
            }

            return sanityPassed;
        }
    }
}
