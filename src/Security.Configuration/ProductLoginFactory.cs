/*
 * Picks the product login class from the configuration's exact runtime type, and returns null for
 * any other type.
 */
namespace Security.Configuration
{
    public static class ProductLoginFactory
    {
        public static ProductLogin Create(string connectionString, ILoginConfiguration loginConfiguration)
        {
            // This is an exact type comparison, so a WindowsLoginConfiguration never takes the SQL
            // path even though it derives from LoginConfiguration.
            var type = loginConfiguration.GetType();

            if (type == typeof(LoginConfiguration))
            {
                return new ProductLogin(connectionString, loginConfiguration);
            }

            if (type == typeof(WindowsLoginConfiguration))
            {
                return new WindowsProductLogin(connectionString, loginConfiguration);
            }

            return null;
        }
    }
}
