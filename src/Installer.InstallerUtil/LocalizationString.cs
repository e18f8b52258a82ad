using System;
using System.Resources;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// The installer's general strings (GeneralStrings.resx), in the current UI culture.
    /// </summary>
    public static class LocalizationString
    {
        private static readonly ResourceManager GeneralStrings = new ResourceManager("Installer.InstallerUtil.GeneralStrings", typeof(LocalizationString).Assembly);

        /// <summary>
        /// The string formatted with the arguments; a name the table lacks is returned as it is.
        /// </summary>
        public static string GetGeneralString(string name, params object[] args)
        {
            return String.Format(GeneralStrings.GetString(name) ?? name, args);
        }
    }
}
