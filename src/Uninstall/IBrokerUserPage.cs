//-------------------------------------------------------------------------------------------------
// <summary>
//    A page whose requests a BrokerUser runs: the broker reports to it and asks it through this
//    interface.
// </summary>
//-------------------------------------------------------------------------------------------------

namespace Installer
{
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Installer.InstallerUtil;

    /// <summary>
    /// Interface between a page and the broker that runs its requests.
    /// </summary>
    public interface IBrokerUserPage
    {
        /// <summary>Takes the result of one request.</summary>
        /// <param name="requestResult">The request's result.</param>
        void SetPassedMode(RequestResult requestResult);

        /// <summary>Whether the page's requests passed.</summary>
        /// <returns>Whether the page's requests passed.</returns>
        bool GetPassedMode();

        /// <summary>All requests have run.</summary>
        void NotifyAllReqExecCompleted();

        /// <summary>The broker has started to run requests.</summary>
        void NotifyBrokerRequestStarted();

        /// <summary>The dispatcher of the page's thread.</summary>
        /// <returns>The page's dispatcher.</returns>
        Dispatcher GetDispatcher();

        /// <summary>Asks the page for information and waits for it.</summary>
        /// <param name="xQueryRequest">What is asked.</param>
        /// <param name="xQueryInformation">Input information.</param>
        void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation);

        /// <summary>A resource of the page, or null.</summary>
        /// <param name="resourceObject">The resource's key.</param>
        /// <returns>The resource, or null.</returns>
        object GetResource(object resourceObject);
    }
}
