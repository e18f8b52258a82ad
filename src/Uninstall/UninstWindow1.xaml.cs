//-------------------------------------------------------------------------------------------------
// <summary>
//    The wizard's window: a page frame with the uninstall page and a frame with the button panel.
// </summary>
//-------------------------------------------------------------------------------------------------
namespace Installer
{
    using System.Windows;
    using System.Windows.Navigation;
    using System.Xml.Linq;

    /// <summary>
    /// Interaction logic for UninstWindow1.xaml
    /// </summary>
    public partial class UninstWindow1 : Window
    {
        /// <summary>Initializes a new instance of the UninstWindow1 class.</summary>
        public UninstWindow1()
        {
            // Startup failed or the uninstall was not confirmed: the wizard ends here.
            if (!((UninstApp)Application.Current).StartupOK)
            {
                Application.Current.Shutdown();
                return;
            }

            this.InitializeComponent();

            // The uninstall page uses the button panel as soon as it starts its requests, so it is
            // shown once the panel is.
            this.ButtonFrame.Navigated += this.ButtonFrame_Navigated;
            this.ButtonFrame.Navigate(new UninstallButtonPanel());
        }

        /// <summary>The page's element of setup.xml.</summary>
        /// <param name="pageName">The page's name, such as UninstallPage.</param>
        /// <returns>The element, or null.</returns>
        public XElement PageConfig(string pageName)
        {
            XElement configXml = Application.Current.Properties["ConfigXml"] as XElement;
            return configXml == null ? null : configXml.Element(pageName);
        }

        /// <summary>Shows the uninstall page once the button panel is shown.</summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for the navigation.</param>
        private void ButtonFrame_Navigated(object sender, NavigationEventArgs e)
        {
            this.ButtonFrame.Navigated -= this.ButtonFrame_Navigated;
            this.PageFrame.Navigate(new UninstallConfigPage());
        }
    }
}
