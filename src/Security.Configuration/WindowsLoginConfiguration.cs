/*
 * Extends the login settings with Windows account details and sets the authentication type to
 * Windows in every constructor. Description, Domain and Group get defaults when they are unset or
 * empty: the login name, the local machine name and the SID string of the built-in Users group. A
 * default is stored on first read, so later reads return the same value.
 */
using System;
using System.Security.Principal;

namespace Security.Configuration
{
    public class WindowsLoginConfiguration : LoginConfiguration
    {
        private string _description;
        private string _domain;
        private string _group;

        /// <summary>
        /// Every shorter constructor chains here and passes null for what it omits, so the getters'
        /// defaults apply.
        /// </summary>
        public WindowsLoginConfiguration(string name, string phrase, RoleMembership[] roleMemberships, string group, string domain, string description) :
            base(name, phrase, DatabaseAuthenticationType.Windows, roleMemberships)
        {
            Description = description;
            Domain = domain;
            Group = group;
        }


        public WindowsLoginConfiguration(string name, string phrase, RoleMembership[] roleMemberships, string group) :
            this(name, phrase, roleMemberships, group, null, null)
        {
        }

        public WindowsLoginConfiguration(string name, string phrase, RoleMembership[] roleMemberships) :
            this(name, phrase, roleMemberships, null, null, null)
        {
        }

        public WindowsLoginConfiguration(string name, string phrase, string group)
            : this(name, phrase, null, group, null, null)
        {
        }

        public WindowsLoginConfiguration(string name, string phrase) :
            this(name, phrase, null, null, null, null)
        {
        }

        public string Description
        {
            get
            {
                if (string.IsNullOrEmpty(_description))
                {
                    _description = base.Name;
                }
                return _description;
            }
            private set { _description = value; }
        }

        public string Domain
        {
            get
            {
                if (string.IsNullOrEmpty(_domain))
                {
                    _domain = Environment.MachineName;
                }
                return _domain;
            }
            private set { _domain = value; }
        }

        public string Group
        {
            get
            {
                if (string.IsNullOrEmpty(_group))
                {
                    // A SID string works with FindByIdentity whatever the group is called on the
                    // machine, and WindowsAccount passes this value there as the group identity.
                    SecurityIdentifier securityIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    _group = securityIdentifier.Value;
                }
                return _group;
            }
            private set { _group = value; }
        }
    }
}
