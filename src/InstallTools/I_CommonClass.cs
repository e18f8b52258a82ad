/*
 * Declares members for updating a web config file from customer, company and virtual-root values,
 * URL-encoding text, looking up named strings by group, and choosing a culture by language ID.
 */
using System.Resources;
using System.Web;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    public interface I_CommonClass
    {
        bool UpdateWebConfig(string FileName, string custName, string companyName, string virtualRoot);
        string UrlEncodeString(string str);
        string GetGeneralString(string strName);
        string GetLogString(string strName);
        string GetLogString(string strName, params object[] Args);
        string GetISDialogString(string strName);
        string GetInstallerSetupLogString(string strName);
        void SetCultureInfoID(int langID);
    }
}
