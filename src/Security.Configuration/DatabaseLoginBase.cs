/*
 * Creates SQL Server logins through SMO and grants them server or database roles. Subclasses
 * supply the name the server knows the login by, the SMO Login object, the login type and Create.
 * The base holds the connection string, name, password phrase and role list copied from an
 * ILoginConfiguration. Both subclasses' Create methods create the login when it is missing and
 * then call AddRoleMembership, which maps the login into each named database and adds it to the
 * listed roles. One SMO Server is opened lazily from the connection string and reused by every
 * step.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Linq;
using System.Data.SqlClient;

namespace Security.Configuration
{
    public abstract class DatabaseLoginBase : IDatabaseLogin
    {
        /// <summary>
        /// Not checked here; it is first used when Server is read.
        /// </summary>
        private readonly string _connectionString;
        private Microsoft.SqlServer.Management.Smo.Server _server;
        private RoleMembership[] _roleMembership;

        /// <summary>
        /// The name the server knows the login by: the plain name for SQL logins, MACHINE\name for
        /// Windows logins. It is used for server role membership and as the login a database user
        /// maps to.
        /// </summary>
        protected abstract string FullyQualifiedName { get; }

        /// <summary>
        /// Subclasses build a new, unsaved SMO Login on each read, so each read yields a separate
        /// object.
        /// </summary>
        protected abstract Login Login { get; }

        protected abstract LoginType LoginType { get; }

        public abstract void Create();

        /// <summary>
        /// Throws ArgumentNullException for a null configuration; a null role array is kept and
        /// later read back as empty.
        /// </summary>
        protected DatabaseLoginBase(string connectionString, ILoginConfiguration loginConfiguration)
        {
            if (loginConfiguration == null)
            {
                throw new ArgumentNullException("loginConfiguration");
            }

            _connectionString = connectionString;
            Name = loginConfiguration.Name;
            Phrase = loginConfiguration.Phrase;
            RoleMembership = loginConfiguration.RoleMembership;
        }

        /// <summary>
        /// Opens the SMO connection on first use and caches it, so every login, database and role
        /// lookup on one object shares the same connection.
        /// </summary>
        protected Microsoft.SqlServer.Management.Smo.Server Server
        {
            get
            {
                if (_server == null)
                {
                    ServerConnection serverConnection = new ServerConnection(new SqlConnection(_connectionString));
                    _server = new Microsoft.SqlServer.Management.Smo.Server(serverConnection);
                }
                return _server;
            }
        }

        protected string Name { get; private set; }

        protected string Phrase { get; private set; }

        /// <summary>
        /// Never returns null: a null array is replaced by an empty one on read, so
        /// AddRoleMembership does nothing for a configuration without roles.
        /// </summary>
        protected RoleMembership[] RoleMembership
        {
            get
            {
                if (_roleMembership == null)
                {
                    _roleMembership = new RoleMembership[] { };
                }

                return _roleMembership;
            }
            set
            {
                _roleMembership = value;
            }
        }

        /// <summary>
        /// Checks every database named in the roles before changing anything, so a missing database
        /// throws InvalidOperationException with no user or membership added. Roles are then
        /// applied in array order, so a failure partway, such as an empty role name or an unknown
        /// role, leaves the earlier memberships in place.
        /// </summary>
        protected void AddRoleMembership()
        {
            var databaseNameMissing = RoleMembership.Where(r => string.IsNullOrEmpty(r.DatabaseName) == false)
                                                   .Any(role => Server.Databases.Contains(role.DatabaseName) == false);

            if (databaseNameMissing)
            {
                throw new InvalidOperationException(string.Format("Database name specified within role(s) collection does not exist."));
            }

            foreach (var role in this.RoleMembership)
            {
                if (string.IsNullOrEmpty(role.RoleName))
                {
                    throw new ArgumentNullException("RoleName");
                }

                // An empty database name marks a server role. Example: ("dbcreator", null) goes to
                // AddServerRoleMember, while ("db_datareader", "Sales") creates the user in Sales
                // and adds it to that role.
                Database database = string.IsNullOrEmpty(role.DatabaseName) ?
                                    null :
                                    Server.Databases[role.DatabaseName];

                if (database == null)
                {
                    AddServerRoleMember(role.RoleName);
                }
                else
                {
                    CreateDatabaseUser(database);
                    AddDatabaseRoleMember(database, role.RoleName);
                }
            }
        }

        /// <summary>
        /// Adds a database user named Name that is mapped to the login FullyQualifiedName, and
        /// skips this when a user of that name exists. For example, the Windows login HOST\svc gets
        /// the user svc.
        /// </summary>
        private void CreateDatabaseUser(Database database)
        {
            if (database.Users.Contains(Name) == false)
            {
                var user = new User(database, Name);
                user.Login = FullyQualifiedName;
                user.Create();
            }
        }

        /// <summary>
        /// Adds the database user Name, not the login name, to a role that must already exist; an
        /// unknown role throws.
        /// </summary>
        private void AddDatabaseRoleMember(Database database, string roleName)
        {
            if (database.Roles.Contains(roleName) == false)
            {
                throw new InvalidOperationException(string.Format("Specified Role name does not exist: '{0}'.", roleName));
            }
            else
            {
                var databaseRole = new DatabaseRole(database, roleName);
                databaseRole.AddMember(Name);
            }
        }

        /// <summary>
        /// Server roles take the login itself, so FullyQualifiedName is added rather than the user
        /// name.
        /// </summary>
        private void AddServerRoleMember(string serverRoleName)
        {
            if (Server.Roles.Contains(serverRoleName) == false)
            {
                throw new InvalidOperationException(string.Format("Specified Server Role name does not exist: '{0}'.", serverRoleName));
            }
            else
            {
                var serverRole = Server.Roles[serverRoleName];
                serverRole.AddMember(FullyQualifiedName);
            }
        }
    }
}
