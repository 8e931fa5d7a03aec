/*
 * Runs the program's non-public static Main by reflection, with standard input preloaded with the
 * shutdown event id and standard output captured. It then checks the output, the Torritix folder
 * under common application data and the sanity-check registry key. The constructor and Dispose
 * both clear the key, that folder and a temporary link target, so each test starts and ends from
 * the same state.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Torritix.Remediation.Agent.Tests
{
    // One class: the tests share the folder and the registry key, so they must not run in parallel.
    public class ProgramTests : IDisposable
    {
        private const string shutdownId = "{C6A8D545-C650-4833-AEE1-354CD8F89116}";
        private const string sanityCheckKey = @"SOFTWARE\Torritix\Torritix Remediation\SanityCheck";
        private readonly string torritixPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix");
        private readonly string linkTarget = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProgramTests()
        {
            // Clearing here too lets a test start clean even when an earlier run stopped before
            // its cleanup.
            Dispose();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(sanityCheckKey, false);
            var torritix = new DirectoryInfo(torritixPath);
            if (torritix.Exists)
            {
                // A link is deleted non-recursively, so only the link goes and the files of its
                // target stay.
                torritix.Delete(!torritix.Attributes.HasFlag(FileAttributes.ReparsePoint));
            }
            if (Directory.Exists(linkTarget))
            {
                Directory.Delete(linkTarget, true);
            }
        }

        private static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            // Input holds one line, the shutdown event id, which the agent dispatches to the
            // handler registered under that id.
            Console.SetIn(new StringReader(shutdownId + Environment.NewLine));
            Console.SetOut(output);
            Assembly.Load("Program").GetType("Torritix.Remediation.Agent.Program")!
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Fact]
        public void StartsAgentWithAllPluginPatternsAndStopsOnShutdownEvent()
        {
            var output = RunMain();

            // The plugin patterns appear space-joined, in the order the agent's configuration
            // lists them.
            Assert.Contains("Torritix.UnifiedAgent.Plugin.*.dll Torritix.Client.Framework.Plugin.*.dll Torritix.Ddp.Plugin.*.dll Torritix.TechHub.Instrumentation.Sdk.dll", output);
            Assert.Contains("agent stopped", output);
            Assert.True(Directory.Exists(Path.Combine(torritixPath, "Torritix Remediation")));
        }

        [Fact]
        public void AnyArgumentSkipsStartup()
        {
            Assert.Equal("", RunMain("anything"));
            Assert.False(Directory.Exists(torritixPath));
        }

        [Fact]
        public void RequestedSanityCheckPassesOnRealFoldersAndRemovesKey()
        {
            Registry.LocalMachine.CreateSubKey(sanityCheckKey)!.Dispose();

            Assert.Contains("agent stopped", RunMain());
            Assert.Null(Registry.LocalMachine.OpenSubKey(sanityCheckKey));
        }

        [Fact]
        public void RequestedSanityCheckStopsOnLinkedParentAndKeepsKey()
        {
            Registry.LocalMachine.CreateSubKey(sanityCheckKey)!.Dispose();
            Directory.CreateDirectory(linkTarget);
            // Uses ln -s, so this test needs that command; the link puts a reparse point where the
            // Torritix folder would be.
            Process.Start("ln", $"-s \"{linkTarget}\" \"{torritixPath}\"")!.WaitForExit();

            Assert.Equal("", RunMain());
            using (var key = Registry.LocalMachine.OpenSubKey(sanityCheckKey))
            {
                Assert.NotNull(key);
            }
            // An empty link target shows that nothing was created through the link.
            Assert.Empty(Directory.GetFileSystemEntries(linkTarget));
        }
    }
}
