using System;
using System.Diagnostics;
using System.Globalization;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Runs the programs that the custom actions call.
    /// </summary>
    public class WinUtilities
    {
        /// <summary>
        /// Runs the program, waits for it and returns what it printed, its error output after its
        /// output. A program that can't be started gives the exception's text.
        /// </summary>
        public string RunExecutable(string cmd, string args)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(cmd, args);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                using (Process process = Process.Start(start))
                {
                    // The error output is read on its own task so neither pipe can fill and block.
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output + error.Result;
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "RunExecutable could not run {0}", cmd);
                return ex.Message;
            }
        }

        /// <summary>
        /// Now plus the given number of seconds, in the culture's full date-time pattern.
        /// </summary>
        public string GetTimeInFullDateTimePattern(string seconds)
        {
            return DateTime.Now.AddSeconds(Double.Parse(seconds, CultureInfo.InvariantCulture)).ToString(CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern);
        }
    }
}
