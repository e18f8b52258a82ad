/*
 * Wraps an SMO Server for database, login, user and role steps. SetConnectionString must run
 * first, because every other method goes through the server field it sets. Methods that change
 * things pass their work to Run, which turns any exception into a logged message text, including a
 * missing database reported by GetDatabase. DatabaseExists and LoginExists don't use Run, so their
 * errors reach the caller.
 */
using System;
using System.Data.SqlClient;
using Installer.InstallerUtil;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Installer.InstallTools
{
    /// <summary>
    /// The SQL Server steps of the Reporting Services configuration, over SMO as
    /// Security.Configuration uses it. The string methods return an empty string on success, else
    /// the error text.
    /// </summary>
    public class ConfigureSQL
    {
        /// <summary>
        /// Null until SetConnectionString runs; each call there replaces it and redirects all later
        /// calls.
        /// </summary>
        private Server server;

        public void SetConnectionString(string connectionString)
        {
            server = new Server(new ServerConnection(new SqlConnection(connectionString)));
        }

        public bool DatabaseExists(string databaseName)
        {
            return server.Databases.Contains(databaseName);
        }

        public bool LoginExists(string loginName)
        {
            return server.Logins.Contains(loginName);
        }

        /// <summary>
        /// Runs the script's batches in the database; true when they ran.
        /// </summary>
        public bool RunQuery(string script, string databaseName)
        {
            // Does the same work as executeNonQuery, with the error text reduced to false.
            return Run(delegate { GetDatabase(databaseName).ExecuteNonQuery(script); }) == String.Empty;
        }

        public string executeNonQuery(string sql, string databaseName)
        {
            return Run(delegate { GetDatabase(databaseName).ExecuteNonQuery(sql); });
        }

        public string DeleteDatabase(string databaseName)
        {
            return Run(delegate { GetDatabase(databaseName).Drop(); });
        }

        /// <summary>
        /// There is no existence check: creating a login that exists fails and returns the server's
        /// message, so LoginExists can be asked first.
        /// </summary>
        public string AddLogin2005(string defaultDatabase, string loginName, string password)
        {
            return Run(delegate
            {
                Login login = new Login(server, loginName);
                login.LoginType = LoginType.SqlLogin;
                login.DefaultDatabase = defaultDatabase;
                login.Create(password, LoginCreateOptions.None);
            });
        }

        /// <summary>
        /// A database user for the login of the same name, unless the database has the user.
        /// </summary>
        public string CreateUser2005(string userName, string databaseName)
        {
            return Run(delegate
            {
                Database database = GetDatabase(databaseName);
                // Skipping an existing user lets the step be repeated; a repeat returns an empty
                // string.
                if (!database.Users.Contains(userName))
                {
                    User user = new User(database, userName);
                    // Ties the user to the login of the same name, which must exist for Create to
                    // succeed.
                    user.Login = userName;
                    user.Create();
                }
            });
        }

        public string AddOwnerRole(string userName, string databaseName)
        {
            return Run(delegate { new DatabaseRole(GetDatabase(databaseName), "db_owner").AddMember(userName); });
        }

        private Database GetDatabase(string databaseName)
        {
            Database database = server.Databases[databaseName];
            if (database == null)
            {
                throw new InvalidOperationException(String.Format("Database '{0}' does not exist.", databaseName));
            }
            return database;
        }

        /// <summary>
        /// Keeps one level of inner message: an outer "A" wrapping "B" returns "A B", and with no
        /// inner exception only "A" is returned.
        /// </summary>
        private static string Run(Action action)
        {
            try
            {
                action();
                return String.Empty;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ConfigureSQL encountered a problem.");
                return ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
            }
        }
    }
}
