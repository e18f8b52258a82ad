/*
 * Creates a SQL Server login whose password is the configured phrase, then grants its roles. The
 * login, the database users and the server role members all use the plain Name.
 */
using Microsoft.SqlServer.Management.Smo;
using System;

namespace Security.Configuration
{
    public class SqlDatabaseLogin : DatabaseLoginBase
    {
        public SqlDatabaseLogin(string connectionString, ILoginConfiguration loginConfiguration) :
            base(connectionString, loginConfiguration)
        {
        }

        protected override Login Login
        {
            get
            {
                Microsoft.SqlServer.Management.Smo.Login login = new Microsoft.SqlServer.Management.Smo.Login(Server, Name);
                login.LoginType = LoginType;
                return login;
            }
        }
        protected override LoginType LoginType
        {
            get
            {
                return LoginType.SqlLogin;
            }
        }

        protected override string FullyQualifiedName
        {
            get { return Name; }
        }

        /// <summary>
        /// An existing login with this name is kept unchanged, including its password, and role
        /// membership is applied either way.
        /// </summary>
        public override void Create()
        {
            if (Server.Logins.Contains(Name) == false)
            {
                Login.Create(Phrase, LoginCreateOptions.None);
            }

            AddRoleMembership();
        }

    }
}
