// Stand-in for SQL Server and its management objects (SMO: Microsoft.SqlServer.Management.Smo and
// .Common), since these machines can't run a SQL Server. One server per data source of the connection
// string (".", "(local)" and "localhost" are this machine), kept under
// HKLM\SOFTWARE\StandIns\SqlServer\<server>: databases with their users and roles, logins, and server
// roles. A server has its system databases, the fixed server and database roles and the sa login from
// the start. ExecuteNonQuery keeps a journal of each batch (the server key's "Journal" value) and
// applies CREATE DATABASE and DROP DATABASE; other statements are only journaled.
namespace Microsoft.SqlServer.Management.Common
{
    using System;
    using System.Data.SqlClient;
    using Stubs;

    public class ServerConnection
    {
        private readonly SqlConnection sqlConnection;

        public ServerConnection(SqlConnection sqlConnection)
        {
            this.sqlConnection = sqlConnection;
            // Any data source gets a server here, seeded on first use; with the real
            // ServerConnection, operations against a server that cannot be reached fail.
            Store = new SqlStore(sqlConnection.DataSource);
        }

        internal SqlStore Store { get; private set; }

        /// <summary>Runs the batches (split at GO lines) in the connection's database.</summary>
        public int ExecuteNonQuery(string sqlCommand)
        {
            string database = sqlConnection.Database;
            // Only CREATE and DROP DATABASE take effect and the result is always -1; SQL Server
            // runs every statement, and the real call returns the number of rows affected.
            return Store.Execute(string.IsNullOrEmpty(database) ? "master" : database, sqlCommand);
        }
    }

    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using System;
    using System.Linq;
    using Microsoft.SqlServer.Management.Common;
    using Stubs;

    public enum LoginType
    {
        WindowsUser = 0,
        WindowsGroup = 1,
        SqlLogin = 2,
        Certificate = 3,
        AsymmetricKey = 4
    }

    [Flags]
    public enum LoginCreateOptions
    {
        None = 0,
        IsHashed = 1,
        MustChange = 2
    }

    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        public NamedCollection Logins
        {
            get { return new NamedCollection(Store, "Logins"); }
        }

        public ServerRoleCollection Roles
        {
            get { return new ServerRoleCollection(this); }
        }

        internal SqlStore Store
        {
            get { return ConnectionContext.Store; }
        }
    }

    /// <summary>Names of the server's objects of one kind, compared without regard to case.</summary>
    public class NamedCollection
    {
        internal readonly SqlStore Store;
        internal readonly string Path;

        internal NamedCollection(SqlStore store, string path)
        {
            Store = store;
            Path = path;
        }

        public bool Contains(string name)
        {
            return Store.Names(Path).Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class DatabaseCollection : NamedCollection
    {
        private readonly Server server;

        internal DatabaseCollection(Server server) : base(server.Store, "Databases")
        {
            this.server = server;
        }

        /// <summary>The database of that name, or null.</summary>
        public Database this[string name]
        {
            get { return Contains(name) ? new Database(server, Store.Names(Path).First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) : null; }
        }
    }

    public class ServerRoleCollection : NamedCollection
    {
        internal ServerRoleCollection(Server server) : base(server.Store, "Roles")
        {
        }

        public ServerRole this[string name]
        {
            get { return Contains(name) ? new ServerRole(Store, name) : null; }
        }
    }

    public class Database
    {
        private readonly Server server;

        public Database(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public NamedCollection Users
        {
            get { return new NamedCollection(server.Store, Path + @"\Users"); }
        }

        public NamedCollection Roles
        {
            get { return new NamedCollection(server.Store, Path + @"\Roles"); }
        }

        internal Server Parent
        {
            get { return server; }
        }

        internal string Path
        {
            get { return @"Databases\" + SqlStore.Escape(Name); }
        }

        public int ExecuteNonQuery(string sqlCommand)
        {
            return server.Store.Execute(Name, sqlCommand);
        }

        public void Drop()
        {
            server.Store.Execute("master", "DROP DATABASE [" + Name + "]");
        }
    }

    public class User
    {
        private readonly Database database;

        public User(Database database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        public string Login { get; set; }

        /// <summary>A user for an existing login, once per database.</summary>
        public void Create()
        {
            SqlStore store = database.Parent.Store;
            if (database.Users.Contains(Name))
                throw Failed("Create", "User", Name, "User, group, or role '" + Name + "' already exists in the current database.");
            if (!database.Parent.Logins.Contains(Login))
                throw Failed("Create", "User", Name, "'" + Login + "' is not a valid login or you do not have permission.");
            store.Add(database.Path + @"\Users", Name, "Login", Login);
        }

        internal static FailedOperationException Failed(string operation, string type, string name, string reason)
        {
            return new FailedOperationException(string.Format("{0} failed for {1} '{2}'.", operation, type, name), new ExecutionFailureException(reason));
        }
    }

    public class Login
    {
        private readonly Server server;

        public Login(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public LoginType LoginType { get; set; }

        public string DefaultDatabase { get; set; }

        /// <summary>A SQL login keeps its password's hash; a Windows login needs the Windows account.</summary>
        public void Create(string password, LoginCreateOptions options)
        {
            if (server.Logins.Contains(Name))
                throw User.Failed("Create", "Login", Name, "The server principal '" + Name + "' already exists.");
            // Only a WindowsUser login is checked against local accounts; a WindowsGroup login is
            // stored unchecked, while SQL Server also resolves a Windows group.
            if (LoginType == LoginType.WindowsUser && !(Name.Contains("\\") && StandInMachine.IsLocalUser(Name)))
                throw User.Failed("Create", "Login", Name, "Windows NT user or group '" + Name + "' not found. Check the name again.");
            // options is ignored: with IsHashed the password is hashed again, whereas SMO takes it
            // as already hashed, and MustChange is not stored.
            server.Store.Add("Logins", Name, "LoginType", LoginType.ToString(), "DefaultDatabase", DefaultDatabase ?? "master",
                             "PasswordHash", LoginType == LoginType.SqlLogin ? SqlStore.Hash(password) : "");
        }
    }

    public class DatabaseRole
    {
        private readonly Database database;

        public DatabaseRole(Database database, string name)
        {
            this.database = database;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Adds a user of the database; a member stays a member.</summary>
        public void AddMember(string name)
        {
            // Only users of the database are accepted; the real AddMember also takes a database
            // role as a member.
            if (!database.Users.Contains(name))
                throw User.Failed("Add member", "DatabaseRole", Name, "User or role '" + name + "' does not exist in this database.");
            database.Parent.Store.AddMember(database.Path + @"\Roles\" + SqlStore.Escape(Name), name);
        }
    }

    public class ServerRole
    {
        private readonly SqlStore store;

        internal ServerRole(SqlStore store, string name)
        {
            this.store = store;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Adds a login; a member stays a member.</summary>
        public void AddMember(string name)
        {
            if (!new NamedCollection(store, "Logins").Contains(name))
                throw User.Failed("Add member", "ServerRole", Name, "Cannot find the login '" + name + "', because it does not exist or you do not have permission.");
            store.AddMember(@"Roles\" + SqlStore.Escape(Name), name);
        }
    }
}

namespace Stubs
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.Win32;

    /// <summary>One SQL Server's state in the registry.</summary>
    internal class SqlStore
    {
        private static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };
        private static readonly string[] ServerRoles = { "public", "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin" };
        private static readonly string[] DatabaseRoles = { "public", "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };
        private static readonly Regex Batches = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex DatabaseStatement = new Regex(@"^\s*(?<verb>CREATE|DROP)\s+DATABASE\s+(?:\[(?<name>[^\]]+)\]|(?<name>[\w$]+))", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex UseStatement = new Regex(@"^\s*USE\s+(?:\[(?<name>[^\]]+)\]|(?<name>[\w$]+))", RegexOptions.IgnoreCase);
        private readonly string root;

        public SqlStore(string dataSource)
        {
            string server = dataSource ?? "";
            string host = server.Split('\\')[0];
            if (host == "." || host == "" || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                server = Environment.MachineName + server.Substring(host.Length);
            root = StandInRegistry.Root + @"\SqlServer\" + Escape(server);
            using (RegistryKey existing = StandInRegistry.Open(root))
            {
                if (existing == null)
                    Seed();
            }
        }

        public static string Escape(string name)
        {
            return Uri.EscapeDataString(name.ToLowerInvariant());
        }

        public static string Hash(string password)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "");
            }
        }

        public string[] Names(string path)
        {
            using (RegistryKey key = StandInRegistry.Open(root + "\\" + path))
            {
                if (key == null)
                    return new string[0];
                return key.GetSubKeyNames().Select(child =>
                {
                    using (RegistryKey item = key.OpenSubKey(child))
                        return (string)item.GetValue("Name");
                }).ToArray();
            }
        }

        public void Add(string path, string name, params object[] values)
        {
            using (RegistryKey key = StandInRegistry.Open(root + "\\" + path + "\\" + Escape(name), true))
            {
                key.SetValue("Name", name);
                for (int i = 0; i < values.Length; i += 2)
                    key.SetValue((string)values[i], values[i + 1]);
            }
        }

        public void AddMember(string rolePath, string member)
        {
            using (RegistryKey role = StandInRegistry.Open(root + "\\" + rolePath, true))
            {
                string[] members = (string[])role.GetValue("Members", new string[0]);
                if (!members.Contains(member, StringComparer.OrdinalIgnoreCase))
                    role.SetValue("Members", members.Concat(new[] { member }).ToArray(), RegistryValueKind.MultiString);
            }
        }

        /// <summary>Journals each batch as "[database] batch", following USE, and applies CREATE and DROP DATABASE.</summary>
        public int Execute(string database, string sql)
        {
            foreach (string batch in Batches.Split(sql).Where(b => b.Trim().Length > 0))
            {
                // USE is seen only as the first statement of a batch, and its database is not
                // checked; SQL Server applies a USE wherever it stands and fails on an unknown
                // database.
                Match use = UseStatement.Match(batch);
                if (use.Success)
                    database = use.Groups["name"].Value;
                using (RegistryKey server = StandInRegistry.Open(root, true))
                {
                    string[] journal = (string[])server.GetValue("Journal", new string[0]);
                    server.SetValue("Journal", journal.Concat(new[] { "[" + database + "] " + batch.Trim() }).ToArray(), RegistryValueKind.MultiString);
                }
                foreach (Match statement in DatabaseStatement.Matches(batch))
                {
                    string name = statement.Groups["name"].Value;
                    bool exists = Names("Databases").Contains(name, StringComparer.OrdinalIgnoreCase);
                    if (statement.Groups["verb"].Value.Equals("CREATE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (exists)
                            throw new ExecutionFailureException("Database '" + name + "' already exists. Choose a different database name.");
                        AddDatabase(name);
                    }
                    else
                    {
                        if (!exists || SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
                            throw new ExecutionFailureException("Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
                        Registry.LocalMachine.DeleteSubKeyTree(root + @"\Databases\" + Escape(name));
                    }
                }
            }
            return -1;
        }

        private void AddDatabase(string name)
        {
            Add("Databases", name);
            string database = @"Databases\" + Escape(name);
            Add(database + @"\Users", "dbo", "Login", "sa");
            foreach (string role in DatabaseRoles)
                Add(database + @"\Roles", role);
        }

        private void Seed()
        {
            foreach (string database in SystemDatabases)
                AddDatabase(database);
            foreach (string role in ServerRoles)
                Add("Roles", role);
            Add("Logins", "sa", "LoginType", "SqlLogin", "PasswordHash", "");
            AddMember(@"Roles\sysadmin", "sa");
        }
    }
}
