using System.Xml.Linq;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// The install's global values, the attributes of InstallInfo.xml's InstallGlobal element, such
    /// as globalApplicationLanguage; the uninstall page adds globalAction and globalSetupPath.
    /// </summary>
    public class GlobalPropertyStore
    {
        /// <summary>
        /// With copyElement the store keeps its own copy of the element, so later changes to the
        /// loaded file's tree do not reach it.
        /// </summary>
        public GlobalPropertyStore(XElement globalElement, bool copyElement)
        {
            GlobalElement = copyElement && globalElement != null ? new XElement(globalElement) : globalElement;
        }

        public XElement GlobalElement { get; private set; }

        /// <summary>
        /// The culture name of the install's language, such as "de-DE", or null when none is given.
        /// </summary>
        public string GlobalApplicationLanguage
        {
            get { return GlobalElement == null ? null : (string)GlobalElement.Attribute("globalApplicationLanguage"); }
        }
    }
}
