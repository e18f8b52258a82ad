/*
 * Builds and creates a login from plain text settings. Comma-separated database, role and server
 * role lists become RoleMembership entries. These go with the name, phrase and type text into
 * LoginConfigurationFactory. ProductLoginFactory then picks the login class, and Create runs it.
 */
using System;
using System.Linq;

namespace Security.Configuration
{
    public class ProductLoginHelper
    {
        private const char DELIMITER = ',';

        public void CreateProductLoginWithServerRoles(string connectionString, 
                                                      string name,  
                                                      string phrase,  
                                                      string databaseAuthenticationType,  
                                                      string databases,  
                                                      string roles,  
                                                      string serverRoles)
        {
            var roleMemberships = CreateRoleMemberships(databases, roles, serverRoles);

            var loginConfiguration = LoginConfigurationFactory.Create(databaseAuthenticationType, name, phrase, roleMemberships);

            IProductLogin productLogin = ProductLoginFactory.Create(connectionString, loginConfiguration);

            productLogin.Create();
        }

        public void CreateProductLogin(string connectionString, 
                                       string name, 
                                       string phrase, 
                                       string databaseAuthenticationType, 
                                       string databases, 
                                       string roles)
        {
            CreateProductLoginWithServerRoles(connectionString, name, phrase, databaseAuthenticationType, databases, roles, null);
        }


        /// <summary>
        /// Database memberships come first, so database users are created and granted their roles
        /// before any server role is added.
        /// </summary>
        private static RoleMembership[] CreateRoleMemberships(string databasesText, string rolesText, string serverRolesText)
        {
            var databaseRoleMemberships = CreateDatabaseRoleMemberships(databasesText, rolesText);
            var serverRoleMemberships = CreateServerRoleMemberships(serverRolesText);

            return databaseRoleMemberships.Concat(serverRoleMemberships).ToArray();
        }

        /// <summary>
        /// Null or empty text gives no memberships. Otherwise each comma-separated name becomes a
        /// server role entry with a null database; for example, "a,b" gives two entries.
        /// </summary>
        private static RoleMembership[] CreateServerRoleMemberships(string serverRolesText)
        {
            return string.IsNullOrEmpty(serverRolesText)  ?
                   new string[] { }.Select(serverRole => new RoleMembership(serverRole, null)).ToArray() :
                   serverRolesText.Split(DELIMITER).Select(serverRole => new RoleMembership(serverRole, null)).ToArray();
        }

        /// <summary>
        /// The database list is required; null or empty text throws ArgumentNullException.
        /// </summary>
        private static RoleMembership[] CreateDatabaseRoleMemberships(string databasesText, string rolesText)
        {
            if (string.IsNullOrEmpty(databasesText))
            {
                throw new ArgumentNullException("databasesText");
            }

            var databases = databasesText.Split(DELIMITER);
            var roles = string.IsNullOrEmpty(rolesText) ?
                        new string[databases.Length] :
                        rolesText.Split(DELIMITER);

            // Pairs every database with every role. Example: databases "A,B" and roles "r1,r2"
            // give (A,r1), (A,r2), (B,r1), (B,r2). Split does not trim, so "A, B" yields a
            // database named " B".
            return databases.SelectMany(database => roles, (database, roleName) => new RoleMembership(roleName, database)).ToArray();
        }
    }
}
