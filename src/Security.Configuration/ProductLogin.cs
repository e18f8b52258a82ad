/*
 * Wraps an IDatabaseLogin with its configuration and creates the login by delegating to it. By
 * default the database login is a SqlDatabaseLogin. WindowsProductLogin overrides Create to set up
 * a Windows account first.
 */
using System;

namespace Security.Configuration
{
    public class ProductLogin : IProductLogin
    {
        /// <summary>
        /// All three arguments are required; the connection string is only checked for presence and
        /// is not opened here.
        /// </summary>
        public ProductLogin(string connectionString, ILoginConfiguration loginConfiguration, IDatabaseLogin databaseLogin)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            if (loginConfiguration == null)
            {
                throw new ArgumentNullException("loginConfiguration");
            }

            if (databaseLogin == null)
            {
                throw new ArgumentNullException("databaseLogin");
            }

            DatabaseLogin = databaseLogin;
            LoginConfiguration = loginConfiguration;
        }

        /// <summary>
        /// The SqlDatabaseLogin is built before the chained checks run, so a null configuration is
        /// rejected by DatabaseLoginBase with the same exception.
        /// </summary>
        public ProductLogin(string connectionString, ILoginConfiguration loginConfiguration) :
            this(connectionString, loginConfiguration, new SqlDatabaseLogin(connectionString, loginConfiguration))
        {
        }

        public IDatabaseLogin DatabaseLogin { get; private set; }

        public ILoginConfiguration LoginConfiguration { get; private set; }

        public virtual void Create()
        {
            DatabaseLogin.Create();
        }
    }
}
