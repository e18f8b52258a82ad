/*
 * Manages local Windows accounts on the machine running the code through
 * System.DirectoryServices.AccountManagement. IsRequired tells callers whether to call Create.
 * Create makes the account from a WindowsLoginConfiguration when no account with that name exists,
 * then adds it to the configured group. Each operation opens its own machine PrincipalContext and
 * disposes it.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Security.Configuration
{
    public static class WindowsAccount
    {
        /// <summary>
        /// Returns a new context on each read; the caller owns it and disposes it.
        /// </summary>
        private static PrincipalContext MachinePrincipalContext
        {
            get
            {
                return new PrincipalContext(ContextType.Machine);
            }
        }
        /// <summary>
        /// Returns true only when the configuration's type is Windows.
        /// </summary>
        public static bool IsRequired(WindowsLoginConfiguration loginConfiguration)
        {
            if (loginConfiguration == null)
            {
                throw new System.ArgumentNullException("loginConfiguration");
            }

            if (loginConfiguration.AuthenticationType == DatabaseAuthenticationType.Windows)
            {
                return true;
            }

            return false;
        }

        public static void Create(WindowsLoginConfiguration loginConfiguration)
        {
            if (loginConfiguration == null)
            {
                throw new System.ArgumentNullException("loginConfiguration");
            }

            using (PrincipalContext principalContext = MachinePrincipalContext)
            {
                // When an account with this identity already exists, nothing changes, and its
                // password and group membership stay as they are.
                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, loginConfiguration.Name);

                if (userPrincipal == null)
                {
                    using (UserPrincipal newUser = new UserPrincipal(principalContext))
                    {
                        newUser.SetPassword(loginConfiguration.Phrase);
                        newUser.DisplayName = loginConfiguration.Name;
                        newUser.Name = loginConfiguration.Name;
                        newUser.Description = loginConfiguration.Name;
                        newUser.UserCannotChangePassword = true;
                        newUser.PasswordNeverExpires = true;
                        newUser.Save();
                    }

                    // Runs after Save and outside the using block, so AddUserToGroup can find the
                    // new account by name in a fresh context.
                    AddUserToGroup(loginConfiguration.Name, loginConfiguration.Group);
                }
            }
        }

        private static void AddUserToGroup(string userName, string group)
        {
            using (PrincipalContext principalContext = MachinePrincipalContext)
            using (UserPrincipal user = UserPrincipal.FindByIdentity(principalContext, userName))
            using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, group))
            {
                // Membership is added through the underlying directory objects: the group's Add
                // method takes the user's directory path, and CommitChanges writes the change.
                DirectoryEntry directoryUser = (DirectoryEntry)user.GetUnderlyingObject();
                DirectoryEntry directoryGroup = (DirectoryEntry)groupPrincipal.GetUnderlyingObject();

                directoryGroup.Invoke("Add", new object[] { directoryUser.Path.ToString() });
                directoryGroup.CommitChanges();
            }
        }
    }
}
