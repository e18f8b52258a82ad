/*
 * Tests that BrokerRequestFactory builds the uninstall page's preset request list from the
 * wizard's InstallInfo.xml and setup.xml, and runs a request's command line in its setup folder
 * with the exit code deciding the result state. It also checks that general localization strings
 * format their arguments. The first test edits the loaded global element before building the list,
 * so that element's global values reach each request.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Xunit;

namespace Installer.Tests
{
    public class BrokerRequestFactoryTests
    {
        /// <summary>
        /// Walks two folders up from the test output folder into src/Uninstall, so these tests
        /// depend on the source tree lying beside the build output.
        /// </summary>
        private static readonly string Wizard = Path.Combine(TestRun.OutputFolder, "..", "..", "src", "Uninstall");

        /// <summary>
        /// Builds a minimal Request whose globalSetupPath is the folder it should run in;
        /// WarningExitCodes is set only when given, so the null default leaves the attribute out.
        /// </summary>
        private static XElement Request(string commandLine, string setupPath, string warningExitCodes = null)
        {
            var request = new XElement("Request", new XAttribute("Name", "Test"), new XAttribute("CommandLine", commandLine), new XAttribute("globalSetupPath", setupPath));
            if (warningExitCodes != null)
                request.SetAttributeValue("WarningExitCodes", warningExitCodes);
            return request;
        }

        [Fact]
        public void TheWizardsFilesGiveItsLanguageAndARequestListWithTheGlobalValues()
        {
            var global = new GlobalPropertyStore(XElement.Load(Path.Combine(Wizard, "InstallInfo.xml")).Element("InstallGlobal"), true);
            XElement page = XElement.Load(Path.Combine(Wizard, "setup.xml")).Element("UninstallPage");
            global.GlobalElement.SetAttributeValue("globalAction", "Uninstall");
            global.GlobalElement.SetAttributeValue("globalSetupPath", "/opt/product");
            // This request already has globalAction=Keep, so the assertions below show that a
            // request's own attribute is not overwritten, while bracketed names in its CommandLine
            // still take the global values: tool Uninstall /opt/product.
            page.Add(new XElement("Request", new XAttribute("Name", "Own"), new XAttribute("CommandLine", "tool [globalAction] [globalSetupPath]"), new XAttribute("globalAction", "Keep")));

            XElement requests = BrokerRequestFactory.ReadPresetRequestList(global.GlobalElement, page);

            Assert.Equal("en-US", global.GlobalApplicationLanguage);
            // Two requests, with the one added above coming last.
            Assert.Equal(2, requests.Elements("Request").Count());
            XElement first = requests.Elements("Request").First();
            Assert.Equal("Uninstall", (string)first.Attribute("globalAction"));
            Assert.Equal("/opt/product", (string)first.Attribute("globalSetupPath"));
            Assert.Equal("en-US", (string)first.Attribute("globalApplicationLanguage"));
            XElement own = requests.Elements("Request").Last();
            Assert.Equal("Keep", (string)own.Attribute("globalAction"));
            Assert.Equal("tool Uninstall /opt/product", (string)own.Attribute("CommandLine"));
            // A null page gives an empty list rather than an exception.
            Assert.Empty(BrokerRequestFactory.ReadPresetRequestList(global.GlobalElement, null).Elements());
        }

        [Fact]
        public void ARequestRunsInTheSetupFolderAndItsExitCodeGivesItsState()
        {
            string setup = TestRun.NewFolder();

            // pwd writes the working directory, which must equal the setup folder given in
            // globalSetupPath.
            Assert.Equal(RequestResultState.Success, BrokerRequestFactory.RunRequest(Request("sh -c \"pwd > where.txt\"", setup)).Result);
            Assert.Equal(setup, File.ReadAllText(Path.Combine(setup, "where.txt")).Trim());
            // Exit code 3 appears in the list "1641, 3", so it counts as a warning; the space
            // after the comma does not stop the match.
            Assert.Equal(RequestResultState.Warning, BrokerRequestFactory.RunRequest(Request("sh -c \"exit 3\"", setup, "1641, 3")).Result);
            // A nonzero exit code missing from WarningExitCodes is a failure.
            Assert.Equal(RequestResultState.Failure, BrokerRequestFactory.RunRequest(Request("sh -c \"exit 4\"", setup, "3")).Result);
            // A program that cannot be started gives Failure instead of throwing.
            Assert.Equal(RequestResultState.Failure, BrokerRequestFactory.RunRequest(Request("\"no such tool.exe\" /x", setup)).Result);
        }

        [Fact]
        public void MissingConfigurationIsReportedInTheGeneralStrings()
        {
            Assert.Equal("The configuration file /opt/setup.xml cannot be found or read.", LocalizationString.GetGeneralString("CannotFindConfigXml", "/opt/setup.xml"));
            Assert.Equal("this application", LocalizationString.GetGeneralString("this_application"));
        }
    }
}
