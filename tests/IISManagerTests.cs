/*
 * Tests IISManager against metabase paths and ServerManager: virtual directories and application
 * pools by ADSI path, site bindings and their certificate hash, the ESC zone map registry entries,
 * appcmd calls for static content expiry, and a HEAD request to a page. Several calls are repeated
 * with other case or values to show that an existing item is kept and the call still returns true.
 * Empty or blank arguments give false.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Installer.InstallTools;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class IISManagerTests
    {
        private const string Root = "IIS://localhost/W3SVC/1/Root";
        private const string AppPools = "IIS://localhost/W3SVC/AppPools";
        private readonly IISManager iis = new IISManager();

        /// <summary>
        /// Names are compared with exact case.
        /// </summary>
        private static bool HasChild(string path, string name)
        {
            return new DirectoryEntry(path).Children.Cast<DirectoryEntry>().Any(child => child.Name == name);
        }

        private static Binding SiteBinding(string bindingInformation)
        {
            // Gives null when the Default Web Site has no binding with exactly this
            // address:port:host text.
            return new ServerManager().Sites["Default Web Site"].Bindings.FirstOrDefault(b => b.BindingInformation == bindingInformation);
        }

        [Fact]
        public void VirtualDirectoriesAreCreatedOnceAndDeleted()
        {
            Assert.True(iis.CreateVirtualDirectory("TsReports", "/srv/reports", "Default.aspx"));
            var entry = new DirectoryEntry(Root + "/TsReports");
            Assert.Equal("/srv/reports", entry.Properties["Path"].Value);
            Assert.Equal("/LM/W3SVC/1/Root/TsReports", entry.Properties["AppRoot"].Value);
            Assert.True(iis.CreateVirtualDirectory("TsReports", "/srv/other", "Default.aspx"));
            Assert.Equal("/srv/reports", new DirectoryEntry(Root + "/TsReports").Properties["Path"].Value);

            // Names match without case, and deleting a directory that is already gone still
            // returns true.
            Assert.True(iis.DeleteVirtualDirectory("tsreports"));
            Assert.False(HasChild(Root, "TsReports"));
            Assert.True(iis.DeleteVirtualDirectory("TsReports"));

            Assert.False(iis.CreateVirtualDirectory("", "/srv/reports", "Default.aspx"));
            Assert.False(iis.CreateVirtualDirectory("TsReports", " ", "Default.aspx"));
            Assert.False(iis.DeleteVirtualDirectory(""));
        }

        [Fact]
        public void AppPoolsAreCreatedOnlyUnderAppPools()
        {
            Assert.True(iis.CreateAppPool(AppPools, "TsPool"));
            Assert.Contains(new ServerManager().ApplicationPools, pool => pool.Name == "TsPool");
            Assert.True(iis.CreateAppPool(AppPools, "tspool"));
            Assert.Equal(1, new ServerManager().ApplicationPools.Count(pool => pool.Name.Equals("TsPool", StringComparison.OrdinalIgnoreCase)));

            // A parent other than the AppPools node is refused, and nothing is created there.
            Assert.False(iis.CreateAppPool("IIS://localhost/W3SVC/1", "TsOtherPool"));
            Assert.False(HasChild("IIS://localhost/W3SVC/1", "TsOtherPool"));
            Assert.False(iis.CreateAppPool("", "TsPool"));
            Assert.False(iis.CreateAppPool(AppPools, ""));
        }

        [Fact]
        public void SiteBindingsAndTheirCertificateAreAddedOnce()
        {
            Assert.True(iis.AddSiteBinding("Default Web Site", "*", "8443", "", "https"));
            Assert.True(iis.AddSiteBinding("default web site", "*", "8443", "", "https"));
            // The second call names the site in other case, finds the same site and adds no second
            // binding; *:8443: has an empty host part.
            Assert.Equal(1, new ServerManager().Sites["Default Web Site"].Bindings.Count(b => b.BindingInformation == "*:8443:"));
            Assert.Equal("https", SiteBinding("*:8443:").Protocol);
            Assert.NotNull(SiteBinding("*:80:"));

            Assert.True(iis.AddSSLCertificate("Default Web Site", "*", "8443", "", "https", "0A1B2C", "MY"));
            // The hex text becomes bytes two digits at a time: 0A1B2C gives 0x0A, 0x1B, 0x2C.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, SiteBinding("*:8443:").CertificateHash);
            Assert.True(iis.AddSSLCertificate("Default Web Site", "*", "8443", "", "https", "FFFF", "MY"));
            // A binding that already has a certificate keeps it; FFFF is not applied, though the
            // call returns true.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, SiteBinding("*:8443:").CertificateHash);

            // There is no binding on port 9443 to attach the certificate to.
            Assert.False(iis.AddSSLCertificate("Default Web Site", "*", "9443", "", "https", "0A1B2C", "MY"));
            Assert.False(iis.AddSSLCertificate("No Such Site", "*", "8443", "", "https", "0A1B2C", "MY"));
            Assert.False(iis.AddSSLCertificate("Default Web Site", "*", "8443", "", "https", "", "MY"));
            Assert.False(iis.AddSiteBinding("No Such Site", "*", "8443", "", "https"));
            Assert.False(iis.AddSiteBinding("Default Web Site", "*", "", "", "https"));
        }

        [Fact]
        public void AddSitesToSecurityConfigZoneMapsHttpAndHttps()
        {
            Assert.True(iis.AddSitesToSecurityConfigZone(" reports.example "));

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\EscDomains\reports.example"))
            {
                Assert.Equal(2, key.GetValue("http"));
                Assert.Equal(2, key.GetValue("https"));
            }
            Assert.False(iis.AddSitesToSecurityConfigZone(""));
        }

        [Fact]
        public void SetStaticContentExpirationRunsTheToolForCacheModeAndExpiry()
        {
            string appcmd = TestRun.ArgumentEcho(TestRun.NewFolder(), "appcmd.exe");

            // The returned text has one line per appcmd run: the cache mode first, then the
            // expiry.
            string[] lines = iis.SetStaticContentExpiration(appcmd, "Default Web Site/Reports", "3600").Split('\n');

            Assert.Equal("set config Default Web Site/Reports -section:system.webServer/staticContent /clientCache.cacheControlMode:UseExpires", lines[0]);
            // 12 is the length of "httpExpires:", so expiry is the text after it; it must lie
            // about 3600 seconds ahead, with 100 seconds allowed for delay and one for rounding.
            string expiry = lines[1].Substring(lines[1].IndexOf("httpExpires:", StringComparison.Ordinal) + 12);
            Assert.InRange(DateTime.Parse(expiry) - DateTime.Now, TimeSpan.FromSeconds(3500), TimeSpan.FromSeconds(3601));
        }

        [Fact]
        public void TouchWebPageSendsAHeadRequest()
        {
            // Port 0 lets the system pick a free port, which is released and then used for the
            // HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The wait for a request starts before TouchWebPage runs, so the request is
                // caught; Wait gives up after ten seconds.
                var request = listener.GetContextAsync();

                iis.TouchWebPage("http://127.0.0.1:" + port + "/Reports/Default.aspx");

                Assert.True(request.Wait(10000));
                Assert.Equal("HEAD", request.Result.Request.HttpMethod);
                Assert.Equal("/Reports/Default.aspx", request.Result.Request.Url.AbsolutePath);
                request.Result.Response.Close();
            }
            // An invalid URL must not throw.
            iis.TouchWebPage("not a url");
        }
    }
}
