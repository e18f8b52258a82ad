/*
 * Read-only login settings: authentication type, name, password phrase and the role memberships to
 * grant.
 */
namespace Security.Configuration
{
    public interface ILoginConfiguration
    {
        DatabaseAuthenticationType AuthenticationType { get; }

        string Name { get; }

        string Phrase { get; }

        RoleMembership[] RoleMembership { get; }
    }
}
