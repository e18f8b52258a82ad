using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Web;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// The helpers of I_CommonClass and the shared static ones. The string tables (LogStrings,
    /// GeneralStrings, ISDialogStrings and InstallerSetupLogStrings) are read in the culture that
    /// SetCultureInfoID sets for the whole process.
    /// </summary>
    public class CommonClass : I_CommonClass
    {
        private static readonly ResourceManager LogStrings = Table("LogStrings");
        private static readonly ResourceManager GeneralStrings = Table("GeneralStrings");
        private static readonly ResourceManager ISDialogStrings = Table("ISDialogStrings");
        private static readonly ResourceManager InstallerSetupLogStrings = Table("InstallerSetupLogStrings");
        private static CultureInfo cultureInfo = CultureInfo.CurrentUICulture;

        public static readonly bool osType64bit = Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Trims leading and trailing white space only, so a path such as "C:\Program Files\x" keeps
        /// its inner space. Null stays null.
        /// </summary>
        public static string RemoveWhiteSpace(string str)
        {
            return str == null ? null : str.Trim();
        }

        /// <summary>
        /// The file's text, or null when it cannot be read; the failure is logged.
        /// </summary>
        public static string TryReadFile(string fileName)
        {
            try
            {
                return File.ReadAllText(fileName);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "TryReadFile could not read {0}", fileName);
                return null;
            }
        }

        /// <summary>
        /// Fills the [CustomerName], [CompanyName] and [VirtualRoot] placeholders of the web.config.
        /// </summary>
        public bool UpdateWebConfig(string FileName, string custName, string companyName, string virtualRoot)
        {
            string content = TryReadFile(FileName);
            if (content == null)
            {
                return false;
            }

            try
            {
                content = content.Replace("[CustomerName]", custName).Replace("[CompanyName]", companyName).Replace("[VirtualRoot]", virtualRoot);
                File.WriteAllText(FileName, content);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "UpdateWebConfig could not update {0}", FileName);
                return false;
            }
            return true;
        }

        public string UrlEncodeString(string str)
        {
            return HttpUtility.UrlEncode(str);
        }

        public string GetGeneralString(string strName)
        {
            return GeneralStrings.GetString(strName, cultureInfo);
        }

        public string GetLogString(string strName)
        {
            return LogStrings.GetString(strName, cultureInfo);
        }

        public string GetLogString(string strName, params object[] Args)
        {
            return String.Format(GetLogString(strName), Args);
        }

        public string GetISDialogString(string strName)
        {
            return ISDialogStrings.GetString(strName, cultureInfo);
        }

        public string GetInstallerSetupLogString(string strName)
        {
            return InstallerSetupLogStrings.GetString(strName, cultureInfo);
        }

        public void SetCultureInfoID(int langID)
        {
            cultureInfo = new CultureInfo(langID);
        }

        private static ResourceManager Table(string name)
        {
            return new ResourceManager("Installer.InstallTools." + name, typeof(CommonClass).Assembly);
        }
    }
}
