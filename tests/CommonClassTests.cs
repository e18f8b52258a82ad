/*
 * Tests CommonClass through its I_CommonClass interface: placeholder replacement in a web.config
 * file, URL encoding, formatted log strings and whitespace trimming.
 */
using System.IO;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    public class CommonClassTests
    {
        private readonly I_CommonClass common = new CommonClass();

        [Fact]
        public void UpdateWebConfigFillsThePlaceholders()
        {
            string file = Path.Combine(TestRun.NewFolder(), "web.config");
            File.WriteAllText(file, "<add customer=\"[CustomerName]\" company=\"[CompanyName]\" root=\"/[VirtualRoot]/\" />");

            Assert.True(common.UpdateWebConfig(file, "Ann", "Acme & Co", "Reports"));

            // The ampersand is written as given, not XML-escaped, and a missing file gives false.
            Assert.Equal("<add customer=\"Ann\" company=\"Acme & Co\" root=\"/Reports/\" />", File.ReadAllText(file));
            Assert.False(common.UpdateWebConfig(file + ".missing", "Ann", "Acme", "Reports"));
            Assert.Equal("a+b%26c", common.UrlEncodeString("a b&c"));
        }

        [Fact]
        public void LogStringsAreFormattedWithTheirArguments()
        {
            Assert.Equal("Service Svc did not stop within 30 seconds.", common.GetLogString("LOG_TimeOutNoStopInSeconds", "Svc", 30));
            // Only the ends are trimmed, including the tab; the space inside Program Files stays.
            Assert.Equal(@"C:\Program Files\x", CommonClass.RemoveWhiteSpace(" C:\\Program Files\\x\t"));
        }
    }
}
