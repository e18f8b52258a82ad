// Stand-in for System.DirectoryServices (ADSI), whose Mono build speaks LDAP only. It serves the
// providers that the project's code binds to: WinNT:// (this machine's local users, with objectSid and
// password, and groups, with members; the built-in Users and Administrators groups exist from the
// start) and IIS:// (the IIS metabase). Each directory object is a registry key under
// HKLM\SOFTWARE\StandIns\ADSI\<provider>, its properties the key's values; as in ADSI, property
// changes are cached until CommitChanges.
namespace System.DirectoryServices
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Microsoft.Win32;
    using Stubs;

    public class DirectoryEntry : IDisposable
    {
        private const string ClassValue = "(Class)";
        private const string NameValue = "(Name)";
        private const int AlreadyExists = unchecked((int)0x800700B7);
        private const int NoSuchObject = unchecked((int)0x80072030);

        private readonly string provider;
        private readonly string host;
        private readonly string[] segments;
        private Dictionary<string, PropertyValueCollection> cache;
        private string schemaClass;
        private bool isNew;

        public DirectoryEntry(string path)
        {
            Path = path;
            int scheme = path.IndexOf("://", StringComparison.Ordinal);
            provider = path.Substring(0, scheme);
            string[] parts = path.Substring(scheme + 3).Split(',')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            host = parts.Length > 0 ? parts[0] : Environment.MachineName;
            segments = parts.Skip(1).ToArray();
        }

        private DirectoryEntry(string path, string schemaClass) : this(path)
        {
            this.schemaClass = schemaClass;
            isNew = true;
            cache = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return segments.Length == 0 ? host : isNew ? segments.Last() : (string)Load().GetValue(NameValue, segments.Last()); }
        }

        /// <summary>The schema class; its Name is the class name.</summary>
        public DirectoryEntry SchemaEntry
        {
            get { return new DirectoryEntry(provider + "://" + host + "/Schema/" + SchemaClassName, "Class"); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        internal string SchemaClassName
        {
            get { return schemaClass ?? (schemaClass = (string)Load().GetValue(ClassValue, "")); }
        }

        internal bool Exists
        {
            get
            {
                using (RegistryKey key = Open(false))
                {
                    return key != null;
                }
            }
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch ((provider + ":" + SchemaClassName + "." + methodName).ToLowerInvariant())
            {
                case "winnt:user.setpassword":
                    Properties["Password"].Value = args[0];
                    if (!isNew)
                        CommitChanges();
                    return null;
                case "winnt:group.add":
                    using (var member = new DirectoryEntry((string)args[0]))
                    {
                        string sid = new SecurityIdentifier((byte[])member.Properties["objectSid"].Value, 0).Value;
                        PropertyValueCollection members = Properties["Members"];
                        if (members.Contains(sid))
                            throw new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562));
                        members.Add(sid);
                        CommitChanges();
                    }
                    return null;
                case "iis:iiswebvirtualdir.appcreate":
                    Properties["AppRoot"].Value = "/LM/" + string.Join("/", segments);
                    return null;
                // Only these three methods exist here, and any other throws Unknown name, whereas
                // ADSI would run it on the object.
                default:
                    throw new COMException("Unknown name.", unchecked((int)0x80020006));
            }
        }

        public void InvokeSet(string propertyName, params object[] args)
        {
            PropertyValueCollection values = Properties[propertyName];
            values.Clear();
            foreach (object arg in args)
                values.Add(arg);
        }

        public void CommitChanges()
        {
            if (segments.Length == 0 || segments[0].Equals("Schema", StringComparison.OrdinalIgnoreCase))
                return;
            if (isNew)
            {
                if (Exists)
                    throw new COMException("Cannot create a file when that file already exists. (Exception from HRESULT: 0x800700B7)", AlreadyExists);
                if (provider == "WinNT")
                    Properties["objectSid"].Value = StandInMachine.NewSid();
            }
            using (RegistryKey key = Open(true))
            {
                key.SetValue(ClassValue, schemaClass ?? SchemaClassName);
                key.SetValue(NameValue, Name);
                foreach (KeyValuePair<string, PropertyValueCollection> property in cache ?? Cache)
                {
                    List<object> values = property.Value.Cast<object>().ToList();
                    if (values.Count == 0)
                        key.DeleteValue(property.Key, false);
                    else if (values.Count == 1)
                        key.SetValue(property.Key, values[0] is int || values[0] is byte[] ? values[0] : Convert.ToString(values[0]));
                    else
                        key.SetValue(property.Key, values.Select(Convert.ToString).ToArray(), RegistryValueKind.MultiString);
                }
            }
            isNew = false;
        }

        public void DeleteTree()
        {
            Load();
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath);
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the library, where it releases the bound ADSI
        /// object.
        /// </summary>
        public void Dispose()
        {
        }

        internal Dictionary<string, PropertyValueCollection> Cache
        {
            get
            {
                if (cache == null)
                {
                    cache = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
                    RegistryKey key = Load();
                    foreach (string name in key.GetValueNames().Where(n => !n.StartsWith("(")))
                    {
                        object value = key.GetValue(name);
                        cache[name] = new PropertyValueCollection(value is string[] ? ((string[])value).Cast<object>() : new[] { value });
                    }
                }
                return cache;
            }
        }

        internal string KeyPath
        {
            get { return StandInRegistry.Root + @"\ADSI\" + provider + (segments.Length == 0 ? "" : "\\" + string.Join("\\", segments)); }
        }

        internal string ChildPath(string name)
        {
            return provider + "://" + host + (segments.Length == 0 ? "" : "/" + string.Join("/", segments)) + "/" + name;
        }

        internal static DirectoryEntry NewChild(DirectoryEntry parent, string name, string schemaClass)
        {
            parent.Load();
            return new DirectoryEntry(parent.ChildPath(name), schemaClass);
        }

        private RegistryKey Open(bool writable)
        {
            StandInMachine.Seed(provider);
            bool thisMachine = host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                               host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            // Any host other than this machine is treated as absent here, so Load throws, whereas
            // ADSI would bind to the remote computer.
            return thisMachine ? StandInRegistry.Open(KeyPath, writable) : null;
        }

        /// <summary>Binds to the stored object, as ADSI does on first use.</summary>
        internal RegistryKey Load()
        {
            RegistryKey key = Open(false);
            if (key == null)
                throw new COMException("There is no such object on the server.", NoSuchObject);
            return key;
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return DirectoryEntry.NewChild(parent, name, schemaClassName);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            var child = new DirectoryEntry(parent.ChildPath(name));
            if (!child.Exists || !string.Equals(child.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase))
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            return child;
        }

        public IEnumerator GetEnumerator()
        {
            using (RegistryKey key = parent.Load())
            {
                return key.GetSubKeyNames().Select(name => new DirectoryEntry(parent.ChildPath(name))).ToList().GetEnumerator();
            }
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!entry.Cache.TryGetValue(propertyName, out values))
                    entry.Cache[propertyName] = values = new PropertyValueCollection(new object[0]);
                return values;
            }
        }
    }

    public class PropertyValueCollection : CollectionBase
    {
        internal PropertyValueCollection(IEnumerable<object> values)
        {
            foreach (object value in values)
                InnerList.Add(value);
        }

        /// <summary>Null for no value, the value for one, an array for several.</summary>
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); }
            set
            {
                Clear();
                if (value is object[])
                    InnerList.AddRange((object[])value);
                else if (value != null)
                    InnerList.Add(value);
            }
        }

        /// <summary>Setting the index just past the last value adds it.</summary>
        public object this[int index]
        {
            get { return InnerList[index]; }
            set
            {
                if (index == Count)
                    InnerList.Add(value);
                else
                    InnerList[index] = value;
            }
        }

        public int Add(object value)
        {
            return InnerList.Add(value);
        }

        public void Insert(int index, object value)
        {
            InnerList.Insert(index, value);
        }

        public bool Contains(object value)
        {
            return InnerList.Contains(value);
        }
    }
}
