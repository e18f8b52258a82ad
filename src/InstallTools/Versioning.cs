/*
 * Answers installer version checks from three sources: a COM product-info object, a product's
 * uninstall key under HKLM, and an XML product-info file. CheckForAllowedVersions compares the
 * COM-reported version with a pipe-separated list. CheckForNewerDisplayVersion reads the Completed
 * and DisplayVersion values through the private registry helpers. CompareProductInfoVersion scans
 * the file's node values. The public checks log and return false on empty input, and the two that
 * use the COM object or the file also turn exceptions into false.
 */
namespace Installer.InstallTools {
  using System;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text.RegularExpressions;
  using System.Xml;

  using Interop.PMLProductInfo;

  using Microsoft.Win32;

  using InstallerUtil;

  public class Versioning {
    /// <summary>
    /// Filled with the product name to form the subkey opened under HKLM, so "Foo" gives the
    /// Uninstall\Foo path.
    /// </summary>
    private const string UninstallRegKeyTemplate = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}";

    public bool CheckForAllowedVersions(string versionsAllowed) {
      if (string.IsNullOrEmpty(versionsAllowed)) {
        GlobalLog.Log(GlobalLog.LogLevel.Warning, "CheckForAllowedVersions was passed an empty paramater.");
        return false;
      }

      try {
        var versionsSplit = versionsAllowed.Split(new[] { '|' });
        // Select is deferred, so an entry like "21.x" only throws when Contains enumerates the
        // list at the end, and the catch then returns false. If the product version fails to parse
        // first, the list is never parsed.
        var versionsParsed = versionsSplit.Select(Version.Parse);

        var productInfoType = Type.GetTypeFromCLSID(new Guid("134F0653-8644-11D3-96AE-00C04F780824"));
        var productInfo = (ProductInfo)Activator.CreateInstance(productInfoType);
        var productInfoVersion = productInfo.ProductVersion;

        // NOTE: Try to parse Tabs version (21) / must contain a 2 digit e.g. 21.0.
        productInfoVersion = Regex.Replace(productInfoVersion, @"^(\d+)$", @"$1.0", RegexOptions.Singleline);

        Version productInfoVersionParsed;
        if (!Version.TryParse(productInfoVersion, out productInfoVersionParsed)) {
          GlobalLog.LogError(
            "CheckForAllowedVersions could not parse product info version: {0}",
            productInfoVersion);
          return false;
        }

        // Version equality compares all four parts, with unset ones held as -1. A product version
        // of "21" becomes 21.0 and matches an allowed "21.0" but not "21.0.0".
        return versionsParsed.Contains(productInfoVersionParsed);
      } catch (Exception ex) {
        GlobalLog.LogError(ex, "CheckForAllowedVersions encountered a problem");
        return false;
      }
    }

    public bool CheckForNewerDisplayVersion(string installProductName, string currentDisplayVersion) {
      if (string.IsNullOrEmpty(installProductName) || string.IsNullOrEmpty(currentDisplayVersion)) {
        GlobalLog.Log(GlobalLog.LogLevel.Warning, "CheckForNewerDisplayVersion was passed an empty paramater.");
        return false;
      }
      var isNewer = false;
      var uninstRegPath = string.Format(UninstallRegKeyTemplate, installProductName);
      // Both registry reads run before the test, each opening the key on its own. The result is
      // true only when Completed is 1 and the stored DisplayVersion is at least the given one.
      var isPriorInstallComplete = IsPriorInstallComplete(uninstRegPath);
      var isDisplayVersionAtLeastCurrent = IsDisplayVersionAtLeastCurrent(uninstRegPath, currentDisplayVersion);

      if (isPriorInstallComplete & isDisplayVersionAtLeastCurrent) {
        isNewer = true;
      }

      return isNewer;
    }

    public bool CompareProductInfoVersion(string prodInfoFile, string version) {
      if (string.IsNullOrEmpty(prodInfoFile) || string.IsNullOrEmpty(version)) {
        GlobalLog.LogError("CompareProductInfoVersion was passed an empty paramater.");
        return false;
      }

      if (!File.Exists(prodInfoFile)) {
        GlobalLog.LogError("CompareProductInfoVersion could not find file: {0}", prodInfoFile);
        return false;
      }

      try {
        using (var xmlTextReader = new XmlTextReader(prodInfoFile)) {
          // With no resolver and DTDs ignored, the reader loads no external entities or DTD while
          // scanning.
          xmlTextReader.XmlResolver = null;
          xmlTextReader.DtdProcessing = DtdProcessing.Ignore;
          while (xmlTextReader.Read()) {
            // Read does not visit attributes, and element nodes have an empty Value. The version
            // must appear as text, CDATA or a similar node and match exactly, case and whitespace
            // included.
            if (xmlTextReader.Value == version) {
              return true;
            }
          }
        }
      } catch (Exception ex) {
        GlobalLog.LogError(ex, "CompareProductInfoVersion encountered a problem");
      }

      return false;
    }

    private bool IsDisplayVersionAtLeastCurrent(string uninstRegPath, string currentDisplayVersion) {
      var priorDisplayVersion = GetValueFromHkeyLocalMachine(uninstRegPath, "DisplayVersion");
      var priorDisplayVersionAsVersion = CastStringToVersion(priorDisplayVersion);
      // Missing parts count as lower, so a prior 6.0 is below a current 6.0.0 and the check
      // returns false.
      var currentDisplayVersionAsVersion = CastStringToVersion(currentDisplayVersion);

      // This also returns true when the versions are equal. When both strings are missing or fail
      // to parse, both sides become 0.0 and it still returns true. The check in
      // CheckForNewerDisplayVersion still needs Completed to equal 1.
      return priorDisplayVersionAsVersion >= currentDisplayVersionAsVersion;
    }

    private static bool IsPriorInstallComplete(string uninstRegPath) {
      int completed;
      // A missing value reads as an empty string, so TryParse fails, leaves completed at 0, and
      // the result is false.
      int.TryParse(GetValueFromHkeyLocalMachine(uninstRegPath, "Completed"), out completed);

      return completed == 1;
    }

    private static string GetValueFromHkeyLocalMachine(string keyPath, string keyName) {
      using (var regKey = Registry.LocalMachine.OpenSubKey(keyPath)) {
        if (regKey == null) {
          return string.Empty;
        }

        // A missing subkey and a missing value both give an empty string. Otherwise the value's
        // ToString is returned, so a DWORD of 1 becomes "1".
        if (regKey.GetValueNames().Contains(keyName)) {
          return regKey.GetValue(keyName).ToString();
        }
      }

      return string.Empty;
    }

    private Version CastStringToVersion(string valueToCast) {
      try {
        if (!string.IsNullOrEmpty(valueToCast)) {
          // NOTE: Display Version is compared part by part, so 6.10 is greater than 6.9. A lone
          // major version gets ".0", as in CheckForAllowedVersions.
          return Version.Parse(Regex.Replace(valueToCast, @"^(\d+)$", @"$1.0", RegexOptions.Singleline));
        }
      } catch (Exception ex) {
        GlobalLog.LogError(ex, "CastStringToVersion encountered a problem");
      }

      // NOTE: If Display Version dosnt exist re-install is required, and any new version is greater than 0.
      return new Version(0, 0);
    }
  }
}
