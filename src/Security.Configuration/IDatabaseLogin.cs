/*
 * Contract for creating a database login together with its role memberships.
 */
namespace Security.Configuration
{
    public interface IDatabaseLogin
    {
        void Create();
    }
}
