/*
 * Pairs a role name with a database; a null or empty database name means a server role.
 */
namespace Security.Configuration
{
    public class RoleMembership
    {
        public RoleMembership(string roleName, string databaseName)
        {
            RoleName = roleName;
            DatabaseName = databaseName;
        }

        public string RoleName { get; set; }

        public string DatabaseName { get; set; }
    }
}
