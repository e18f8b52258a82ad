using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// Builds a page's request list and runs its requests. A request is an element such as
    /// &lt;Request Name="RemoveFiles" CommandLine="cleanup.exe /all" WarningExitCodes="3010" /&gt;
    /// in the page's element of setup.xml.
    /// </summary>
    public static class BrokerRequestFactory
    {
        /// <summary>
        /// The page's requests as one RequestList. Each request carries the global element's
        /// attributes (globalAction, globalSetupPath and the rest), and a [name] in its command line
        /// is replaced by that global value.
        /// </summary>
        public static XElement ReadPresetRequestList(XElement global, XElement pageConfig)
        {
            var requestList = new XElement("RequestList");
            if (pageConfig == null)
            {
                return requestList;
            }

            foreach (XElement preset in pageConfig.Elements("Request"))
            {
                var request = new XElement(preset);
                foreach (XAttribute value in global.Attributes())
                {
                    if (request.Attribute(value.Name) == null)
                    {
                        request.SetAttributeValue(value.Name, value.Value);
                    }
                    string commandLine = (string)request.Attribute("CommandLine");
                    if (commandLine != null)
                    {
                        request.SetAttributeValue("CommandLine", commandLine.Replace("[" + value.Name + "]", value.Value));
                    }
                }
                requestList.Add(request);
            }
            return requestList;
        }

        /// <summary>
        /// Runs the request's command line with the setup folder as its working folder and waits
        /// for it. Exit code 0 gives Success, a code listed in WarningExitCodes Warning, any other
        /// code or a program that can't be started Failure.
        /// </summary>
        public static RequestResult RunRequest(XElement request)
        {
            string setupPath = (string)request.Attribute("globalSetupPath") ?? Environment.CurrentDirectory;
            string commandLine = ((string)request.Attribute("CommandLine") ?? String.Empty).Trim();
            int split = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
            string program = (split <= 0 ? commandLine : commandLine.Substring(0, split)).Trim('"');
            string arguments = split <= 0 ? String.Empty : commandLine.Substring(split).Trim();
            if (File.Exists(Path.Combine(setupPath, program)))
            {
                program = Path.Combine(setupPath, program);
            }

            try
            {
                var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = setupPath, UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(start))
                {
                    process.WaitForExit();
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Request {0} exited with {1}", request.Attribute("Name"), process.ExitCode);
                    if (process.ExitCode == 0)
                    {
                        return new RequestResult(RequestResultState.Success, request);
                    }
                    bool warning = ((string)request.Attribute("WarningExitCodes") ?? String.Empty).Split(',')
                        .Any(code => code.Trim() == process.ExitCode.ToString());
                    return new RequestResult(warning ? RequestResultState.Warning : RequestResultState.Failure, request);
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Request {0} could not run {1}", request.Attribute("Name"), program);
                return new RequestResult(RequestResultState.Failure, request);
            }
        }
    }
}
