// Stand-in for System.Management (WMI), whose Mono build throws NotImplemented. This file is WMI's core:
// paths, scopes, objects, classes, queries and method calls, handed on to the classes that the
// stand-ins serve (WmiClass below). Win32_Service is served here, over the same services as the
// ServiceController stand-in; the Reporting Services provider has a file of its own.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Stubs;

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public enum AuthenticationLevel
    {
        Unchanged = -1,
        Default = 0,
        None = 1,
        Connect = 2,
        Call = 3,
        Packet = 4,
        PacketIntegrity = 5,
        PacketPrivacy = 6
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
    }

    public class ObjectGetOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>A WMI path: [\\server\]namespace[:Class[.Key=value]].</summary>
    public class ManagementPath
    {
        private static readonly Regex PathPattern = new Regex(@"^(?:\\\\[^\\]+\\)?(?:(?<ns>[^:]*):)?(?<class>[^.:]+)?(?:\.(?<keyName>\w+)=(?:'(?<key>(?:[^'\\]|\\.)*)'|""(?<key>(?:[^""\\]|\\.)*)""|(?<key>.*)))?$");

        public ManagementPath(string path)
        {
            Match match = PathPattern.Match(path ?? string.Empty);
            NamespacePath = match.Groups["ns"].Success ? match.Groups["ns"].Value : null;
            ClassName = match.Groups["class"].Value;
            if (match.Groups["key"].Success)
                Key = Regex.Replace(match.Groups["key"].Value, @"\\(.)", "$1");
        }

        internal string NamespacePath { get; private set; }

        internal string ClassName { get; private set; }

        internal string Key { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null)
        {
        }

        /// <summary>
        /// The connection options are ignored in this stub, whereas the real ManagementScope keeps
        /// them as its Options and connects with them.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            // A scope path names a namespace, never a class.
            Path = new ManagementPath(path + ":");
        }

        internal ManagementPath Path { get; private set; }

        public void Connect()
        {
            WmiClass.Namespace(Path.NamespacePath);
        }
    }

    /// <summary>Method parameters, and the base of WMI objects, whose properties are read from their class.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public virtual object this[string propertyName]
        {
            get
            {
                object value;
                if (!Values.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
            set { Values[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        /// <summary>
        /// Nothing is released here, unlike the real class, which frees its underlying WMI object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementPath path;
        private WmiClass wmiClass;
        internal string Key;

        public ManagementObject(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path)
        {
            this.path = path;
            Key = path.Key;
        }

        internal ManagementObject(WmiClass wmiClass, string key)
        {
            this.wmiClass = wmiClass;
            Key = key;
        }

        /// <summary>The namespace of the object's path wins; a path without one takes the scope's.</summary>
        public ManagementScope Scope { get; set; }

        internal WmiClass Class
        {
            get
            {
                if (wmiClass == null)
                    wmiClass = WmiClass.Find(path.NamespacePath ?? (Scope == null ? null : Scope.Path.NamespacePath), path.ClassName);
                return wmiClass;
            }
        }

        /// <summary>Binds to the class or instance, which must exist.</summary>
        public void Get()
        {
            if (Class != null && Key != null)
                BoundKey();
        }

        /// <summary>Reads the property from the instance as it stands now.</summary>
        public override object this[string propertyName]
        {
            get { return Class.Get(BoundKey(), propertyName); }
            // Setting writes through to the served class at once, whereas the real
            // ManagementObject only changes its local copy until Put is called.
            set { Class.Set(BoundKey(), propertyName, value); }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            var parameters = new ManagementBaseObject();
            foreach (string name in Class.Parameters(methodName))
                parameters.Values[name] = null;
            return parameters;
        }

        /// <summary>Positional arguments, in the order of the method's parameters; gives ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            ManagementBaseObject inParameters = GetMethodParameters(methodName);
            string[] names = Class.Parameters(methodName);
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++)
                inParameters.Values[names[i]] = args[i];
            // Out parameters are not copied back into args here, whereas the real method writes
            // them into the array; only ReturnValue comes back.
            return InvokeMethod(methodName, inParameters, null)["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var outParameters = new ManagementBaseObject();
            var input = inParameters == null ? new Dictionary<string, object>() : inParameters.Values;
            foreach (KeyValuePair<string, object> value in Class.Invoke(BoundKey(), methodName, input))
                outParameters.Values[value.Key] = value.Value;
            return outParameters;
        }

        private string BoundKey()
        {
            if (Key == null || !Class.Keys().Contains(Key, StringComparer.OrdinalIgnoreCase))
                throw new ManagementException("Not found");
            return Key;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        /// <summary>
        /// The get options, and with them their timeout, are ignored in this stub.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path)
        {
            Scope = scope;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Class.Keys().Select(key => new ManagementObject(Class, key)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>WQL: select ... from Class [where Property = 'value'].</summary>
    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(@"\bfrom\s+(?<class>\w+)(?:\s+where\s+(?<property>\w+)\s*=\s*'(?<value>(?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only one class with at most one equality test against a single-quoted string is
            // understood, and the selected properties are ignored, so every property stays
            // readable; other WQL, such as and, or, other operators or unquoted values, throws
            // here, whereas the real searcher accepts it.
            Match match = QueryPattern.Match(query.QueryString);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            WmiClass wmiClass = WmiClass.Find(null, match.Groups["class"].Value);
            string value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            return new ManagementObjectCollection(wmiClass.Keys()
                .Where(key => !match.Groups["property"].Success ||
                              string.Equals(Convert.ToString(wmiClass.Get(key, match.Groups["property"].Value)), value, StringComparison.OrdinalIgnoreCase))
                .Select(key => new ManagementObject(wmiClass, key)).ToList());
        }

        public void Dispose()
        {
        }
    }
}

namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;

    /// <summary>A WMI class that a stand-in serves: its instances by key, their properties and methods.</summary>
    internal abstract class WmiClass
    {
        public abstract string Name { get; }

        public abstract IEnumerable<string> Keys();

        public abstract object Get(string key, string property);

        public virtual void Set(string key, string property, object value)
        {
            throw new ManagementException("Not supported");
        }

        /// <summary>The method's input parameters, in their order.</summary>
        public abstract string[] Parameters(string method);

        public abstract IDictionary<string, object> Invoke(string key, string method, IDictionary<string, object> input);

        /// <summary>The classes of a namespace; Win32 classes live in root\cimv2.</summary>
        public static IEnumerable<WmiClass> Namespace(string namespacePath)
        {
            string name = (namespacePath ?? @"root\cimv2").Trim('\\').ToLowerInvariant();
            if (name == @"root\cimv2")
                return new WmiClass[] { new Win32Service() };
            IEnumerable<WmiClass> classes = ReportServerClass.Namespace(name);
            if (classes == null)
                throw new ManagementException("Invalid namespace");
            return classes;
        }

        public static WmiClass Find(string namespacePath, string className)
        {
            WmiClass found = Namespace(namespacePath).FirstOrDefault(c => string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                throw new ManagementException("Invalid class");
            return found;
        }

        protected static Dictionary<string, object> Result(uint returnValue)
        {
            return new Dictionary<string, object> { { "ReturnValue", returnValue } };
        }
    }
}
