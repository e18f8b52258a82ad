/*
 * Creates a SQL Server login for a local Windows account, then grants its roles. The login is
 * named MACHINE\name after the machine running this code, while database users keep the plain
 * name.
 */
using Microsoft.SqlServer.Management.Smo;
using System;

namespace Security.Configuration
{
    public class WindowsDatabaseLogin : DatabaseLoginBase
    {
        private const string WINDOWS_LOGIN_FORMAT = "{0}\\{1}";

        public WindowsDatabaseLogin(string connectionString, ILoginConfiguration loginConfiguration) :
            base(connectionString, loginConfiguration)
        {
        }

        public override void Create()
        {
            // Existence is checked under the qualified name; for example, machine HOST and name
            // svc check for HOST\svc.
            if (Server.Logins.Contains(FullyQualifiedName) == false)
            {
                Login.Create(Phrase, LoginCreateOptions.None);
            }

            AddRoleMembership();
        }

        protected override Login Login
        {
            get
            {
                Microsoft.SqlServer.Management.Smo.Login login = new Microsoft.SqlServer.Management.Smo.Login(Server, FullyQualifiedName);
                login.LoginType = LoginType;
                return login;
            }
        }

        protected override LoginType LoginType
        {
            get
            {
                return LoginType.WindowsUser;
            }
        }

        protected override string FullyQualifiedName
        {
            // Uses the name of the machine running this code, not the SQL Server host from the
            // connection string. Example: HOST and svc give HOST\svc.
            get { return string.Format(WINDOWS_LOGIN_FORMAT, Environment.MachineName, Name); }
        }
    }
}
