//-------------------------------------------------------------------------------------------------
// <summary>
//    The wizard's buttons: Finish closes the wizard, Cancel asks the shown page first.
// </summary>
//-------------------------------------------------------------------------------------------------
namespace Installer
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UninstallButtonPanel.xaml
    /// </summary>
    public partial class UninstallButtonPanel : Page, IPageInFrame
    {
        /// <summary>Initializes a new instance of the UninstallButtonPanel class.</summary>
        public UninstallButtonPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>The panel has no back page.</summary>
        /// <returns>Always false.</returns>
        public bool CanExecuteBackPage()
        {
            return false;
        }

        /// <summary>The panel has no next page.</summary>
        /// <returns>Always false.</returns>
        public bool CanExecuteNextPage()
        {
            return false;
        }

        /// <summary>The panel itself never holds a cancel back.</summary>
        /// <returns>Always true.</returns>
        public bool CanCancel()
        {
            return true;
        }

        /// <summary>Closes the wizard.</summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for Click event.</param>
        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>Closes the wizard when the shown page allows it; a running page stops its requests first.</summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for Click event.</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IPageInFrame page = ((UninstWindow1)Application.Current.MainWindow).PageFrame.Content as IPageInFrame;
            if (page == null || page.CanCancel())
            {
                Window.GetWindow(this).Close();
            }
        }
    }
}
