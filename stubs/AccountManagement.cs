// Stand-in for System.DirectoryServices.AccountManagement (local accounts), whose package works on
// Windows only. It works over the same local users and groups as the WinNT:// stand-in
// (DirectoryServices.cs): a principal's underlying object is its WinNT:// directory entry.
namespace System.DirectoryServices.AccountManagement
{
    using System.Linq;
    using System.Security.Principal;

    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalContext : IDisposable
    {
        /// <summary>Only the machine's own accounts are served.</summary>
        public PrincipalContext(ContextType contextType)
        {
        }

        /// <summary>
        /// The context type is ignored, so Domain also serves this machine's accounts, unlike the
        /// library.
        /// </summary>
        internal string MachinePath
        {
            get { return "WinNT://" + Environment.MachineName; }
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal readonly PrincipalContext Context;
        internal DirectoryEntry Entry;

        internal Principal(PrincipalContext context)
        {
            Context = context;
        }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public object GetUnderlyingObject()
        {
            return Entry;
        }

        public void Dispose()
        {
        }

        /// <summary>The local account or group whose name or SID string is the identity, or null.</summary>
        internal static DirectoryEntry Find(PrincipalContext context, string identity, string schemaClass)
        {
            return new DirectoryEntry(context.MachinePath).Children.Cast<DirectoryEntry>().FirstOrDefault(entry =>
                string.Equals(entry.SchemaClassName, schemaClass, StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(entry.Name, identity, StringComparison.OrdinalIgnoreCase) ||
                 new SecurityIdentifier((byte[])entry.Properties["objectSid"].Value, 0).Value == identity));
        }
    }

    public class UserPrincipal : Principal
    {
        private const int PasswordCantChange = 0x40;
        private const int DontExpirePassword = 0x10000;
        private string password;

        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        public bool UserCannotChangePassword { get; set; }

        public bool PasswordNeverExpires { get; set; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            DirectoryEntry entry = Find(context, identityValue, "User");
            if (entry == null)
                return null;
            return new UserPrincipal(context)
            {
                Entry = entry,
                Name = entry.Name,
                DisplayName = (string)entry.Properties["FullName"].Value,
                Description = (string)entry.Properties["Description"].Value
            };
        }

        public void SetPassword(string newPassword)
        {
            // The password is kept until Save, even for a saved account, which the library updates
            // at once.
            password = newPassword;
        }

        /// <summary>Creates the local account, with its password and flags.</summary>
        public void Save()
        {
            if (Entry == null)
                Entry = new DirectoryEntry(Context.MachinePath).Children.Add(Name, "User");
            Entry.Properties["FullName"].Value = DisplayName;
            Entry.Properties["Description"].Value = Description;
            Entry.Properties["UserFlags"].Value = (UserCannotChangePassword ? PasswordCantChange : 0) | (PasswordNeverExpires ? DontExpirePassword : 0);
            if (password != null)
                Entry.Invoke("SetPassword", password);
            Entry.CommitChanges();
        }
    }

    public class GroupPrincipal : Principal
    {
        private GroupPrincipal(PrincipalContext context) : base(context)
        {
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            DirectoryEntry entry = Find(context, identityValue, "Group");
            return entry == null ? null : new GroupPrincipal(context) { Entry = entry, Name = entry.Name };
        }
    }
}
