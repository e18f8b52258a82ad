using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// The custom actions' setup messages, handed on to the install log's entry for them.
    /// </summary>
    public static class SetupLog
    {
        public static void Write(string msg)
        {
            GlobalLog.LegacySetupLog(msg, false);
        }

        public static void Write(string msg, bool error)
        {
            GlobalLog.LegacySetupLog(msg, error);
        }
    }
}
