/*
 * Copies the launcher's own folder into a new GUID-named folder under the temp path, then starts
 * Uninstall.exe from that copy with the first command-line argument and exits. Main drives the
 * steps, copyDirectory copies the folder tree recursively, and WriteLog appends each step to one
 * log file in the temp path. Each failure is logged and then ends Main early.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Installer.InstallTools
{
    class Program
    {
        /// <summary>
        /// Empty means the log path is not yet resolved; WriteLog fills it on its first call and
        /// reuses it afterwards.
        /// </summary>
        static string logFileName = string.Empty;
        static string UninstallFileName = "Uninstall.exe";
        static string TempUninstallFileName = string.Empty;
        static void Main(string[] args)
        {
            // Several blank lines and a marker set this run apart from earlier runs, since every
            // run appends to the same log file.
            WriteLog("\r\n\r\n\r\n=====\r\nLog started at {0}", DateTime.Now.ToString());
            try
            {
                WriteLog("UninstallLauncher is called, args are");
                foreach (string a in args)
                {
                    WriteLog("\t{0}",a);
                }
                string args_line;
                try
                {
                    // Only the first argument is passed on. An empty args array throws here, and
                    // the catch logs the usage and returns before anything is copied.
                    args_line = args[0];
                }
                catch (Exception ex)
                {
                    WriteLog("Command Line should be UninstallLauncher.exe <ProductName>. Exception is " + ex);
                    return;
                }

                // Copy our directory to a folder in TEMP so that we won't be locking folders that we need
                // to remove.
                var sourceFolder = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
                // A fresh GUID gives each run its own copy folder, so earlier copies are never
                // overwritten.
                var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                var destUninstallExePath = Path.Combine(tempFolder, UninstallFileName);

                WriteLog("SourceFolder is {0}, DestFolder is {1}", sourceFolder, tempFolder);

                if (false == Directory.Exists(sourceFolder))
                {
                    WriteLog("sourceFolder {0} is not existing. Try to find if the DestFolder is already copied", sourceFolder);
                    if (false == File.Exists(Path.Combine(tempFolder, UninstallFileName)))
                    {
                        WriteLog("DestFile {0} is not existing either, cannot continue uninstall. Failed", destUninstallExePath);
                        return;
                    }
                    else
                    {
                        WriteLog("Although sourceFolder is not existing, but DestFile exists, so it is still OK to run DestFile directly");
                    }
                }
                else
                {
                    try
                    {
                        // A copy failure is only logged. The file check below decides whether to
                        // go on, so a partial copy that still holds Uninstall.exe proceeds.
                        copyDirectory(sourceFolder, tempFolder);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("Cannot copy the source {0} to dest {1}, exception is {2}", sourceFolder, tempFolder, ex);
                    }
                    if (false == File.Exists(Path.Combine(tempFolder, UninstallFileName)))
                    {
                        WriteLog("The DestFile {0}\\Uninstall.exe still not existing after copy, must be a problem", tempFolder);
                        return;
                    }
                }

                WriteLog("Before run command line. command is {0}, args line is {1}", destUninstallExePath, args_line);
                // The launcher does not wait for the uninstaller, so it exits and releases its own
                // files in the install folder.
                // The name is quoted so that one with spaces reaches Uninstall.exe as one argument.
                var myProcess = Process.Start(destUninstallExePath, "\"" + args_line + "\"");
                WriteLog("Process started. Process is {0}", myProcess.ToString());
            }
            catch (Exception ex)
            {
                WriteLog("UninstallLauncher.exe has exception: {0}", ex);
            }
            WriteLog("End=====");

        }
        static void WriteLog(string logFormatString, params object[] Args)
        {
            if (logFileName == string.Empty)
            {
                logFileName = Path.GetTempPath() + "\\UninstallLauncher.log";
            }
            string logString = string.Format(logFormatString + "\r\n", Args);
            try
            {
                // Write errors are swallowed so that logging cannot stop the uninstall.
                File.AppendAllText(logFileName, logString);
            }
            catch 
            {
            }
        }
        public static void copyDirectory(string Src, string Dst)
        {
            // A trailing separator lets child paths be built by plain concatenation: for example,
            // C:\T\abc becomes C:\T\abc\, and a file x.dll is copied to C:\T\abc\x.dll.
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar) Dst += Path.DirectorySeparatorChar;
            if (!Directory.Exists(Dst)) Directory.CreateDirectory(Dst);
            String[] Files = Directory.GetFileSystemEntries(Src);
            foreach (string Element in Files)
            {
                // Each subfolder recurses into a same-named folder under Dst. Files overwrite any
                // existing copy because the overwrite flag is true.
                if (Directory.Exists(Element)) copyDirectory(Element, Dst + Path.GetFileName(Element));
                else File.Copy(Element, Dst + Path.GetFileName(Element), true);
            }
        }
    }
}
