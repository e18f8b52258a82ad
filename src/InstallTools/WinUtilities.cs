using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Windows helpers of the custom actions: programs, IIS virtual directories, local users,
    /// folders and their access rights.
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

        /// <summary>
        /// Turns on script and execute access of the virtual directory of that name under the
        /// Default Web Site's root. Returns an empty string, or the error's text.
        /// </summary>
        public string SetExecutePermissions(string virtualDirectory)
        {
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry("IIS://localhost/W3SVC/1/Root/" + virtualDirectory))
                {
                    entry.Properties["AccessScript"][0] = true;
                    entry.Properties["AccessExecute"][0] = true;
                    entry.CommitChanges();
                }
                return String.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "SetExecutePermissions could not change {0}", virtualDirectory);
                return ex.Message;
            }
        }

        /// <summary>
        /// Creates the local user, whose password expires only when passwordExpires is true. A user
        /// that exists is left as it is. Returns false when the user could not be created.
        /// </summary>
        public bool CreateWindowsUser(string userName, string password, bool passwordExpires)
        {
            const int ADS_UF_DONT_EXPIRE_PASSWD = 0x10000;
            try
            {
                using (DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
                {
                    if (machine.Children.Cast<DirectoryEntry>().Any(entry => String.Compare(entry.Name, userName, true) == 0))
                    {
                        return true;
                    }

                    using (DirectoryEntry user = machine.Children.Add(userName, "user"))
                    {
                        user.Invoke("SetPassword", password);
                        user.Properties["UserFlags"].Value = passwordExpires ? 0 : ADS_UF_DONT_EXPIRE_PASSWD;
                        user.CommitChanges();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "CreateWindowsUser could not create {0}", userName);
                return false;
            }
        }

        public string assignFullFolderControl(string userName, string folderPath)
        {
            return GrantFolderAccess(userName, folderPath, FileSystemRights.FullControl);
        }

        public string AssignReadWriteFolderControl(string userName, string folderPath)
        {
            return GrantFolderAccess(userName, folderPath, FileSystemRights.Read | FileSystemRights.Write);
        }

        /// <summary>
        /// Copies the folder's files and subfolders; existing files are replaced only when
        /// overwrite is "1" or "true". Returns false when a copy fails.
        /// </summary>
        public bool CopyFilesRecursively(string sourceFolder, string targetFolder, string overwrite)
        {
            try
            {
                bool replace = overwrite == "1" || String.Compare(overwrite, "true", true) == 0;
                Directory.CreateDirectory(targetFolder);
                foreach (string file in Directory.GetFiles(sourceFolder))
                {
                    string target = Path.Combine(targetFolder, Path.GetFileName(file));
                    if (replace || !File.Exists(target))
                    {
                        File.Copy(file, target, true);
                    }
                }
                foreach (string folder in Directory.GetDirectories(sourceFolder))
                {
                    if (!CopyFilesRecursively(folder, Path.Combine(targetFolder, Path.GetFileName(folder)), overwrite))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "CopyFilesRecursively could not copy {0} to {1}", sourceFolder, targetFolder);
                return false;
            }
        }

        /// <summary>
        /// Whether a server name, with or without an instance part, names this machine: ".",
        /// "(local)", "localhost" or the machine's name.
        /// </summary>
        public bool IsLocal(string serverName)
        {
            string host = (serverName ?? String.Empty).Split('\\')[0];
            return host == "." || String.Compare(host, "(local)", true) == 0 || String.Compare(host, "localhost", true) == 0 ||
                   String.Compare(host, Environment.MachineName, true) == 0;
        }

        /// <summary>
        /// Grants the user the rights on the folder, its subfolders and files. Returns an empty
        /// string, or the error's text.
        /// </summary>
        private static string GrantFolderAccess(string userName, string folderPath, FileSystemRights rights)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(folderPath);
                DirectorySecurity security = folder.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(userName, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                PropagationFlags.None, AccessControlType.Allow));
                folder.SetAccessControl(security);
                return String.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Could not grant {0} access to {1}", userName, folderPath);
                return ex.Message;
            }
        }
    }
}
