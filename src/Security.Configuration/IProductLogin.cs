/*
 * Contract for objects that create a login through a single Create call.
 */
namespace Security.Configuration
{
    public interface IProductLogin
    {
        void Create();
    }
}
