/*
 * Runs ProductLoginHelper against the registry record kept for each SQL Server under
 * SOFTWARE\StandIns\SqlServer and reads that record back to see which logins, database users and
 * role members it created. Each test uses its own server name so the records don't mix. Creation
 * runs twice to show that a second run adds no duplicates. Bad types, databases or roles must
 * throw, and a failed call must leave no role membership behind.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Security.Configuration;
using Xunit;

namespace Installer.Tests
{
    public class ProductLoginHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test gets its own
        /// helper.
        /// </summary>
        private readonly ProductLoginHelper helper = new ProductLoginHelper();

        /// <summary>What the SQL Server stand-in keeps under a server: names of logins, users and members.</summary>
        private static string[] Sql(string server, string path, string value)
        {
            // The server name is lower-cased before it joins the key path. The path that follows
            // is used exactly as given.
            object stored = TestMachine.Value(@"SOFTWARE\StandIns\SqlServer\" + server.ToLowerInvariant() + "\\" + path, value);
            // Turns what is stored into an array. A multi-string value comes back as it is, a
            // missing value as an empty array, and a single string such as "SqlLogin" as {
            // "SqlLogin" }.
            return stored as string[] ?? (stored == null ? new string[0] : new[] { (string)stored });
        }

        [Fact]
        public void ASqlLoginGetsItsUsersDatabaseRolesAndServerRolesOnce()
        {
            const string cs = "Data Source=SQLHOST1;Integrated Security=True";
            // Every assert below expects exactly one entry, so the second run must reuse what the
            // first one made.
            for (int run = 0; run < 2; run++)
                helper.CreateProductLoginWithServerRoles(cs, "ProductUser", "Pa55word!", "sql", "master,msdb", "db_datareader,db_datawriter", "dbcreator");

            // The login key is the lower-cased name, while role members keep the name's casing.
            // The type "sql", given in lower case, is still stored as SqlLogin.
            Assert.Equal(new[] { "SqlLogin" }, Sql("SQLHOST1", @"Logins\productuser", "LoginType"));
            // "master,msdb" is split on the comma, and each database gets the user and both
            // database roles.
            foreach (string database in new[] { "master", "msdb" })
            {
                Assert.Equal(new[] { "ProductUser" }, Sql("SQLHOST1", @"Databases\" + database + @"\Users\productuser", "Login"));
                Assert.Equal(new[] { "ProductUser" }, Sql("SQLHOST1", @"Databases\" + database + @"\Roles\db_datareader", "Members"));
                Assert.Equal(new[] { "ProductUser" }, Sql("SQLHOST1", @"Databases\" + database + @"\Roles\db_datawriter", "Members"));
            }
            Assert.Equal(new[] { "ProductUser" }, Sql("SQLHOST1", @"Roles\dbcreator", "Members"));
        }

        [Fact]
        public void AWindowsLoginFirstGetsALocalAccountInTheUsersGroup()
        {
            const string cs = "Data Source=SQLHOST2;Integrated Security=True";
            // A Windows login is named after the machine, as MACHINE\WinProduct.
            string login = Environment.MachineName + @"\WinProduct";
            for (int run = 0; run < 2; run++)
                helper.CreateProductLoginWithServerRoles(cs, "WinProduct", "Pa55word!", "Windows", "msdb", "db_owner", "securityadmin");

            using (var machine = new PrincipalContext(ContextType.Machine))
            {
                var user = (DirectoryEntry)UserPrincipal.FindByIdentity(machine, "WinProduct").GetUnderlyingObject();
                var users = (DirectoryEntry)GroupPrincipal.FindByIdentity(machine, "Users").GetUnderlyingObject();
                Assert.Equal("Pa55word!", user.Properties["Password"].Value);
                // objectSid holds the SID's bytes. They are turned into the "S-1-…" string form
                // that the group's Members list holds.
                Assert.True(users.Properties["Members"].Contains(new SecurityIdentifier((byte[])user.Properties["objectSid"].Value, 0).Value));
            }
            // The login key is lower-cased and then escaped, so the backslash becomes %5C, for
            // example "host\winproduct" becomes "host%5Cwinproduct".
            Assert.Equal(new[] { "WindowsUser" }, Sql("SQLHOST2", @"Logins\" + Uri.EscapeDataString(login.ToLowerInvariant()), "LoginType"));
            // The database user key uses the bare name, but its Login value is the full machine
            // login.
            Assert.Equal(new[] { login }, Sql("SQLHOST2", @"Databases\msdb\Users\winproduct", "Login"));
            // The database role holds the bare user name, while the server role below holds the
            // full login.
            Assert.Equal(new[] { "WinProduct" }, Sql("SQLHOST2", @"Databases\msdb\Roles\db_owner", "Members"));
            Assert.Equal(new[] { login }, Sql("SQLHOST2", @"Roles\securityadmin", "Members"));
        }

        [Fact]
        public void UnknownTypesDatabasesAndRolesAreRefused()
        {
            const string cs = "Data Source=SQLHOST3;Integrated Security=True";

            Assert.Throws<ArgumentException>(() => helper.CreateProductLogin(cs, "Bad", "Pa55word!", "Kerberos", "msdb", "db_owner"));
            Assert.Throws<ArgumentNullException>(() => helper.CreateProductLogin(cs, "Bad", "Pa55word!", "Sql", "", "db_owner"));
            // msdb comes before the unknown database in the list, and the next assert shows that
            // msdb's role still has no member after the throw.
            Assert.Throws<InvalidOperationException>(() => helper.CreateProductLogin(cs, "Bad", "Pa55word!", "Sql", "msdb,NoSuchDb", "db_owner"));
            Assert.Empty(Sql("SQLHOST3", @"Databases\msdb\Roles\db_owner", "Members"));
            Assert.Throws<InvalidOperationException>(() => helper.CreateProductLogin(cs, "Bad", "Pa55word!", "Sql", "msdb", "no_such_role"));
            Assert.Throws<InvalidOperationException>(() => helper.CreateProductLoginWithServerRoles(cs, "Bad", "Pa55word!", "Sql", "msdb", "db_owner", "no_such_server_role"));
        }
    }
}
