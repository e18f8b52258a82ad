/*
 * Holds the settings for a login. It checks that a name and a password phrase are given, and it
 * defaults to SQL authentication when no type is passed. WindowsLoginConfiguration extends it with
 * Windows account details.
 */
using System;

namespace Security.Configuration
{
    public class LoginConfiguration : ILoginConfiguration
    {
        /// <summary>
        /// Empty strings are rejected like null, both with ArgumentNullException. Role memberships
        /// may be null, which DatabaseLoginBase reads as no roles.
        /// </summary>
        public LoginConfiguration(string name, string phrase, DatabaseAuthenticationType authenticationType, RoleMembership[] roleMemberships)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (string.IsNullOrEmpty(phrase))
            {
                throw new ArgumentNullException("phrase");
            }

            Name = name;
            Phrase = phrase;
            AuthenticationType = authenticationType;
            RoleMembership = roleMemberships;
        }

        public LoginConfiguration(string name, string phrase, RoleMembership[] roleMemberships) : 
            this(name, phrase, DatabaseAuthenticationType.Sql, roleMemberships)
        {
        }

        public LoginConfiguration(string name, string phrase) : 
            this(name, phrase, DatabaseAuthenticationType.Sql, null)
        {
        }


        public DatabaseAuthenticationType AuthenticationType { get; private set; }

        public string Name { get; private set; }

        public string Phrase { get; private set; }

        public RoleMembership[] RoleMembership { get; private set; }
    }
}
