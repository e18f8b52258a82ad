//------------------------------------------------------------------
// <summary>
//    Define request related states, including status, type and reslt.
// </summary>
//------------------------------------------------------------------
     
namespace Installer
{
    /// <summary>
    /// Record execution status of a session(or process) or request(or task) to a state. This would be helpful
    /// for parcipants to know what stage the session or request is in.
    /// </summary>
    public enum RequestStatus
    { 
        /// <summary> In a waiting queue. </summary>
        Pending,

        /// <summary> In process. </summary>
        Running,

        /// <summary> In the process of being cancelled, that might take a while and need some thread to wait on. </summary>
        Canceling,

        /// <summary> Having been cancelled and stopped. </summary>
        Canceled,

        /// <summary> Process completed </summary>
        Completed,

        /// <summary> Process completed with a warning. </summary>
        Warning,

        /// <summary> Process failed. </summary>
        Failed,

        /// <summary> Skip the request. </summary>
        Skip
    }
 }
