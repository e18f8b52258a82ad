using System.Xml.Linq;

namespace Installer.InstallerUtil
{
    public enum RequestResultState
    {
        Success,
        Failure,
        Warning
    }

    /// <summary>
    /// What a page may be asked by the requests it runs.
    /// </summary>
    public enum QueryRequest
    {
    }

    /// <summary>
    /// The outcome of one request, with the request element that ran.
    /// </summary>
    public class RequestResult
    {
        public RequestResult(RequestResultState result, XElement requestElement)
        {
            Result = result;
            RequestElement = requestElement;
        }

        public RequestResultState Result { get; private set; }

        public XElement RequestElement { get; private set; }
    }
}
