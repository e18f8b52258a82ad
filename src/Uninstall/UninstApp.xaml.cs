namespace Installer
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Xml.Linq;
    using System.Globalization;
    using System.Threading;
    using InstallerUtil;

    /// <summary>
    /// Interaction logic for InstApp.xaml
    /// </summary>
    public partial class UninstApp : Application
    {
        /// <summary>
        /// Whether the startup completed and the user confirmed the uninstall.
        /// </summary>
        public bool StartupOK;

        /// <summary>
        /// Startup of the Application.
        /// </summary>
        /// <param name="sender">source of the call</param>
        /// <param name="e">arguments to the call</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The config files are looked up beside the executable, not in the working directory.
            string mainDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);       // get the executing path of the program
            // The uninstall page later copies MainPath into the globalSetupPath attribute.
            Properties["MainPath"] = mainDir;                                                       // set the mainpath for the whole application

            string xmlConfigFileName = mainDir + "\\setup.xml";
            XElement configXml = this.ReadConfigxml(xmlConfigFileName);
            if (configXml == null)
            {
                // This method does not shut the application down, so StartupOK is the only signal
                // that startup failed.
                MessageBox.Show(LocalizationString.GetGeneralString("CannotFindConfigXml", xmlConfigFileName));
                this.StartupOK = false;
                return;
            }

            Properties["ConfigXml"] = configXml;
            XElement configLogOption = configXml.Element("LogOption");

            // replace the log name for the Pannel UI log
            configLogOption.Element("LogFileTemplate").SetValue(configLogOption.Element("LogFileTemplate").Value.Replace("InstLog", "UninstLog"));
            GlobalLog.SetLogOptionBySetupXml(configLogOption);

            string xmlGlobalFileName = Path.Combine(mainDir, "InstallInfo.xml");
            XElement xmlInstallerInformation = this.ReadConfigxml(xmlGlobalFileName);
            if (xmlInstallerInformation == null)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("CannotFindConfigXml", xmlGlobalFileName));
                this.StartupOK = false;
                return;
            }

            GlobalPropertyStore globalInformation = new GlobalPropertyStore(xmlInstallerInformation.Element("InstallGlobal"), true);
            Properties["GlobalXml"] = globalInformation.GlobalElement;
            GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Info, "Global is set.", globalInformation.GlobalElement);
            // The culture is set before the first resource strings are read, so the confirmation
            // dialog uses the configured language.
            this.SetLanguage(globalInformation);

            // get install app name in args[0]. Caution: args[0] is this command line: IONEEM
            string uninstallApplicationName;
            // e.Args does not include the executable name, so Args[0] is the first real argument.
            if (e.Args.Count() > 0)
            {
                uninstallApplicationName = e.Args[0];
            }
            else
            {
                GlobalLog.Log(this, InstallerUtil.GlobalLog.LogLevel.Warning, "Uninstall is called, but it is called with less than 1 Arg. The Args are supposed to be Args[0] = IONEEM", null);
                uninstallApplicationName = LocalizationString.GetGeneralString("this_application");   // set it to "This Application" or equivalent
            }

            string uninstallProductString = UninstResourcesCustom.ResourceUninst.ResourceManager.GetString("UninstallProduct");
            // A custom string takes precedence; the standard one is used when the custom one is
            // missing or empty.
            if (string.IsNullOrEmpty(uninstallProductString))
            {
                uninstallProductString = UninstResources.ResourceUninst.ResourceManager.GetString("UninstallProduct");
            }

            if (MessageBox.Show(string.Format(UninstResources.ResourceUninst.ResourceManager.GetString("ConfirmUninstall"), uninstallApplicationName), uninstallProductString, System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
            {
                this.StartupOK = false;
                return;
            }

            this.StartupOK = true;
        }

        /// <summary>Set the language of the configure process by GlobalPropertyStore</summary>
        /// <param name="global">it contains the system language.</param>
        private void SetLanguage(GlobalPropertyStore global)
        {
            // If the language is null or empty, the system culture is kept. An unknown culture
            // name makes the CultureInfo constructor throw.
            if (null != global && !string.IsNullOrEmpty(global.GlobalApplicationLanguage))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(global.GlobalApplicationLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(global.GlobalApplicationLanguage);
            }
        }

        /// <summary>set the Uninstaller information from a file with the given name</summary>
        /// <param name="xmlConfigFileName">the file name to read entries from</param>
        /// <returns>Setup Image Xml element.</returns>
        private XElement ReadConfigxml(string xmlConfigFileName)
        {
            try
            {
                // A missing file and malformed XML both end up as null, and the caller reports
                // them.
                return XElement.Load(xmlConfigFileName);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Uninstall encountered an exception loading file {0}", xmlConfigFileName);
                return null;
            }
        }
    }
}
