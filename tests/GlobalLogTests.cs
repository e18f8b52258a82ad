/*
 * Tests GlobalLog by reading its XML log file back: masking of registered words, starring of
 * password and connection values in attached XML, the Debug and Msi switches from a LogOption
 * element, and a file name built from a template. GlobalLog is used only through static members,
 * so Dispose, which xUnit calls after each test, turns both switches back On. The template test
 * runs in its own AppDomain so that its log file does not carry over into the other tests.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Xunit;

namespace Installer.Tests
{
    public class GlobalLogTests : IDisposable
    {
        /// <summary>
        /// Reloads the file on every call; LastOrDefault takes the last matching entry, so older
        /// entries with the same start do not matter, and null means none was written.
        /// </summary>
        private static XElement LastEntry(string messageStart)
        {
            return XElement.Load(GlobalLog.GetLogFileName()).Elements("Log")
                .LastOrDefault(e => ((string)e.Attribute("Message") ?? "").StartsWith(messageStart));
        }

        public void Dispose()
        {
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><Switch><Debug>On</Debug><Msi>On</Msi></Switch></LogOption>"));
        }

        [Fact]
        public void AddStringToMaskHidesTheWordInFormattedMessagesAndTheirExceptions()
        {
            GlobalLog.AddStringToMask("s3cretWord");

            GlobalLog.Log(GlobalLog.LogLevel.Info, "masked {0}: {1}", "user", "s3cretWord");

            // The masked word becomes four stars after the arguments are formatted in.
            Assert.Equal("masked user: ****", (string)LastEntry("masked user").Attribute("Message"));

            GlobalLog.LogError(new InvalidOperationException("login s3cretWord refused"), "masked failure");

            Assert.DoesNotContain("s3cretWord", (string)LastEntry("masked failure").Attribute("Message"));
        }

        [Fact]
        public void PasswordsAndConnectionStringsAreWrittenAsStars()
        {
            var attached = XElement.Parse(
                "<Args Password=\"p1\" Command=\"run Pwd=p2\" Name=\"n\">" +
                "<Pwd>p3</Pwd><Connection>Server=.;User Id=sa;Password=p4</Connection><Other>kept</Other></Args>");

            GlobalLog.Log("GlobalLogTests", GlobalLog.LogLevel.Info, "strip check", attached);

            XElement args = LastEntry("strip check").Element("Args");
            Assert.Equal("*****", (string)args.Attribute("Password"));
            // Command only contains Pwd=p2 inside its text, yet the whole value becomes stars,
            // while Name stays as it is.
            Assert.Equal("*****", (string)args.Attribute("Command"));
            Assert.Equal("n", (string)args.Attribute("Name"));
            Assert.Equal("*****", (string)args.Element("Pwd"));
            Assert.Equal("*****", (string)args.Element("Connection"));
            Assert.Equal("kept", (string)args.Element("Other"));
            // The starring does not change the caller's element.
            Assert.Equal("p1", (string)attached.Attribute("Password"));
        }

        [Fact]
        public void SwitchesDropDebugAndMsiUnlessTheValueIsOff()
        {
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><Switch><Debug>Off</Debug><Msi>Off</Msi></Switch></LogOption>"));
            GlobalLog.Log(GlobalLog.LogLevel.Debug, "switch debug off");
            GlobalLog.Log(GlobalLog.LogLevel.Msi, "switch msi off");
            GlobalLog.Log(GlobalLog.LogLevel.Info, "switch info");

            Assert.Null(LastEntry("switch debug off"));
            Assert.Null(LastEntry("switch msi off"));
            Assert.NotNull(LastEntry("switch info"));

            // Yes is not a valid switch value: debug entries are written again, and an Error entry
            // about the switch is logged.
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><Switch><Debug>Yes</Debug><Msi>Off</Msi></Switch></LogOption>"));
            GlobalLog.Log(GlobalLog.LogLevel.Debug, "switch debug invalid");

            Assert.NotNull(LastEntry("switch debug invalid"));
            Assert.Equal("Error", (string)LastEntry("In setup.xml. <Log> switch").Attribute("Level"));
        }

        [Fact]
        public void TheLogFileNameComesFromTheTemplate()
        {
            // Static fields are per AppDomain, so GlobalLog starts afresh in the new domain and
            // the template applies to the log file it opens there.
            AppDomain domain = AppDomain.CreateDomain("log template", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(LogWithTemplate);
                var fileName = (string)domain.GetData("fileName");

                // The template UninstLog_ is followed by another underscore, then year-month-day,
                // an underscore and hour'minute'second, with one- or two-digit parts.
                Assert.Matches(@"[/\\]UninstLog__\d{4}-\d{1,2}-\d{1,2}_\d{1,2}'\d{1,2}'\d{1,2}\.xml$", fileName);
                Assert.Contains("template entry", System.IO.File.ReadAllText(fileName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the new domain and passes the file name back through the domain's data slot,
        /// since that domain's GlobalLog is separate from the test's.
        /// </summary>
        private static void LogWithTemplate()
        {
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><LogFileTemplate>UninstLog_</LogFileTemplate></LogOption>"));
            GlobalLog.Log(GlobalLog.LogLevel.Info, "template entry");
            AppDomain.CurrentDomain.SetData("fileName", GlobalLog.GetLogFileName());
        }
    }
}
