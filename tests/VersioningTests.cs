/*
 * Tests Versioning against per-product Completed and DisplayVersion values that PriorInstall
 * writes under the Uninstall key through TestMachine, and against a small ProductInfo XML file.
 * CheckForNewerDisplayVersion is expected to return true only for a completed install whose
 * version is equal to or above the one given. One test calls it through CustomActionRunner.exe and
 * checks the printed result. CheckForAllowedVersions is expected to fail and log a problem.
 */
using System.Globalization;
using System.IO;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class VersioningTests
    {
        /// <summary>
        /// The trailing backslash lets a product name be appended directly.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly Versioning versioning = new Versioning();

        private static void PriorInstall(string product, int completed, string displayVersion)
        {
            using (var key = TestMachine.Key(Uninstall + product))
            {
                key.SetValue("Completed", completed);
                key.SetValue("DisplayVersion", displayVersion);
            }
        }

        [Fact]
        public void ANewerOrEqualCompletedInstallIsReportedThroughTheEngine()
        {
            PriorInstall("VersionProduct", 1, "6.2.1");

            // The arguments give the class, the method and then the method's parameters.
            string output = TestRun.Mono(Path.Combine(TestRun.OutputFolder, "CustomActionRunner.exe"), "Versioning CheckForNewerDisplayVersion VersionProduct 6.2.1");

            // An installed 6.2.1 against a requested 6.2.1 counts as newer-or-equal.
            Assert.Equal("True", output.Trim());
        }

        [Fact]
        public void DisplayVersionsAreComparedPartByPartInAnyCulture()
        {
            PriorInstall("TwoDigitProduct", 1, "6.10");
            PriorInstall("DottedProduct", 1, "6.2.1");
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // 10 is greater than 9 part by part, so the result is true. Text order would put
                // "6.10" before "6.9", and reading it as a decimal would give 6.1.
                Assert.True(versioning.CheckForNewerDisplayVersion("TwoDigitProduct", "6.9"));
                // German culture uses a comma as its decimal separator, so culture-dependent
                // parsing of "6.2.1" would go wrong. The finally block restores the culture so
                // later tests are not affected.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.False(versioning.CheckForNewerDisplayVersion("DottedProduct", "6.3"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AnOlderIncompleteOrMissingInstallIsNotNewer()
        {
            PriorInstall("OlderProduct", 1, "6.2.1");
            // Completed is 0, so even 7.0 over 6.3 must not count as newer.
            PriorInstall("IncompleteProduct", 0, "7.0");

            Assert.False(versioning.CheckForNewerDisplayVersion("OlderProduct", "6.3"));
            Assert.False(versioning.CheckForNewerDisplayVersion("IncompleteProduct", "6.3"));
            Assert.False(versioning.CheckForNewerDisplayVersion("MissingProduct", "6.3"));
            // An empty requested version gives false rather than an error.
            Assert.False(versioning.CheckForNewerDisplayVersion("OlderProduct", ""));
        }

        [Fact]
        public void CompareProductInfoVersionMatchesTheExactTextOfANode()
        {
            string file = Path.Combine(TestRun.NewFolder(), "ProductInfo.xml");
            File.WriteAllText(file, "<ProductInfo><Version>6.2.1</Version></ProductInfo>");

            Assert.True(versioning.CompareProductInfoVersion(file, "6.2.1"));
            // "6.2" is a prefix of "6.2.1" but must not match.
            Assert.False(versioning.CompareProductInfoVersion(file, "6.2"));
            Assert.False(versioning.CompareProductInfoVersion(file + ".missing", "6.2.1"));
        }

        [Fact]
        public void CheckForAllowedVersionsFailsWithoutVersionsAndWithoutTheComObject()
        {
            Assert.False(versioning.CheckForAllowedVersions(""));

            Assert.False(versioning.CheckForAllowedVersions("21.0|22.0"));
            // The failure is reported as the last logged message.
            Assert.Contains("CheckForAllowedVersions encountered a problem", TestMachine.LogMessages()[TestMachine.LogMessages().Length - 1]);
        }
    }
}
