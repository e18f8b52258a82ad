/*
 * Runs UninstallLauncher.exe under Mono from a fresh install folder and reads the launcher's log
 * back from a separate temp folder. The constructor places the launcher next to an Uninstall.exe
 * made by TestRun.ArgumentEcho. The tests check that the launcher copies itself into exactly one
 * subfolder of the temp folder and starts the uninstall from there, and that it does nothing when
 * no product name is given.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Installer.Tests
{
    public class UninstallLauncherTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folders.
        /// </summary>
        private readonly string installFolder = TestRun.NewFolder();
        private readonly string tempFolder = TestRun.NewFolder();

        public UninstallLauncherTests()
        {
            File.Copy(Path.Combine(TestRun.OutputFolder, "UninstallLauncher.exe"), Path.Combine(installFolder, "UninstallLauncher.exe"));
            TestRun.ArgumentEcho(installFolder, "Uninstall.exe");
        }

        private string Launch(string args)
        {
            // The log is expected in tempFolder, the folder passed as the third argument.
            TestRun.Mono(Path.Combine(installFolder, "UninstallLauncher.exe"), args, tempFolder);
            return File.ReadAllText(Path.Combine(tempFolder, "UninstallLauncher.log"));
        }

        [Fact]
        public void StartsUninstallFromACopyUnderTheTempFolder()
        {
            string log = Launch("\"My Product\"");

            string copy = Directory.GetDirectories(tempFolder).Single();
            Assert.True(File.Exists(Path.Combine(copy, "UninstallLauncher.exe")));
            string started = Path.Combine(copy, "args.txt");
            // The uninstall runs as a separate process and may not have written args.txt yet when
            // Launch returns, so poll every 100 ms for up to 30 seconds.
            var watch = Stopwatch.StartNew();
            while (!File.Exists(started) && watch.ElapsedMilliseconds < 30000)
                Thread.Sleep(100);
            Assert.Equal("My Product", File.ReadAllText(started));
            // Proves the uninstall ran from the copy, not from the install folder.
            Assert.False(File.Exists(Path.Combine(installFolder, "args.txt")));
            Assert.Contains("DestFolder is " + copy, log);
            Assert.Contains("Process started", log);
        }

        [Fact]
        public void WithoutAProductNameLogsTheUsageAndStartsNothing()
        {
            string log = Launch("");

            Assert.Contains("Command Line should be UninstallLauncher.exe <ProductName>", log);
            // No subfolder means no copy was made, so nothing could have been started.
            Assert.Empty(Directory.GetDirectories(tempFolder));
        }
    }
}
