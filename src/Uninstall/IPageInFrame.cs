//-------------------------------------------------------------------------------------------------
// <summary>
//    This interface need to be realized by the install frame's navigation page and the button panel.
//    This interface allow the install(uninstall) process to have control of the process and button.
//    For example, if this page go well, the process can move to the next page.
// </summary>
//-------------------------------------------------------------------------------------------------

namespace Installer
{
    /// <summary>
    /// Interface that facilitates  message passing between the UI layer and the installation logic.
    /// Every page must implement this interface.
    /// </summary>
    public interface IPageInFrame
    {
        /// <summary>
        /// Set whether the back-button can be triggered.
        /// </summary>
        /// <returns>Whether the back-button can be triggered.</returns>
        bool CanExecuteBackPage();

        /// <summary>
        /// Set whether the next-button can be triggered.
        /// </summary>
        /// <returns>Whether the next-button can be triggered.</returns>
        bool CanExecuteNextPage();

        /// <summary>
        /// Set whether the cancel-button can be triggered.
        /// </summary>
        /// <returns>Whether the cancel-button can be triggered</returns>
        bool CanCancel();       
    }
}
