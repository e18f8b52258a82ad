/*
 * Turns authentication type text and login settings into a configuration object. The text is
 * parsed into DatabaseAuthenticationType. Sql yields a LoginConfiguration. Windows yields a
 * WindowsLoginConfiguration whose group, domain and description fall back to their defaults.
 */
using System;

namespace Security.Configuration
{
    public static class LoginConfigurationFactory
    {
        /// <summary>
        /// Parsing runs before any other check, so unknown type text throws ArgumentException even
        /// when the name or phrase would also be rejected.
        /// </summary>
        public static ILoginConfiguration Create(string databaseAuthenticationType, string name, string phrase, RoleMembership[] roleMemberships)
        {
            var authenticationType = ParseAuthenticationType(databaseAuthenticationType);

            switch (authenticationType)
            {
                case (DatabaseAuthenticationType.Sql):
                {
                    return new LoginConfiguration(name, phrase, roleMemberships);
                }
                case (DatabaseAuthenticationType.Windows):
                {
                    return new WindowsLoginConfiguration(name, phrase, roleMemberships);
                }
            }

            return null;
        }

        private static DatabaseAuthenticationType ParseAuthenticationType(string authenticationTypeText)
        {
            DatabaseAuthenticationType authenticationType;

            // Parsing ignores case, so "windows" and "SQL" both match; any text that is not an
            // enum name or the number of one, including null, throws.
            if (Enum.TryParse<DatabaseAuthenticationType>(authenticationTypeText, true, out authenticationType) &&
                Enum.IsDefined(typeof(DatabaseAuthenticationType), authenticationType))
            {
                return authenticationType;
            }

            // The message repeats the rejected text so the caller can see what was passed.
            throw new ArgumentException(string.Format("Provided database authentication type text ('{0}') does not match DatabaseAuthenticationType enum value", authenticationTypeText), "authenticationTypeText");
        }
    }
}
