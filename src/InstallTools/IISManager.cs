/*
 * Configures a local IIS web server during setup through two interfaces: the metabase, reached
 * with DirectoryEntry, for virtual directories and application pools, and the ServerManager API
 * for pool lookup, site bindings and certificates. It also writes per-user registry keys for a
 * site address, sets static-content expiry by running a given command tool, and fires a HEAD
 * request at a page. Each bool method checks its required arguments first, logs through GlobalLog,
 * and returns false on bad input or any caught exception. Most of them also return true when the
 * target already exists, or for a delete is already gone, so they can be rerun. The class has only
 * constants and no fields, so calls share no state and need no set order.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using Installer.InstallerUtil;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    /// <summary>
    /// Tool to manage setting and reading configuration data for IIS.
    /// </summary>
    public class IISManager
    {
        /// <summary>
        /// Hardcoded value for the "File Already Exists" error code.
        /// </summary>
        private const string FileAlreadyExistsErrorCode = "0x800700B7";

        /// <summary>
        /// Hardcoded value for the 'VirtualDirectory' schema name
        /// </summary>
        private const string VirDirSchemaName = "IIsWebVirtualDir";

        /// <summary>
        /// Hardcoded value to be used when building an <see cref="DirectoryEntry"/> object that reads the IIS Server configuration.
        /// </summary>
        private const string ServerPath = "IIS://localhost/W3SVC/1";

        /// <summary>
        /// Registry key in which to place EscDomains such that they will run assemblies that take longer then default to load, @src http://support.microsoft.com/?kbid=2402915
        /// </summary>
        private const string SecurityConfigZoneRegKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\EscDomains\{0}";

        /// <summary>
        /// Used to create a virtual directory which contains a web.config pointed to the default web_main config.
        /// </summary>
        /// <param name="nameDirectory">Name of the directory to be generated</param>
        /// <param name="realPath">Path to the directory</param>
        /// <param name="defaultDoc">Default document to serve</param>
        public bool CreateVirtualDirectory(string nameDirectory, string realPath, string defaultDoc)
        {
            // Name and path are required, but defaultDoc is not checked, so a null or blank
            // default document is written through as given.
            if (string.IsNullOrWhiteSpace(nameDirectory))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "CreateVirtualDirectory was passed an empty directory name.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(realPath))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "CreateVirtualDirectory was passed an empty real path.");
                return false;
            }

            try
            {
                // Opens site 1 on localhost, finds its "Root" virtual directory and adds the new
                // child under it; the three nested usings dispose every entry even when a step
                // throws.
                using (var rootDirEntry = new DirectoryEntry(ServerPath))
                using (var webRoot = rootDirEntry.Children.Find("Root", VirDirSchemaName))
                using (DirectoryEntry entry = webRoot.Children.Add(nameDirectory, VirDirSchemaName))
                {
                    // Setting [0] replaces the first value of each metabase property, while Path
                    // is inserted at position 0; together these flags let the directory serve
                    // reads, scripts and executables.
                    entry.Properties["AccessRead"][0] = true;
                    entry.Properties["AccessScript"][0] = true;

                    entry.Properties["Path"].Insert(0, realPath);
                    entry.Properties["AccessExecute"][0] = true; //HTTP_PROP_ACCESS_EXECUTE

                    entry.Properties["AppIsolated"].Value = 2; //MD_APP_ISOLATED_OOP_POOLED, see: http://msdn.microsoft.com/en-us/library/ms525094(v=vs.90).aspx
                    entry.Properties["DefaultDoc"][0] = defaultDoc; //MD_DEFAULT_DOC

                    // AppCreate makes the new directory an application before anything is saved;
                    // the commits then run from the new entry up through Root to the server node.
                    entry.Invoke("AppCreate", true);
                    entry.CommitChanges();

                    webRoot.CommitChanges();
                    rootDirEntry.CommitChanges();
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // A duplicate name surfaces as a COMException whose text contains
                // FileAlreadyExistsErrorCode; that case counts as success so a repeated install
                // does not fail. The match is made on the whole ToString text, not on an error
                // code property.
                if (e.ToString().Contains(FileAlreadyExistsErrorCode))
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Virtual Directory '{0}' already exists.", nameDirectory);
                    return true;
                }

                GlobalLog.LogError(e, "COM related problem while adding Virtual Directory: {0}", nameDirectory);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, including a missing Root node, ends here and yields false.
                GlobalLog.LogError(ex, "Problem adding Virtual Directory: {0}", nameDirectory);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Required checker to see if we actually need to do this.
        /// </summary>
        /// <param name="appPoolName">Name of the app pool we created.</param>
        /// <returns>Status of the application pool existing.</returns>
        private static bool CheckAppPoolExists(string appPoolName)
        {
            //create connection to remote app pool
            using (ServerManager iisAppPools = new ServerManager())
            {
                // Names are compared ordinally ignoring case, so "MyPool" matches an existing
                // "mypool"; the ServerManager is disposed as soon as the answer is known.
                return iisAppPools.ApplicationPools.Any(pool => String.Compare(pool.Name, appPoolName, StringComparison.OrdinalIgnoreCase) == 0);
            }
        }
        /// <summary>
        /// Creates an application pool on the IIS server.
        /// </summary>
        /// <param name="metabasePath">IIS metabase path where the pool should be created</param>
        /// <param name="appPoolName">The name of the new application pool</param>
        /// <returns><c>true</c> if the pool was created; otherwise, <c>false</c>.</returns>
        /// <remarks>
        /// For more about metabase paths,
        /// see <see href="http://msdn2.microsoft.com/en-us/library/ms525591.aspx">this MSDN article</see>.
        /// </remarks>
        public bool CreateAppPool(string metabasePath, string appPoolName)
        {
            if (string.IsNullOrWhiteSpace(metabasePath))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "CreateAppPool was passed an empty metabase path.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(appPoolName))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "CreateAppPool was passed an empty App Pool Name.");
                return false;
            }

            try
            {
                if (!metabasePath.EndsWith("/W3SVC/AppPools"))
                {
                    GlobalLog.LogError("CreateAppPool: Invalid Base App Pool Path '{0}'; application pools can only be created in the */W3SVC/AppPools node.", metabasePath);
                    return false;
                }

                using (var appPoolsNode = new DirectoryEntry(metabasePath))
                {
                    // The check goes through ServerManager and looks at every pool on the server,
                    // not just the children of metabasePath.
                    if (CheckAppPoolExists(appPoolName))
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Info, "CreateAppPool: Application pool '{0}' already exists.", appPoolName);
                        return true;
                    }

                    DirectoryEntries children = appPoolsNode.Children;
                    // Only the name and the IIsApplicationPool schema class are given; no pool
                    // properties are set before the commit.
                    using (DirectoryEntry newpool = children.Add(appPoolName, "IIsApplicationPool"))
                    {
                        newpool.CommitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "CreateAppPool encountered a problem creating app pool '{0}' at path '{1}'", appPoolName, metabasePath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes a named virtual directory from Root of site 1; a directory that is not there
        /// counts as success, since the end state is the same.
        /// </summary>
        public bool DeleteVirtualDirectory(string nameDirectory)
        {
            if (string.IsNullOrWhiteSpace(nameDirectory))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "SetVirtualDirectoryExecutePermissions was passed an empty directory name.");
                return false;
            }

            try
            {
                
                // Unlike CreateVirtualDirectory, lookups go through GetDirectoryEntry, which
                // returns null rather than throwing, so a missing Root or child is handled by the
                // null checks below.
                using (var rootDirEntry = new DirectoryEntry(ServerPath))
                using (var webRoot = GetDirectoryEntry(rootDirEntry, "Root"))
                {
                    if (webRoot == null)
                    {
                        GlobalLog.LogError("DeleteVirtualDirectory '{0}' encountered a problem, could not find IIS 'Root' directory.", nameDirectory);
                        return false;
                    }

                    using (var entry = GetDirectoryEntry(webRoot, nameDirectory))
                    {
                        if (entry == null)
                        {
                            return true;
                        }

                        // DeleteTree removes the entry with all of its children; the parent is
                        // committed afterwards.
                        entry.DeleteTree();

                        webRoot.CommitChanges();
                    }
                }

            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "DeleteVirtualDirectory encountered a problem removing '{0}'", nameDirectory);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates or reuses a key for the given site under the current user's ZoneMap EscDomains
        /// key and sets its http and https values to 2.
        /// </summary>
        public bool AddSitesToSecurityConfigZone(string websiteUrl)
        {
            if (string.IsNullOrWhiteSpace(websiteUrl))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSitesToSecurityConfigZone was passed an empty website Url.");
                return false;
            }

            try
            {
                string domain = CommonClass.RemoveWhiteSpace(websiteUrl);
                // Whatever RemoveWhiteSpace returns becomes the last key segment in place of {0};
                // nothing else is stripped here, so any scheme or path still in the text becomes
                // part of the key name.
                string keyName = string.Format(SecurityConfigZoneRegKey, domain);

                // CreateSubKey opens the key if it exists or creates it along with missing
                // parents, so repeated calls just overwrite the same two values.
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(keyName))
                {
                    if (regKey == null)
                    {
                        GlobalLog.LogError("AddSitesToSecurityConfigZone could not open regitery key '{0}'", keyName);
                        return false;
                    }

                    regKey.SetValue("http", 2);
                    regKey.SetValue("https", 2);
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "AddSitesToSecurityConfigZone on url '{0}' encountered a problem", websiteUrl);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a binding with the given protocol and "ip:port:host" information to a named site
        /// unless an identical binding is already there; hostHeader is the only optional part.
        /// </summary>
        public bool AddSiteBinding(string siteName, string ipAddress, string tcpPort, string hostHeader, string protocol)
        {

            if (string.IsNullOrWhiteSpace(siteName))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSiteBinding was passed an empty Site Name.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSiteBinding was passed an empty IP Address.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(tcpPort))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSiteBinding was passed an empty TCP Port.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(protocol))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSiteBinding was passed an empty protocol.");
                return false;
            }
            
            try
            {
                using (var serverManager = new ServerManager())
                {
                    Site site = serverManager.Sites[siteName];

                    if (site == null)
                    {
                        GlobalLog.LogError("AddSiteBinding was passed site name '{0}' which could not be resolved into a site.", siteName);
                        return false;
                    }

                    // For example ipAddress "*", tcpPort "443" and an empty hostHeader give
                    // "*:443:"; a null hostHeader formats as empty in the same way.
                    string bindingInfo = String.Format("{0}:{1}:{2}", ipAddress, tcpPort, hostHeader);
                    // Both fields are compared with case-sensitive ordinal equality, so "HTTP" and
                    // "http" count as different bindings and a second one would be added.
                    if (site.Bindings.Any(b => (b.Protocol == protocol) && (b.BindingInformation == bindingInfo)))
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Info, "AddSiteBinding binding '{0}' already exists on site {1}.", bindingInfo, siteName);
                        return true;
                    }

                    //Now define a new binding
                    var newBinding = site.Bindings.CreateElement();
                    newBinding.Protocol = protocol;
                    newBinding.BindingInformation = bindingInfo;

                    //add the new binding
                    site.Bindings.Add(newBinding);
                    // Nothing reaches the server configuration until this commit; an exception
                    // before it leaves the site unchanged.
                    serverManager.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "AddSiteBinding encountered a problem");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Has no argument checks or exception handling of its own; cmd is the executable run by
        /// WinUtilities, and appPath names the config location both commands change.
        /// </summary>
        public string SetStaticContentExpiration(string cmd, string appPath, string secondsToAddToCurrentTime)
        {
            var executeTool = new WinUtilities();
            string expiryDate = executeTool.GetTimeInFullDateTimePattern(secondsToAddToCurrentTime);

            // The first run switches the clientCache mode to UseExpires and the second sets
            // httpExpires to the computed date. The two outputs are joined with no separator and
            // returned for the caller to inspect.
            string outputCacheControl = executeTool.RunExecutable(cmd, String.Format("set config \"{0}\" -section:system.webServer/staticContent /clientCache.cacheControlMode:\"{1}\"", appPath, "UseExpires"));
            string outputHttpExpires = executeTool.RunExecutable(cmd, String.Format("set config \"{0}\" -section:system.webServer/staticContent /clientCache.httpExpires:\"{1}\"", appPath, expiryDate));

            return outputCacheControl + outputHttpExpires;
        }

        /// <summary>
        /// Finds the binding that matches the protocol and "ip:port:host" text, built as in
        /// AddSiteBinding so the same arguments must be passed, and attaches a certificate through
        /// the binding's AddSslCertificate configuration method.
        /// </summary>
        public bool AddSSLCertificate(string siteName, string ipAddress, string tcpPort, string hostHeader, string protocol, string certHash, string certStore)
        {
            if (string.IsNullOrWhiteSpace(siteName))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSSLCertificate was passed an empty site name.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(certHash))
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "AddSSLCertificate was passed an certHash.");
                return false;
            }

            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    Site site = serverManager.Sites[siteName];

                    string bindingInfo = String.Format("{0}:{1}:{2}", ipAddress, tcpPort, hostHeader);
                    // Equals is ordinal and case-sensitive, so the protocol and host header must
                    // match the stored binding exactly.
                    var binding = site.Bindings.FirstOrDefault(b => b.Protocol.Equals(protocol) && b.BindingInformation.Equals(bindingInfo));

                    if (binding == null)
                    {
                        GlobalLog.LogError("AddSSLCertificate bindings for site {0} could not be found.", siteName);
                        return false;
                    }

                    // Any existing hash, even one for a different certificate, counts as done; it
                    // is left in place and true is returned.
                    if (binding.CertificateHash != null)
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Info, "AddSSLCertificate site {0} already has certificate set.", siteName);
                        return true;
                    }

                    var method = binding.Methods["AddSslCertificate"];
                    if (method == null)
                    {
                        GlobalLog.LogError("AddSSLCertificate binding had no 'AddSslCertificate' method. Can not proceed in adding cert to site {0}", siteName);
                        return false;
                    }

                    // The hash and store name are passed as input attributes and Execute runs the
                    // method against the server; CommitChanges is not called afterwards.
                    ConfigurationMethodInstance methodInstance = method.CreateInstance();
                    methodInstance.Input.SetAttributeValue("certificateHash", certHash);
                    methodInstance.Input.SetAttributeValue("certificateStoreName", certStore); //this value is case sensitive
                    methodInstance.Execute();
                }

            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "AddSSLCertificate encountered a problem adding cert to site '{0}'", siteName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to read a given directory from a given starting point.
        /// </summary>
        /// <param name="parent">Parent directory to look into.</param>
        /// <param name="directoryName">Name of the content we're looking for.</param>
        /// <returns>An instance of DirectoryEntry if found or null if not found.</returns>
        private static DirectoryEntry GetDirectoryEntry(DirectoryEntry parent, string directoryName)
        {
            // Keeps only IIsWebVirtualDir children whose name matches, compared case-insensitively
            // with the invariant culture, and returns the first one or null; an entry of another
            // schema class with the same name is skipped.
            var entry = parent.Children
                .OfType<DirectoryEntry>()
                .Where(child => String.Compare(VirDirSchemaName, child.SchemaEntry.Name,StringComparison.InvariantCultureIgnoreCase) == 0)
                .Where(child => String.Compare(directoryName, child.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                .FirstOrDefault();

            return entry;
        }
    
        /// <summary>
        /// Sends a HEAD request to the given URL and does not wait for the reply; failures while
        /// starting the request are logged rather than thrown, and nothing is returned.
        /// </summary>
        public void TouchWebPage(string webPagePath)
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(webPagePath);
                request.Method = "HEAD";
                // The request is started asynchronously, so setup does not wait for the page; the
                // callback only ends the request and closes its response.
                request.BeginGetResponse(result =>
                {
                    try
                    {
                        request.EndGetResponse(result).Close();
                    }
                    catch (WebException ex)
                    {
                        // An HTTP error status still carries a response, which is closed here to
                        // free the connection; other WebExceptions raised in the callback are
                        // ignored.
                        if (ex.Response != null)
                        {
                            ex.Response.Close();
                        }
                    }
                }, null);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "TouchWebPage encountered a problem sending request to '{0}'", webPagePath);
            }
        }
    }
}
