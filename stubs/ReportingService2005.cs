// Stand-in for the Reporting Services web service (ReportService2005.asmx): the generated proxy
// (namespace Installer.InstallTools.RS2005) together with the report server behind it. It answers only
// at http://<this machine>[:80]/<virtual directory>/ReportService2005.asmx, where the virtual directory
// is an installed instance's report server directory (set through the WMI stand-in, ReportServer.cs);
// elsewhere it throws a WebException, as an unreachable server does. Item policies (of the root folder),
// system policies and system properties are kept with the instance; a fresh report server gives
// BUILTIN\Administrators the Content Manager and System Administrator roles, and has the built-in roles.
namespace Installer.InstallTools.RS2005
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Web.Services.Protocols;
    using Stubs;

    public enum SecurityScopeEnum
    {
        System,
        Catalog,
        Model,
        All
    }

    public class Role
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class Policy
    {
        public string GroupUserName { get; set; }

        public Role[] Roles { get; set; }
    }

    public class Property
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class ReportingService2005
    {
        private static readonly Role[] CatalogRoles =
        {
            new Role { Name = "Browser", Description = "May view folders and reports and subscribe to reports." },
            new Role { Name = "Content Manager", Description = "May manage content in the report server." },
            new Role { Name = "My Reports", Description = "May publish reports and manage their own folder." },
            new Role { Name = "Publisher", Description = "May publish reports to the report server." },
            new Role { Name = "Report Builder", Description = "May view report definitions." }
        };

        private static readonly Role[] SystemRoles =
        {
            new Role { Name = "System Administrator", Description = "May administer the report server." },
            new Role { Name = "System User", Description = "May view the report server's properties." }
        };

        public string Url { get; set; }

        public ICredentials Credentials { get; set; }

        public bool PreAuthenticate { get; set; }

        public int Timeout { get; set; }

        public Role[] ListRoles(SecurityScopeEnum securityScope)
        {
            Server();
            return securityScope == SecurityScopeEnum.System ? SystemRoles : securityScope == SecurityScopeEnum.Catalog ? CatalogRoles : new Role[0];
        }

        public Policy[] GetPolicies(string item, out bool inheritParent)
        {
            inheritParent = false;
            return Read(Server(), "Policies" + item, "Content Manager");
        }

        public void SetPolicies(string item, Policy[] policies)
        {
            Write(Server(), "Policies" + item, policies, CatalogRoles);
        }

        public Policy[] GetSystemPolicies()
        {
            return Read(Server(), "SystemPolicies", "System Administrator");
        }

        public void SetSystemPolicies(Policy[] policies)
        {
            Write(Server(), "SystemPolicies", policies, SystemRoles);
        }

        public void SetSystemProperties(Property[] properties)
        {
            ReportServerInstance instance = Server();
            foreach (Property property in properties)
                instance["SystemProperty." + property.Name] = property.Value;
        }

        /// <summary>The instance whose report server directory the URL names, if the web service runs.</summary>
        private ReportServerInstance Server()
        {
            var url = new Uri(Url);
            string[] segments = url.AbsolutePath.Trim('/').Split('/');
            bool local = url.IsLoopback || url.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            ReportServerInstance instance = ReportServerInstance.Installed("9").Concat(ReportServerInstance.Installed("10")).FirstOrDefault(i =>
                segments.Length == 2 && segments[0].Equals(i.Text("VirtualDirectoryReportServer"), StringComparison.OrdinalIgnoreCase) && i.Text("EnableWebService") != "False");
            if (!local || url.Port != 80 || instance == null || !segments[1].Equals("ReportService2005.asmx", StringComparison.OrdinalIgnoreCase))
                throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
            return instance;
        }

        /// <summary>Stored as "user|role,role"; a fresh server has BUILTIN\Administrators with the given role.</summary>
        private static Policy[] Read(ReportServerInstance instance, string name, string administratorRole)
        {
            string[] stored = instance[name] == null ? new[] { @"BUILTIN\Administrators|" + administratorRole } : instance.List(name);
            return stored.Select(policy => policy.Split('|')).Select(parts => new Policy
            {
                GroupUserName = parts[0],
                Roles = parts[1].Split(',').Select(role => new Role { Name = role }).ToArray()
            }).ToArray();
        }

        /// <summary>A local user's name is stored as MACHINE\name; unknown users and roles are refused.</summary>
        private static void Write(ReportServerInstance instance, string name, Policy[] policies, Role[] roles)
        {
            instance[name] = policies.Select(policy =>
            {
                string user = policy.GroupUserName;
                if (!user.StartsWith(@"BUILTIN\", StringComparison.OrdinalIgnoreCase))
                {
                    if (!StandInMachine.IsLocalUser(user))
                        throw new SoapException("The user or group name '" + user + "' is not recognized.", SoapException.ClientFaultCode);
                    user = Environment.MachineName + "\\" + user.Substring(user.IndexOf('\\') + 1);
                }
                Role unknown = policy.Roles.FirstOrDefault(role => !roles.Any(r => r.Name == role.Name));
                if (unknown != null)
                    throw new SoapException("The role '" + unknown.Name + "' does not exist.", SoapException.ClientFaultCode);
                return user + "|" + string.Join(",", policy.Roles.Select(role => role.Name));
            }).ToArray();
        }
    }
}
