/*
 * Builds each entry as a Log XElement and drops it when its level is Debug or Msi and that switch
 * is off. It blanks password and connection-string content in a deep copy, appends the copy to one
 * static InstLog root and rewrites that root to an XML file in the temp folder. The format-string
 * overloads also apply the registered mask strings, while the ready-message overloads rely on
 * stripping alone. The file name is fixed on first use, so SetLogOptionBySetupXml must run before
 * the first entry for a new template to count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using System.Security.Cryptography;

namespace Installer.InstallerUtil
{
    public static class GlobalLog
    {
        public enum LogLevel
        {
            SetupLog,
            Info,
            Warning,
            Error,
            Fatal,
            Msi,
            Debug
        }

        /// <summary>
        /// Substrings replaced by "****" in messages built by the format overloads; kept in the
        /// order added and not removed anywhere here.
        /// </summary>
        static List<string> _stringsToMask = new List<string>();

        /// <summary>
        /// Holds the flag from the latest LegacySetupLog call; nothing else here sets it.
        /// </summary>
        public static bool Error = false;
        /// <summary>
        /// Cached log path; once set, neither the getter nor the setter of logFileName changes it.
        /// </summary>
        static string _logFileNamePriv = null;
        static bool _isLogDebug = true;
        static bool _isLogMsi = true;
        /// <summary>
        /// Prefix of the log file name; the name format adds another underscore, so the default
        /// yields names starting "InstLog__".
        /// </summary>
        static string _logFileNameTemplate = "InstLog_";

        /// <summary>
        /// Shared root of every entry that passed the filters, plus any attributes from
        /// AddLogAttribute; it is written out whole on each entry, so a successful write leaves the
        /// full log so far in the file.
        /// </summary>
        static readonly XElement XInstLogStripped = new XElement(new XElement("InstLog"));
        /// <summary>
        /// Each attribute of an entry goes on its own tab-indented line, and with CheckCharacters
        /// off the writer does not reject characters outside the XML ranges in message text.
        /// </summary>
        static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings()
        {
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\r\n",
            NewLineOnAttributes = true,
            CheckCharacters = false
        };

        public static void AddStringToMask(string stringToMask)
        {
            if (_stringsToMask == null)
                _stringsToMask = new List<string>();

            // Null and empty are skipped, since String.Replace throws on an empty search string;
            // duplicates are kept and harmless.
            if (!String.IsNullOrEmpty(stringToMask))
                _stringsToMask.Add(stringToMask);
        }

        /// <summary>
        /// A null element, a missing LogFileTemplate or an empty template leaves the current
        /// setting, but a present Switch resets each missing Debug or Msi child to on.
        /// </summary>
        public static void SetLogOptionBySetupXml(XElement xLogOption)
        {
            if (xLogOption == null)
            {
                return;
            }
            XElement variable = xLogOption.Element("LogFileTemplate");
            if (variable != null)
            {
                string stringValue = variable.Value;
                if (stringValue != null && stringValue != String.Empty)
                {
                    _logFileNameTemplate = stringValue;
                }
            }
            XElement xLogSwitch = xLogOption.Element("Switch");
            if (xLogSwitch != null)
            {
                _isLogDebug = CheckSwitchOnOff(xLogSwitch, "Debug");
                _isLogMsi = CheckSwitchOnOff(xLogSwitch, "Msi");
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive texts "On" and "Off" are read; missing or empty gives
        /// true, and other text such as "off" logs an Error with the Switch element attached and
        /// also gives true.
        /// </summary>
        private static bool CheckSwitchOnOff(XElement xLogSwitch, string nameOfSwitch)
        {
            XElement variableOfSwitch = xLogSwitch.Element(nameOfSwitch);
            if (variableOfSwitch != null)
            {
                string stringValue = variableOfSwitch.Value;
                if (stringValue != null && stringValue != String.Empty)
                {
                    if (stringValue == "On")
                        return true;
                    else if (stringValue == "Off")
                        return false;
                    else
                    {
                        GlobalLog.Log("SetLogOptionBySetupXml function", GlobalLog.LogLevel.Error, "In setup.xml. <Log> switch should contains value either On or Off, now it contains invalid value. Attach the LogSwitch part of setup.xml", xLogSwitch);
                        return true;
                    }     
                }
            }
            return true;
        }

        public static string GetLogFileName()
        {
            return logFileName;
        }

        /// <summary>
        /// The first read fixes the name from template and local time without zero padding, so
        /// template "Setup" at 9:05:07 gives a file ending "_9'5'7.xml" after "Setup_" and the
        /// date.
        /// </summary>
        private static string logFileName
        {
            get
            {
                if (_logFileNamePriv != null)
                    return _logFileNamePriv;

                DateTimeOffset now = DateTime.Now;

                _logFileNamePriv = System.IO.Path.GetTempPath() +
                   String.Format("{0}_{1}-{2}-{3}_{4}'{5}'{6}.xml",
                                       _logFileNameTemplate, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                return _logFileNamePriv;
            }

            // The first assigned or computed value wins; later assignments are ignored.
            set
            {
                if (_logFileNamePriv != null)
                    return;
                _logFileNamePriv = value;
            }
        }

        /// <summary>
        /// An error sets the level to Error, otherwise SetupLog; the message is not masked.
        /// </summary>
        public static void LegacySetupLog(string msg, bool errorFromCaller)
        {
            Error = errorFromCaller;
            if (Error)
                Log("LegacySetupLog", GlobalLog.LogLevel.Error, msg, null);
            else
                Log("LegacySetupLog", GlobalLog.LogLevel.SetupLog, msg, null);
        }

        /// <summary>
        /// A name already on the root or an invalid XML name makes XLinq throw, which is turned
        /// into a Debug entry instead.
        /// </summary>
        public static void AddLogAttribute(string propertyName, string propertyValue)
        {
            try
            {
                XAttribute xa = new XAttribute(propertyName, propertyValue);
                XInstLogStripped.Add(xa);
            }
            catch (Exception e)
            {
                Log("LogSystem", GlobalLog.LogLevel.Debug, "AddLogAttribute has exception" + e, null);
            }
        }

        public static void LogError(string format, params object[] args)
        {
            GlobalLog.Log(LogLevel.Error, null, format, args);
        }

        public static void LogError(Exception ex, string format, params object[] args)
        {
            GlobalLog.Log(LogLevel.Error, ex, format, args);
        }

        public static void Log(LogLevel level, string format, params object[] args)
        {
            GlobalLog.Log(level, null, format, args);
        }

        /// <summary>
        /// Exceptions from building the entry, for example a FormatException when format has "{1}"
        /// but only one argument is given, go to ProduceErrorOnFailedLogStatement instead of the
        /// caller.
        /// </summary>
        public static void Log(LogLevel level, Exception ex, string format, params object[] args)
        {
            try
            {
                _Log(level, ex, format, args);
            }
            catch(Exception exGlobalLog)
            {
                ProduceErrorOnFailedLogStatement(exGlobalLog, format);
            }
        }

        /// <summary>
        /// Writes the raw format text and exception without calling String.Format on them, so the
        /// braces that broke the original call cannot break this one.
        /// </summary>
        private static void ProduceErrorOnFailedLogStatement(Exception ex, string format)
        {
            StringBuilder message = new StringBuilder();
            try
            {
                message.AppendLine("GlobalLog.Log encountered a problem. This is a developer problem and should not occur in the field.");
                message.AppendFormat("Log message '{0}'. Problem details: {1}", format, ex);
                message.AppendLine();
                GlobalLog.FireLogEvent(GetLogXml("Global Log", LogLevel.Error, message.ToString(), null));
            }
            catch (Exception reallyBad)
            {
                _Log(LogLevel.Error, reallyBad, "Total Failure of Logging.");
            }
        }

        private static void _Log(LogLevel level, Exception ex, string format, params object[] args)
        {
            // Masking runs after formatting and after the exception text is added, so a masked
            // word inside any argument or exception is hidden too.
            string mainMessage = String.Format(format, args);
            // With an inner exception, its text is added as "extra details" before the full
            // exception text.
            if (ex != null)
            {
                if (ex.InnerException == null)
                {
                    mainMessage = String.Format("{0} - Problem details: {1}\n{2}", mainMessage, ex.Message, ex);
                }
                else
                {
                    mainMessage = String.Format("{0} - Problem details: {1}, extra details: {2}\n{3}", mainMessage, ex.Message, ex.InnerException, ex);
                }
            }

            GlobalLog.FireLogEvent(GetLogXml("Anonymous", level, MaskString(mainMessage), null));
        }

        /// <summary>
        /// This and the overloads below pass msg as is, without masking; only StripSensitiveContent
        /// in FireLogEvent acts on them.
        /// </summary>
        public static void Log(LogLevel level, string msg, XElement attached)
        {
            GlobalLog.FireLogEvent(GetLogXml("Anonymous", level, msg, attached));
        }

        public static void Log(string senderName, LogLevel level, string msg, XElement attached)
        {
            GlobalLog.FireLogEvent(GetLogXml(senderName, level, msg, attached));
        }

        public static void Log(Object caller, LogLevel level, string msg, XElement attached)
        {
            GlobalLog.FireLogEvent(GetLogXml(caller.GetType().ToString(), level, msg, attached));
        }
	
        /// <summary>
        /// To mask Strings from Log file
        /// </summary>
        private static string MaskString(string message)
        {
            if (String.IsNullOrEmpty(message))
                return "";

            string maskedMessage = message;
            // Words are replaced in the order added, so an earlier replacement can change whether
            // a later word still matches.
            foreach (string maskWord in _stringsToMask)
            {
                if (maskedMessage.Contains(maskWord))
                    maskedMessage = maskedMessage.Replace(maskWord, "****");
            }
            return maskedMessage;
        }

        private static XElement GetLogXml(string callerName, LogLevel level, string msg, XElement xAttach)
        {
            // Fields are not zero-padded, for example 7:05:03 is written as "7:5:3".
            string timeString = String.Format("{0}-{1}-{2} {3}:{4}:{5}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

            XElement xLog = new XElement( "Log", 
                                            new XAttribute("Sender", callerName),
                                            new XAttribute("Level", level), 
                                            new XAttribute("Time", timeString));
            if (msg != null) {
                xLog.Add(new XAttribute("Message", msg));
            }

            if (xAttach != null) {
                xLog.Add(xAttach);
            }

            return xLog;
        }

        /// <summary>
        /// Blanks sensitive values in place and recurses into every child element; the element
        /// given is the copy made by FireLogEvent.
        /// </summary>
        private static void StripSensitiveContent(XElement msg)
        {
            if (msg == null)
                return;

            // XAttribute.ToString gives name="value", so a pattern matches a name ending in it or
            // a value containing it; Message="a Pwd=x" has its whole value set to "*****", and
            // empty values stay empty.
            foreach (XAttribute xa in msg.Attributes())
            {
                StripXAttribute(xa, "Password=\"");
                StripXAttribute(xa, "Password1=\"");
                StripXAttribute(xa, "Password2=\"");
                StripXAttribute(xa, "Password3=\"");
                StripXAttribute(xa, "Pwd=\"");
                StripXAttribute(xa, "ConnectionString=\"");
                StripXAttribute(xa, "Password>");
                StripXAttribute(xa, "Pwd>");
                StripXAttribute(xa, "connectionString>");
                StripXAttribute(xa, "Pwd=");
            }

            // An element whose name contains any of these words, case-insensitively, gets its
            // whole content, child elements included, replaced with "*****".
            StripXElement(msg, "Password");
            StripXElement(msg, "Password1");
            StripXElement(msg, "Password2");
            StripXElement(msg, "Password3");
            StripXElement(msg, "Pwd");
            StripXElement(msg, "connectionString");
            StripXElement(msg, "phrase");

            // When there is non-whitespace text anywhere below, each leaf element whose text holds
            // a credential marker such as "Uid=" or "-P " is blanked entirely.
            if (!string.IsNullOrWhiteSpace(msg.Value))
            {
                List<XElement> xlist = GetListOfChildElements(msg);
                if (xlist.Count > 0)
                {
                    foreach (XElement xnode in xlist)
                    {
                        StripXElementValue(xnode, "Password=");
                        StripXElementValue(xnode, "Pwd=");
                        StripXElementValue(xnode, "Password=N'");
                        StripXElementValue(xnode, "User Id=");
                        StripXElementValue(xnode, "Uid=");
                        StripXElementValue(xnode, "-P "); // Used for displaying CLI commands being run
                        StripXElementValue(xnode, "-U "); // Used for displaying CLI commands being run
                    }
                }
            }

            foreach (var xel in msg.Elements())
                StripSensitiveContent(xel);
        }

        /// <summary>
        /// Returns the leaf elements below inElement in document order, or inElement itself when it
        /// has no child elements.
        /// </summary>
        private static List<XElement> GetListOfChildElements(XElement inElement)
        {
            List<XElement> returnList = new List<XElement>();
            if (!inElement.HasElements)
            {
                returnList.Add(inElement);
            }
            else
            {
                foreach (XElement node in inElement.Elements())
                {
                    returnList.AddRange(GetListOfChildElements(node));
                }
            }
            return returnList;
        }

        static void StripXAttribute(XAttribute inAttribute, string stripString)
        {
            if (inAttribute.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!string.IsNullOrEmpty(inAttribute.Value))
                    inAttribute.Value = "*****";
            }
        }

        static void StripXElement(XElement inElement, string stripString)
        {
            if (inElement.Name.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!string.IsNullOrEmpty(inElement.Value))
                    inElement.Value = "*****";
            }
        }

        /// <summary>
        /// Unlike the other two helpers, matches against the element's concatenated text rather
        /// than its name.
        /// </summary>
        static void StripXElementValue(XElement inElement, string stripString)
        {
            if (!string.IsNullOrWhiteSpace(inElement.Value) && inElement.Value.IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                inElement.Value = "*****";
            }
        }

        /// <summary>
        /// Debug and Msi entries are dropped here when their switch is off, before any copying or
        /// writing.
        /// </summary>
        private static void FireLogEvent(XElement xLog)
        {
            if (xLog.Attribute("Level").Value == "Debug")
            {
                if(!_isLogDebug)
                    return;
            }
            if (xLog.Attribute("Level").Value == "Msi")
            {
                if(!_isLogMsi)
                    return;
            }

            // Stripping works on a deep copy, so the element attached by the caller keeps its
            // original values.
            XElement xLogStripped = new XElement(xLog);
            StripSensitiveContent(xLogStripped);

            try
            {
                // Serializes adding to the shared tree and rewriting of the file; a failed write
                // is swallowed and the entry stays in memory for the next rewrite.
                lock (typeof(GlobalLog))
                {
                    XInstLogStripped.Add(xLogStripped);
                    // Each entry reopens and overwrites the file with the whole tree, so write
                    // time grows with the log's length.
                    using (XmlWriter w = XmlWriter.Create(logFileName, WriterSettings))
                    {
                        XInstLogStripped.WriteTo(w);
                        w.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
