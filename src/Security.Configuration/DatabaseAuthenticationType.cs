/*
 * Names the two ways a login authenticates: SQL Server password or Windows account.
 */
namespace Security.Configuration
{
    public enum DatabaseAuthenticationType
    {
        Sql,

        Windows
    }
}
