/*
 * Static helpers for the application: they pick a localized resource set by the platform base
 * version, load embedded XML documents, select version-matched XML nodes, check whether a host is
 * reachable, post multipart uploads, expand bracketed path variables, format byte counts, retarget
 * log4net file appenders and launch a program elevated. The XML loaders all read their stream
 * through GetResource, which ends the process when the named manifest resource is absent. When
 * loading fails, a loader alerts, asks the application to exit and still returns its empty
 * document. The static logger is the only state the helpers share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;

using MELDEMEX.Core;
using MELDEMEX.Classes;

using System.Resources;
using System.Text.RegularExpressions;

namespace MELDEMEX.Tools
{
    class MELDEMEXTools
    {
        /// <summary>
        /// Shared by every helper here to record load failures.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(MELDEMEXTools));

        /// <summary>
        /// A new ResourceManager is built on each call: base version 2009.4 or later reads the FW
        /// set, and anything earlier, such as 2009.3, reads FDSWMQ. Versions compare by number, so
        /// 2009.10 selects FW. ResourceManager.GetString returns null for a name the set lacks.
        /// </summary>
        public static string GetLocaleString(string name)
        {
            ResourceManager Resources;
            if( CyveLiaClientTools.GetBaseVersion() >= new Version("2009.4") )
            {
                Resources = new ResourceManager("MELDEMEX.Locales.FW", Assembly.GetExecutingAssembly());
            }
            else
            {
                Resources = new ResourceManager("MELDEMEX.Locales.FDSWMQ", Assembly.GetExecutingAssembly());
            }
            return Resources.GetString(name);
        }

        #region Configuration

        /// <summary>
        /// Loads the configuration as an XmlDocument
        /// </summary>
        /// <returns>XML document</returns>
        public static XmlDocument GetConfigXmlDocument()
        {
            XmlDocument xmlConfig = new XmlDocument();
            // With no resolver, Load fetches no external DTD or entity that the document refers
            // to.
            xmlConfig.XmlResolver = null;
            try
            {
                xmlConfig.Load(GetResource("MELDEMEX.Embedded_Resources.FDSW_Diagnostic_Config.xml"));
            }
            catch (Exception e)
            {
                _logger.Error("Could not load Diagnostic resource.", e);

                Invoker.Alert("An unexpected error has occured.  Closing.", "", MessageBoxButtons.OK, MessageBoxIcon.None);
                // Application.Exit returns to the caller, so this method still goes on to return
                // the empty document.
                Application.Exit();
            }
            return (xmlConfig);
        }

        /// <summary>
        /// Returns the named manifest stream from this assembly. If the name is not found, the user
        /// is alerted and Environment.Exit(-1) ends the process, so the return after it is never
        /// reached. If the lookup throws, the exception is logged and null is returned, which makes
        /// a caller's Load throw into its own catch.
        /// </summary>
        public static Stream GetResource(string name)
        {
            Stream resource = null;
            try
            {
                resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                if (resource == null)
                {
                    Invoker.Alert("A fatal error has occurred, closing...", "Error", MessageBoxButtons.OK, MessageBoxIcon.None);
                    _logger.Error("Could not load Resource.");
                    Environment.Exit(-1);
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Exception loading resource.", e);
            }
            return (resource);
        }

        /// <summary>
        /// The first node at path whose start_version and end_version (major.minor; a missing or
        /// empty bound is open) take in the version's major.minor, compared as versions, so 2012.10
        /// comes after 2012.9.
        /// </summary>
        public static XmlNode SelectForVersion(XmlDocument doc, string path, Version version)
        {
            // Only major.minor is compared, so 2012.10.3.1 becomes 2012.10. That lies inside start
            // 2012.9 with no end, but a node bounded 2012.9 to 2012.9 is skipped. An attribute
            // value that is not a valid version makes the Version constructor throw.
            Version majorMinor = new Version(version.ToString(2));
            foreach (XmlNode node in doc.SelectNodes(path))
            {
                string start = node.Attributes["start_version"] == null ? "" : node.Attributes["start_version"].Value;
                string end = node.Attributes["end_version"] == null ? "" : node.Attributes["end_version"].Value;
                if ((start == "" || new Version(start) <= majorMinor) && (end == "" || new Version(end) >= majorMinor))
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Loads the permissions as an XmlDocument
        /// </summary>
        /// <returns>XML document</returns>
        public static XmlDocument GetPermissionsXmlDocument()
        {
            XmlDocument xmlConfig = new XmlDocument();
            xmlConfig.XmlResolver = null;
            try
            {
                xmlConfig.Load(GetResource("MELDEMEX.Embedded_Resources.Permissions.xml"));
            }
            catch (Exception e)
            {
                _logger.Error("Could not load permissions resource.", e);

                Invoker.Alert("An unexpected error has occured.  Closing.", "", MessageBoxButtons.OK, MessageBoxIcon.None);
                Application.Exit();
            }
            return (xmlConfig);
        }

        #endregion

        #region Connection Testers

        /// <summary>
        /// Returns false if any step throws, so a bad address reads as unreachable rather than as
        /// an error.
        /// </summary>
        public static bool TestConnection(string Host_IP, int Port)
        {
            System.Text.RegularExpressions.Regex ipTester;
            try
            {
                string pattern = @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";
                ipTester = new System.Text.RegularExpressions.Regex(pattern);
                if (ipTester.IsMatch(Host_IP, 0))
                    return TDT_PortPathTools.ConnectIP(Host_IP, Port);

                return TDT_PortPathTools.ConnectDNS(Host_IP, Port);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the fields and the stream as multipart/form-data, the stream as the file part
        /// paramName, and returns the reply body.
        /// </summary>
        public static string UploadFileStream(Stream stream, string fileName, string url, string paramName, string contentType, System.Collections.Specialized.NameValueCollection nvc, System.Net.CookieContainer cookies)
        {
            // The boundary is the current tick count in hex, prefixed with dashes. Each part opens
            // with CRLF, two dashes and the boundary. The body is written as the form fields in
            // key order, then the file part, then the closing boundary with two trailing dashes.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.CookieContainer = cookies;

            using (Stream requestStream = request.GetRequestStream())
            {
                foreach (string key in nvc.Keys)
                {
                    requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                    byte[] field = System.Text.Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", key, nvc[key]));
                    requestStream.Write(field, 0, field.Length);
                }
                requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
                byte[] header = System.Text.Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", paramName, fileName, contentType));
                requestStream.Write(header, 0, header.Length);
                // The file part is copied from the stream's current position to its end.
                stream.CopyTo(requestStream);
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                requestStream.Write(trailer, 0, trailer.Length);
            }

            // GetResponse throws WebException for an error status, so only a successful reply body
            // is returned as text.
            using (System.Net.WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        /// <summary>
        /// Loads the user data as an XmlDocument
        /// </summary>
        /// <returns>XML document</returns>
        public static XmlDocument GetUserDataXmlDocument()
        {
            XmlDocument xmlConfig = new XmlDocument();
            xmlConfig.XmlResolver = null;
            try
            {
                xmlConfig.Load(GetResource("MELDEMEX.Embedded_Resources.UserData.xml"));
            }
            catch (Exception e)
            {
                _logger.Error("Could not load permissions resource.", e);

                Invoker.Alert("An unexpected error has occured.  Closing.", "", MessageBoxButtons.OK, MessageBoxIcon.None);
                Application.Exit();
            }
            return (xmlConfig);
        }

        #region FileTools

        /// <summary>
        /// Replaces bracketed variables with their associated values 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string InsertVariables(string path)
        {
            // Each pass takes the first '[' and the first ']' and replaces every copy of that
            // token. With Variables["Root"] = "C:\Data\", the path "[Root]\logs" becomes
            // "C:\Data\logs", because the value's trailing backslash is dropped first. The loop
            // stops at the first unknown or empty variable and leaves that token and any later
            // ones in place.
            while (path.Contains("[") && path.Contains("]"))
            {
                int begin = path.IndexOf('[');
                int end = path.IndexOf("]");

                // Pull out the key name
                string varname = path.Substring(begin + 1, end - begin - 1);

                // Look the key up in the system and see if it has a corresponding value
                if (Program.Variables.ContainsKey(varname))
                {
                    string value = Program.Variables[varname];

                    // An empty value would leave its token in the path forever, so the loop ends
                    // here instead of spinning.
                    if (value != "")
                    {
                        // remove trailing slash to avoid double \\
                        if (value.LastIndexOf("\\") == value.Length - 1)
                        {
                            value = value.Remove(value.Length - 1);
                        }
                        // Now insert it
                        path = path.Replace("[" + varname + "]", value);
                    }
                    else
                    {
                        // Not value for key, so move on
                        break;
                    }
                }
                else
                {
                    // Key doesn't exist, so move on
                    break;
                }
            }
            return (path);
        }

        /// <summary>
        /// The divisor starts at 1024^3 and shrinks by 1024 for each suffix, and the first unit not
        /// larger than the value wins. For 1536, the GB and MB units are too big, and 1536/1024
        /// gives "1.5 KB". For 500, the divisor reaches 1 and gives "500 Bytes". Values of 1024 GB
        /// or more stay in GB, and zero or a negative count gives "0 Bytes".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = {"GB", "MB", "KB", "Bytes"}; //Longs run out around EB
            long denominator = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (string suffix in Suffix)
            {
                if (bytes >= denominator)
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, denominator), suffix);
                denominator /= 1024;
            }
            return "0 Bytes";
        }

        #endregion

        /// <summary>
        /// Retargets the first appender whose name compares equal to AppenderName and that is a
        /// FileAppender. ActivateOptions makes the new File setting take effect. Returns false when
        /// no appender matches.
        /// </summary>
        public static bool ChangeLogFileName(string AppenderName, string NewFilename)
        {
            log4net.Repository.ILoggerRepository rep = log4net.LogManager.GetRepository();
            foreach (log4net.Appender.IAppender appender in rep.GetAppenders())
            {
                if (appender.Name.CompareTo(AppenderName) == 0 && appender is log4net.Appender.FileAppender)
                {
                    log4net.Appender.FileAppender fileAppender = (log4net.Appender.FileAppender)appender;
                    fileAppender.File = NewFilename;
                    fileAppender.ActivateOptions();
                    return true;
                }
            }
            return false;  
        }

        /// <summary>
        /// Finds the appender the same way as ChangeLogFileName and returns its current File, or
        /// null when none matches.
        /// </summary>
        public static string GetLogFileName(string AppenderName)
        {
            log4net.Repository.ILoggerRepository rep = log4net.LogManager.GetRepository();
            foreach (log4net.Appender.IAppender appender in rep.GetAppenders())
            {
                if (appender.Name.CompareTo(AppenderName) == 0 && appender is log4net.Appender.FileAppender)
                {
                    log4net.Appender.FileAppender fileAppender = (log4net.Appender.FileAppender)appender;
                    return fileAppender.File;
                }
            }
            return null;  
        }

        /// <summary>
        /// Executes a file as elevated.  AKA run as Administrator
        /// </summary>
        /// <param name="fileName">Full path and file name</param>
        /// <returns></returns>
        public static bool RunElevated(string fileName)
        {
            System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
            // The "runas" verb makes the shell ask for elevation before it starts the file.
            processInfo.Verb = "runas";
            processInfo.FileName = fileName;
            try
            {
                // Only Win32Exception is caught and reported as false; any other exception from
                // Start reaches the caller.
                System.Diagnostics.Process.Start(processInfo);
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                //Do nothing. Probably the user canceled the UAC window
                return false;
            }
        }
    }
}
