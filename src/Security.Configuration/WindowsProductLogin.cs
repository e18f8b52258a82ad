/*
 * Creates a login backed by a local Windows account. The account is created first if needed, then
 * the WindowsDatabaseLogin adds the SQL Server login and its roles.
 */
using System;

namespace Security.Configuration
{
    public class WindowsProductLogin : ProductLogin
    {
        public WindowsProductLogin(string connectionString, ILoginConfiguration loginConfiguration, IDatabaseLogin databaseLogin) :
            base(connectionString, loginConfiguration, databaseLogin)
        {
            if (loginConfiguration == null)
            {
                throw new ArgumentNullException("loginConfiguration");
            }

            // The cast throws InvalidCastException for any configuration that is not a
            // WindowsLoginConfiguration.
            this.WindowsLoginConfiguration = (WindowsLoginConfiguration)loginConfiguration;
        }

        public WindowsProductLogin(string connectionString, ILoginConfiguration loginConfiguration) :
            this(connectionString, loginConfiguration, new WindowsDatabaseLogin(connectionString, loginConfiguration))
        {
        }

        public WindowsLoginConfiguration WindowsLoginConfiguration { get; private set; }

        public override void Create()
        {
            // The account is created before base.Create, so it exists when the SQL Server Windows
            // login for it is made.
            if (WindowsAccount.IsRequired(this.WindowsLoginConfiguration))
            {
                WindowsAccount.Create(this.WindowsLoginConfiguration);
            }

            base.Create();
        }
    }
}
