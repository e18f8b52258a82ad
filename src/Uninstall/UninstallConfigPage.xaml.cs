//-------------------------------------------------------------------------------------------------
// <summary>
//    The class behind the xaml of the first page of the uninstall process, where user can cancel.
// </summary>
//-------------------------------------------------------------------------------------------------
namespace Installer
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml.Linq;
    using Installer.InstallerUtil;

    /// <summary>
    /// Interaction logic for UninstallConfigPage.xaml
    /// </summary>
    public partial class UninstallConfigPage : Page, IPageInFrame, IBrokerUserPage
    {
        /// <summary>The page element in the configuration file.</summary>
        private XElement xmlPageConfig = null;

        /// <summary>The brokerUser for running requests.</summary>
        private BrokerUser brokerUser = null;

        /// <summary>The page passed mode of whether configuration is succeeded.</summary>
        private PassedMode passedMode = PassedMode.NotSet;

        /// <summary>Record whether we are doing config work.</summary>
        private bool m_isChecking = false;

        /// <summary>Gets or sets a value indicating whether we are doing config work.</summary>
        private bool isChecking
        {
            get
            {
                return this.m_isChecking;
            }

            set
            {
                // Returning early on an unchanged value keeps the panels and the Finish button
                // from being reset again.
                if (this.m_isChecking == value)
                {
                    return;
                }

                this.m_isChecking = value;
                if (this.m_isChecking)
                {
                    // Starting a run, including a retry, hides both result panels so an earlier
                    // pass or fail result is not shown while steps run.
                    this.CheckPassStack.Visibility = System.Windows.Visibility.Hidden;
                    this.CheckFailStack.Visibility = System.Windows.Visibility.Hidden;
                }

                // This assumes the main window is UninstWindow1 and its button frame hosts an
                // UninstallButtonPanel; otherwise the cast throws.
                UninstallButtonPanel buttonFrameContent = (UninstallButtonPanel)((UninstWindow1)Application.Current.MainWindow).ButtonFrame.Content;
                if (this.m_isChecking)
                {
                    // Finish stays disabled for the whole run and is re-enabled only when
                    // isChecking goes back to false.
                    buttonFrameContent.FinishButton.IsEnabled = false;
                    return;
                }

                buttonFrameContent.FinishButton.IsEnabled = true;
            }
        }

        /// <summary>Define how to judge whether the configuration has finished successfully. </summary>
        private enum PassedMode
        { 
            /// <summary>Not set.</summary>
            NotSet,
            
            /// <summary>Successfully configed.</summary>
            Success,

            /// <summary>Fail to cofig.</summary>
            Fail,

            /// <summary>Success but with warning.</summary>
            Warning
        }

    /// <summary>Name of this page.</summary>
        private string pageName = "UninstallPage";

        /// <summary>Initializes a new instance of the UninstallConfigPage class.</summary>
        public UninstallConfigPage()
        {
            // Page_Initialized can be raised from inside InitializeComponent, so it may already
            // have created brokerUser; the guard keeps a single instance.
            this.InitializeComponent();
            if (this.brokerUser == null)
            {
                this.brokerUser = new BrokerUser(this, this.RequestListView, this.ProgressInfoText, UninstResources.ResourceUninst.ResourceManager, UninstResourcesCustom.ResourceUninst.ResourceManager);
            }

            // Cancel all selection event in this frame
            this.RequestListView.SelectionChanged += (obj, e) =>
            {
                // The clear is queued rather than run inside the handler, so the selection change
                // finishes first and is then undone. This keeps rows display-only. The UnselectAll
                // call raises SelectionChanged again, which only queues another clear.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => this.RequestListView.UnselectAll())); 
            };
        }

        /// <summary>Runs when this page is first initialized.</summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for an event with no data.</param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            // get the xml corresponding to this page
            this.xmlPageConfig = ((UninstWindow1)Application.Current.MainWindow).PageConfig(this.pageName);
            // Success is recorded only from NotSet, so a new run must start from NotSet.
            this.passedMode = PassedMode.NotSet;
            if (this.brokerUser == null)
            {
                this.brokerUser = new BrokerUser(this, this.RequestListView, this.ProgressInfoText, UninstResources.ResourceUninst.ResourceManager, UninstResourcesCustom.ResourceUninst.ResourceManager);
            }

            // Preset request list and check whether there are requests pending execution.
            XElement requestListXml = this.GetPresetRequestListParm();
            Installer.InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Info, "BrokerElemenet: {0}", requestListXml);
            // The request list has to be preset before RunBroker is called.
            this.brokerUser.PresetRequestList(requestListXml);

            // Start broker
            if (this.brokerUser.RunBroker())
            {
                // The page state changes only if RunBroker returns true; if it returns false, the
                // Finish button and panels stay as they were.
                this.isChecking = true;
                this.CheckPassStack.Visibility = System.Windows.Visibility.Hidden;
                // The list is taller while steps run, 380 against 295, and shrinks at completion
                // to make room for the result panel.
                this.RequestListView.Height = 380;
            }
        }

        /// <summary>Get the Pannel Page xml element, and construct the Request XCmd Element that Broker is able to read.</summary>
        /// <returns> RequestList XCmd Element. </returns>
        private System.Xml.Linq.XElement GetPresetRequestListParm()
        {
            // Construct request list xml
            XElement elementConfig = Application.Current.Properties["GlobalXml"] as XElement;
            // This writes into the shared GlobalXml element, which startup must already have
            // stored. Each call writes the same two attributes, so a retry leaves it unchanged.
            elementConfig.SetAttributeValue("globalAction", "Uninstall");
            elementConfig.SetAttributeValue("globalSetupPath", Application.Current.Properties["MainPath"]);
            return BrokerRequestFactory.ReadPresetRequestList(elementConfig, this.xmlPageConfig);
        }

        /// <summary>When user try install again. </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for Click event.</param>
        private void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            // Preset request list and check whether there are requests pending execution.
            if (this.brokerUser == null)
            {
                this.brokerUser = new BrokerUser(this, this.RequestListView, this.ProgressInfoText, UninstResources.ResourceUninst.ResourceManager, UninstResourcesCustom.ResourceUninst.ResourceManager);
            }

            // Success is recorded only from NotSet, so the new run starts from NotSet.
            this.passedMode = PassedMode.NotSet;
            XElement requestListXml = this.GetPresetRequestListParm();
            this.brokerUser.PresetRequestList(requestListXml);

            // Start broker
            if (this.brokerUser.RunBroker())
            {
                this.isChecking = true;
                this.CheckPassStack.Visibility = System.Windows.Visibility.Hidden;
                this.RequestListView.Height = 380;
            }
        }

        /// <summary>Set the passed mode of this page.</summary>
        /// <param name="requestResult">The Request Result that transfer this message.</param>
        public void SetPassedMode(RequestResult requestResult)
        {
            // If request result is null
            if (requestResult == null)
            {
                return;
            }

            // Deal with situations based on request result type
            switch (requestResult.Result)
            {
                case RequestResultState.Success:
                    if (this.passedMode == PassedMode.NotSet)
                    {
                        this.passedMode = PassedMode.Success;
                    }

                    break;
                 case RequestResultState.Failure:
                    InstallerUtil.GlobalLog.Log(
                        this,
                        InstallerUtil.GlobalLog.LogLevel.Error,
                        "In Config Page request fail. Attached xArg.",
                        requestResult.RequestElement);
                    this.passedMode = PassedMode.Fail;
                    break;

                case RequestResultState.Warning:
                    if (this.passedMode == PassedMode.Fail)
                    {
                        break;
                    }
                    
                    this.passedMode = PassedMode.Warning;
                    break;
            }
        }

        /// <summary>Return whether the policy is fully inforced. </summary>
        /// <returns> Whether the policy is fully inforced. </returns>
        public bool GetPassedMode()
        {
            // A warning still counts as a pass. NotSet, which means no result was reported, counts
            // as a failure.
            if (this.passedMode == PassedMode.Success || this.passedMode == PassedMode.Warning)
            {
                return true;
            }

            return false;
        }

        /// <summary>Framework Notification that all request are completed.</summary>
        public void NotifyAllReqExecCompleted()
        {
            // Notify button panel that config work is success
            this.isChecking = false;

            this.CheckPassStack.Visibility = System.Windows.Visibility.Visible;
            this.RequestListView.Height = 295;
            if (this.GetPassedMode())
            {
                this.CheckPassStack.Visibility = System.Windows.Visibility.Visible;
                this.CheckFailStack.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                this.CheckFailStack.Visibility = System.Windows.Visibility.Visible;
                this.CheckPassStack.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>Notify that broker start to run requests.</summary>
        public void NotifyBrokerRequestStarted()
        {
        }

        /// <summary>Other pages do not BeginInvoke and need this Dispatcher. </summary>
        /// <returns>The Dispatcher of the page.</returns>
        public System.Windows.Threading.Dispatcher GetDispatcher()
        {
            return this.Dispatcher;
        }

        /// <summary>Query caller to get information.</summary>
        /// <param name="xQueryRequest"> QueryRequest type. </param>
        /// <param name="xQueryInformation"> Input information. </param>
        public void QueryAndWait(QueryRequest xQueryRequest, System.Xml.Linq.XElement xQueryInformation)
        {
        }

        /// <summary>Runs when this page is loaded, either for the first time or after being navigated to after initialized..</summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">Event args for Click event.</param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>Set whether the back-button can be triggered.</summary>
        /// <returns>Whether the back-button can be triggered.</returns>
        public bool CanExecuteBackPage()
        {
            // Going back is never allowed from this page.
            return false;
        }

        /// <summary>Set whether the next-button can be triggered.</summary>
        /// <returns>Whether the next-button can be triggered.</returns>
        public bool CanExecuteNextPage()
        {
            if (this.isChecking)
            {
                return false;
            }

            return true;
        }

        /// <summary>Set whether the cancel-button can be triggered.</summary>
        /// <returns>Whether the cancel-button can be triggered</returns>
        public bool CanCancel()
        {
            // Cancel pressed during a run only asks the broker to stop. It returns false so the
            // page stays up until the run reports completion.
            if (this.isChecking)
            {
                this.brokerUser.CancelBroker();
                return false;
            }

            return true;
        }

        /// <summary>Get resource. </summary>
        /// <param name="resourceObject">The objectname of the resource needed</param>
        /// <returns>Return found resource as object.</returns>
        public object GetResource(object resourceObject)
        {
            // FindResource throws when the key is missing. Any failure here becomes null, so
            // callers must handle null.
            object returnValue = null;
            try
            {
                returnValue = this.FindResource(resourceObject);
            }
            catch
            {
            }

            return returnValue;
        }
    }
}
