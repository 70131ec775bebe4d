/*
 * Runs a series of network connectivity checks, writing each outcome to a rich-text log and
 * reporting progress to a background worker. perform drives the stages in a fixed order. First it
 * opens TCP connections to each server in Program.CyveLiaServers. For base versions up to 2010.3
 * it then tests hosts read from the client settings. Next it queries two dispatcher endpoints,
 * parses their replies into connection modules, and resolves and probes each module. Last it
 * resets the dispatcher file and tests a server list. The boolean from each stage that runs is
 * ANDed into Result.Success, while Result.Status comes only from the last stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using DnsClient;
using MELDEMEX.Classes;
using MELDEMEX.Core;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Connectivity
{
    internal class ACRTConnectivity : ActionBase
    {
        private static EventWaitHandle _signal;

        public ACRTConnectivity()
            : base("Test CyveLia AC/RT Connectivity",
                "Tests the basic connectivity for CyveLia AC (6670), RT (6672), HTTP (80), and HTTPS (443).")
        {
            canRunLimited = true;
        }

        /// <summary>
        /// Progress rises through fixed checkpoints: 25 after the generic test, 50 after the
        /// optional custom test, 75 after the module test and 100 at the end. The called stages
        /// report their own intermediate values between these (up to 25, then 30 to 45, then 80 to
        /// 95).
        /// </summary>
        protected override Result perform(DoWorkEventArgs e)
        {
            var baseVersion = CyveLiaClientTools.GetBaseVersion();
            Result.Success = CyveLiaGenericTestWork();
            Background.ReportProgress(25);

            // The settings-based test runs only for base versions up to and including 2010.3. For
            // example, 2009.9 and 2010.3 run it, while 2010.4 and 2011.0 skip it, and then
            // Result.Success depends only on the other stages.
            if ((baseVersion.Major < 2010) || ((baseVersion.Major == 2010) && (baseVersion.Minor <= 3)))
            {
                bool customResult = CyveLiaCustomTestWork();
                Result.Success = Result.Success && customResult;
                Background.ReportProgress(50);
            }
            bool dispatcherResult = CentralDispatcherClientsSettingsTestWork();
            Result.Success = Result.Success && dispatcherResult;
            Background.ReportProgress(75);
            ArrayList resultArray = CentralDispatcherTestWork();
            // resultArray comes from CentralDispatcherTestWork. Index 0 is the combined
            // server-test flag and index 1 is the message that becomes the final status text.
            Result.Success = Result.Success && Convert.ToBoolean(resultArray[0]);
            Result.Status = (string)resultArray[1];
            Background.ReportProgress(100);
            return Result;
        }

        /// <summary>
        /// Tries a TCP connection to each entry of Program.CyveLiaServers and returns true if at
        /// least one attempt succeeded. An empty list or all failures give false. Hostnames are
        /// resolved first only to show an address, then handed to ConnectDNS by name, while IP
        /// literals go straight to ConnectIP.
        /// </summary>
        private bool CyveLiaGenericTestWork()
        {
            RichLogger.Banner("CyveLia Server Test");
            string text = "Checking connectivity to the CyveLia Mainframes:";
            RichLogger.Bold(text);
            bool result = false;

            int progress = 0;
            foreach (CyveLiaServer server in Program.CyveLiaServers)
            {
                progress = progress + 1;
                try
                {
                    text = "Attempting to connect to server " + server.Hostname;
                    RichLogger.Info(text, false, TextPosition.Left);
                    if (TDT_PortPathTools.IsIPAddress(server.Hostname, 0))
                    {
                        var serverip = server.Hostname;
                        text = " at " + serverip + ":" + server.Port;
                        RichLogger.Info(text, false, TextPosition.Left);
                        if (TDT_PortPathTools.ConnectIP(server.Hostname, server.Port))
                        {
                            result = true;
                            RichLogger.Success("Connection Successful",true, TextPosition.NewLine_Right);
                        }
                        else
                        {
                            RichLogger.Error("Connection Failed",true, TextPosition.NewLine_Right);
                        }
                    }
                    else
                    {
                        // This lookup only supplies the address for the log line. If GetHostEntry
                        // throws or returns an empty AddressList, the catch below logs "Could not
                        // resolve" and no connection is attempted for this server.
                        var serverip = Dns.GetHostEntry(server.Hostname).AddressList[0].ToString();
                        text = " at " + serverip + ":" + server.Port;
                        RichLogger.Info(text, false, TextPosition.Left);
                        if (TDT_PortPathTools.ConnectDNS(server.Hostname, server.Port))
                        {
                            result = true;
                            RichLogger.Success("Connection Successful",true, TextPosition.NewLine_Right);
                        }
                        else
                        {
                            RichLogger.Error("Connection Failed",true, TextPosition.NewLine_Right);
                        }
                    }
                }
                catch (Exception)
                {
                    text = "Could not resolve";
                    RichLogger.Error(text, true, TextPosition.NewLine_Right);
                }
                // Fills the 0 to 25 band in proportion to servers done; with 4 servers the reports
                // are 6, 12, 18 and 25. A value truncated to 0 (first server of more than 25) is
                // reported as 2 instead, and an empty list never reaches this division.
                int percent = (int)(25.0 * (progress / ((double)Program.CyveLiaServers.Count)));
                Background.ReportProgress(percent == 0 ? 2 : percent);
            }

            return result;
        }
        
        /// <summary>
        /// Builds up to two servers, primary and alternate, from the installed client's settings,
        /// resolves them either through resolvers listed in those settings (via nslookup) or
        /// through Windows, then tries TCP connections. Returns true if any connection succeeds,
        /// and false when the client is not installed, no host is configured or every attempt
        /// fails.
        /// </summary>
        private bool CyveLiaCustomTestWork()
        {
            string text = Environment.NewLine + RichTextLogger.CreateBanner("CyveLia Client Server Test");
            RichLogger.Info(text);
            text = "Checking connectivity to the CyveLia Mainframes based on Clients Settings:";
            RichLogger.Bold(text);
            if (!CyveLiaClientTools.IsInstalled())
            {
                text = "Unable to locate client settings.\n" +
                       "CyveLia does not appear to be installed on this machine or may be installed in a Citrix environment.";
                RichLogger.Error(text, true, TextPosition.Right);
                return false;
            }
            bool result = false;
            // The default port is 23, or 6670 when the communications driver is TCPIP_SSL; a
            // PrimaryPort or AlternatePort setting overrides it for that host only.
            int port = 23;
            var cyveLiaServers = new List<CyveLiaServer>();

            if (Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.CommunicationsDriver) == "TCPIP_SSL")
            {
                port = 6670;
            }

            if (Program.CyveLiaSettings.ContainsSetting(CyveLiaSettingsLine.PrimaryHost))
            {
                string host = Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.PrimaryHost);
                int prt = port;
                if (Program.CyveLiaSettings.ContainsSetting(CyveLiaSettingsLine.PrimaryPort))
                {
                    // Convert.ToInt32 throws on a non-numeric port setting, and nothing in this
                    // method catches that exception.
                    prt = Convert.ToInt32(Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.PrimaryPort));
                }
                var server = new CyveLiaServer(host, prt);
                cyveLiaServers.Add(server);
            }
            if (Program.CyveLiaSettings.ContainsSetting(CyveLiaSettingsLine.AlternateHost))
            {
                string host = Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.AlternateHost);
                int prt = port;
                if (Program.CyveLiaSettings.ContainsSetting(CyveLiaSettingsLine.AlternatePort))
                {
                    prt = Convert.ToInt32(Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.AlternatePort));
                }
                var server = new CyveLiaServer(host, prt);
                cyveLiaServers.Add(server);
            }
            Background.ReportProgress(30);
            //Configure the DNS resolvers to use to look up our hosts
            if (Program.CyveLiaSettings.ContainsSetting(CyveLiaSettingsLine.ResolverType) &&
                Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.ResolverType) == "NO")
            {
                // Reached only when ResolverType is present and equals NO. Each host is then
                // looked up with nslookup against every resolver in DNSServerList instead of the
                // Windows resolver.
                text = "Resolving DNS Names using CyveLia Resolver(s) at:";
                RichLogger.Info(text);
                var dnsServers = new List<string>();
                string DNSServerList = Program.CyveLiaSettings.GetSetting(CyveLiaSettingsLine.DNSServerList);
                // An unset or empty DNSServerList falls back to a built-in space-separated pair of
                // resolvers.
                if (string.IsNullOrEmpty(DNSServerList))
                {
                    DNSServerList = "203.0.113.4 203.0.113.2";
                }
                RichLogger.Info(DNSServerList);
                RichLogger.Info("");
                // Splits on single spaces, so two adjacent spaces yield an empty entry.
                // IsSafeLookupArgument later rejects that entry and it is logged as "Unable to
                // perform DNS Lookup".
                foreach (string dnsServer in DNSServerList.Split(' '))
                {
                    dnsServers.Add(dnsServer);
                }

                //Perform the DNS Look Up
                var dnsServerConnectionMap = new Dictionary<CyveLiaServer, List<string>>();
                // For each host, collects one address per resolver that answers into
                // dnsServerConnectionMap. The connect loop below reads only that map.
                foreach (CyveLiaServer server in cyveLiaServers)
                {
                 
                    var destinationDnsMap = new List<string>();
                    foreach (string dnsServer in dnsServers)
                    {
                        text = "Attempting to resolve " + server.Hostname + " using " + dnsServer;
                        RichLogger.Info(text);

                        Process process = null;
                        // nslookup is run from the Windows system folder by full path, so the
                        // search path does not decide which executable starts.
                        string processPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nslookup.exe");
                        try
                        {
                            // Accepts only values that start with a letter or digit and contain no
                            // spaces. The command line therefore stays exactly two arguments, host
                            // then resolver, and no value can be read as an nslookup option. The
                            // continue still runs the finally block, where process is null.
                            if (!IsSafeLookupArgument(server.Hostname) || !IsSafeLookupArgument(dnsServer))
                            {
                                text = "Unable to perform DNS Lookup";
                                RichLogger.Error(text, true, TextPosition.Right);
                                continue;
                            }
                            process = new Process();
                            // nslookup takes the name to look up first and the server to ask
                            // second. Both streams are redirected so the output can be parsed here
                            // rather than shown.
                            var startInfo = new ProcessStartInfo(processPath, server.Hostname + " " + dnsServer)
                                                {
                                                    UseShellExecute = false,
                                                    CreateNoWindow = true,
                                                    RedirectStandardOutput = true,
                                                    RedirectStandardError = true
                                                };
                            process.StartInfo = startInfo;
                            process.Start();

                            while (!process.HasExited) { }

                            // Standard output is collected line by line only after the process has
                            // ended.
                            var outputReader = process.StandardOutput;
                            var outputReaderList = new List<string>();
                            string line = "";
                            while ((line = outputReader.ReadLine()) != null)
                            {
                                outputReaderList.Add(line);
                            }

                            // This standard error text means the chosen resolver could not be
                            // reached or identified, so no address is taken from it.
                            outputReader = process.StandardError;
                            var error = outputReader.ReadToEnd();
                            if (error.Contains("*** Can't find server name for address"))
                            {
                                text = "Could not find DNS Server at " + dnsServer;
                                RichLogger.Error(text, true, TextPosition.Right);
                            }
                            else if (outputReaderList.Count > 4)
                            {
                                //check for round robin
                                if (outputReaderList[4].Contains("Addresses"))
                                {
                                    // nslookup prints the queried server's name and address, a
                                    // blank line, then the answer's Name line, so the fifth line
                                    // (index 4) holds the answer address. A reply of four or fewer
                                    // lines counts as unresolved. "Addresses:" marks a
                                    // multi-address answer.
                                    text = "Resolved " + server.Hostname + " to ";
                                    // Substring(12) drops the "Addresses:" label and the two
                                    // padding spaces nslookup puts after it.
                                    string addr = outputReaderList[4].Substring(12);
                                    foreach (string a in addr.Split(','))
                                    {
                                        destinationDnsMap.Add(a.TrimStart(' '));
                                        text = text + a.TrimStart(' ') + ", ";
                                        break;
                                    }
                                    text = text.TrimEnd(", ".ToCharArray());
                                    text = text + " using " + dnsServer;
                                    RichLogger.Success(text, true, TextPosition.Right);
                                }
                                else
                                {
                                    // Substring(10) drops the "Address:" label and its two padding
                                    // spaces, leaving the single address.
                                    destinationDnsMap.Add(outputReaderList[4].Substring(10));
                                    text = "Resolved " + server.Hostname + " to " + destinationDnsMap[destinationDnsMap.Count - 1] +
                                           " using " + dnsServer;
                                    RichLogger.Success(text, true, TextPosition.Right);
                                }
                            }
                            else
                            {
                                text = "Could not resolve " + server.Hostname + " using " + dnsServer;
                                RichLogger.Error(text, true, TextPosition.Right);
                            }
                        }
                        catch
                        {
                            text = "Unable to perform DNS Lookup";
                            RichLogger.Error(text, true, TextPosition.Right);
                        }
                        finally
                        {
                            // close process and do cleanup
                            if (process != null)
                            {
                                // Close runs in finally so the process handle is released even
                                // when Start or the parsing throws.
                                process.Close();
                            }
                        }
                    }
                    // A host no resolver could answer gets an empty list here, and the connect
                    // loop below skips it.
                    dnsServerConnectionMap[server] = destinationDnsMap;
                }

                Background.ReportProgress(35);
                bool firstPass = true;
                foreach (CyveLiaServer server in cyveLiaServers)
                {
                    if (dnsServerConnectionMap[server].Count > 0)
                    {
                        if (firstPass)
                        {
                            RichLogger.Info(text);
                            firstPass = false;
                        }
                        // Port 23 hosts are tried only at the first resolved address. Hosts on any
                        // other port are tried at every address gathered from the resolvers.
                        if (server.Port == 23)
                        {
                            string serverip = dnsServerConnectionMap[server][0];
                            text = "Attempting to connect to server " + server.Hostname;
                            RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                            text = " at " + serverip + ":" + server.Port;
                            RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                            if (TDT_PortPathTools.ConnectIP(serverip, server.Port))
                            {
                                result = true;
                                RichLogger.Success("Connection Successful", true,TextPosition.Right);
                            }
                            else
                            {
                                RichLogger.Error("Connection Failed", true, TextPosition.Right);
                            }
                        }
                        else
                        {
                            // One successful address is enough to set result; later failures do
                            // not clear it.
                            foreach (string serverip in dnsServerConnectionMap[server])
                            {
                                text = "Attempting to connect to server " + server.Hostname;
                                RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                                text = " at " + serverip + ":" + server.Port;
                                RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                                if (TDT_PortPathTools.ConnectIP(serverip, server.Port))
                                {
                                    result = true;
                                    RichLogger.Success("Connection Successful", true,TextPosition.Right);
                                }
                                else
                                {
                                    RichLogger.Error("Connection Failed", true, TextPosition.Right);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Path taken when ResolverType is absent or not NO; the system resolver handles
                // the names.
                Background.ReportProgress(35);
                text = "Resolving DNS Names using Windows Resolver";
                RichLogger.Info(text);
                RichLogger.Info("");
                foreach (CyveLiaServer server in cyveLiaServers)
                {
                    try
                    {
                        text = "Attempting to connect to server " + server.Hostname;
                        RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                        string serverip = Dns.GetHostEntry(server.Hostname).AddressList[0].ToString();
                        text = " at " + serverip + ":" + server.Port;
                        RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                        // The address shown above is only for the log. ConnectDNS receives the
                        // hostname and does its own resolution.
                        if (TDT_PortPathTools.ConnectDNS(server.Hostname, server.Port))
                        {
                            result = true;
                            RichLogger.Success("Connection Successful", true, TextPosition.Right);
                        }
                        else
                        {
                            RichLogger.Error("Connection Failed",true, TextPosition.Right);
                        }
                    }
                    catch
                    {
                        text = "Could not resolve";
                        RichLogger.Error(text, true, TextPosition.Right);
                    }
                }
            }
            Background.ReportProgress(45);
            // result stays false when no host was configured or no attempt succeeded in either
            // branch.
            if (!result)
            {
                text = "Connection test to CyveLia failed!";
                RichLogger.Error(text, true, TextPosition.Right);
            }
            return result;
        }

        /// <summary>
        /// Example: "host-1.example" and "fe80::1" match, while "-type=mx", "a b" and an empty
        /// string do not.
        /// </summary>
        private static bool IsSafeLookupArgument(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9.:\\-]*$");
        }

        /// <summary>
        /// Queries both dispatcher endpoints with the user's name and serial, and merges the
        /// modules parsed from each reply into one list. For every module it then resolves the host
        /// either through Windows (DNS "local") or through each resolver in the module's list, and
        /// probes every address it finds. Returns false when no module was received.
        /// </summary>
        private bool CentralDispatcherClientsSettingsTestWork()
        {
            RichLogger.Bold(string.Empty);
            RichLogger.Banner("AC Central Dispatcher Test");
            RichLogger.Bold("Checking connectivity to the AC Central Dispatcher:");
            var dispatcherList = new List<string>
            {
                "https://dispatcher.example/RequestRouting.aspx",
                "https://dispatcher.example/RequestDefaultConfiguration.aspx"
            };
            StreamReader rd = null;
            HttpWebRequest req = null;
            HttpWebResponse res = null;
            string text = "";
            bool result = true;
            List<Module> moduleList = new List<Module>();
            foreach (var server in dispatcherList)
            {
                try
                {
                    RichLogger.Custom(new ArrayList { "Attempting to connect to server " + server, FontStyle.Regular, Color.Black, false });
                    // The dispatcher request carries the USERNAME and SERIAL variables as
                    // URL-encoded query values.
                    var strurl = server + "?UserName=" + Uri.EscapeDataString(Program.Variables["USERNAME"]) + "&Serial=" + Uri.EscapeDataString(Program.Variables["SERIAL"]);
                    req = (HttpWebRequest) WebRequest.Create(strurl);
                    res = (HttpWebResponse) req.GetResponse();
                    rd = new StreamReader(res.GetResponseStream());
                    RichLogger.Success("Connection Successful", true, TextPosition.Right);
                    // Modules seen in both replies are kept once; List.Contains decides this
                    // through Module's equality.
                    List<Module> modules = ParseJSON(rd.ReadToEnd());
                    foreach (var module in modules)
                    {
                        if (!moduleList.Contains(module))
                        {
                            moduleList.Add(module);
                        }
                    }
                }
                catch
                {
                    RichLogger.Error("Connection Failed",true, TextPosition.Right);
                }
                finally
                {
                    if (rd != null) rd.Close();
                    if (res != null) res.Close();
                }
            }
            RichLogger.Bold(string.Empty);
            RichLogger.Bold(Environment.NewLine + "Attempting to get list of AC Connection Modules");
            int count = 1;
            // With no modules there is nothing to probe, so the method ends with false before any
            // server test.
            if (moduleList.Count == 0)
            {
                RichLogger.Error("No AC connection modules were found.  The test cannot continue.", true, TextPosition.Right);
                return false;
            }
            RichLogger.Success("Successfully connected to the AC Central Dispatcher and received the following list of AC connection modules:");
            foreach(var module in moduleList)
            {
                RichLogger.Custom(new ArrayList { "AC Connection Module #" + count + "\t\t", FontStyle.Regular, Color.Black, false });
                RichLogger.Bold(module.Name);
                count++;
            }
            RichLogger.Bold(string.Empty);
            RichLogger.Banner("AC Server Test");
            RichLogger.Bold("Checking connectivity to the CyveLia AC Servers:");
            count = 1;
            foreach (var module in moduleList)
            {
                RichLogger.Bold(string.Empty);
                RichLogger.Custom(new ArrayList { "AC Connection Module #" + count + "\t\t", FontStyle.Regular, Color.Black, false });
                RichLogger.Bold(module.Name);
                count++;
                RichLogger.Info("DNS is set to " + module.DNS);
                string serverip = "";
                // The comparison ignores case, so "Local" and "LOCAL" also take the
                // Windows-resolver path.
                if (module.DNS.ToLower() == "local")
                {
                    //Windows handles the DNS
                    try
                    {
                        text = "Attempting to connect to server " + module.Host + ":" + module.Port;
                        RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                        serverip = Dns.GetHostEntry(module.Host).AddressList[0].ToString();
                        text = text + " at " + serverip + ":" + module.Port;
                        RichLogger.Custom(new ArrayList { text, FontStyle.Regular, Color.Black, false });
                        if (MELDEMEXTools.TestConnection(serverip, module.Port))
                        {
                            int len = 0;
                            string message = "Connection Successful";
                            // Right-aligns the status into a 120-column line. For an 80-character
                            // text, len is 40 and the 21-character message gains 19 leading
                            // spaces. A text of 100 or more characters gives a len no larger than
                            // the message, so nothing is added.
                            len = (text.Length <= 120) ? 120 - text.Length : 0;
                            message = message.PadLeft(len);
                            RichLogger.Success(message, true, TextPosition.Right);
                        }
                        else
                        {
                            int len = 0;
                            string message = "Failed to Connect";
                            len = (text.Length <= 120) ? 120 - text.Length : 0;
                            message = message.PadLeft(len);
                            RichLogger.Error(message, true, TextPosition.Right);
                        }
                    }
                    catch
                    {
                        int len = 0;
                        string message = "Failed to Resolve";
                        // When the host is already an IP literal, the failure cannot come from
                        // name resolution, so the message reports a connect failure instead.
                        if (TDT_PortPathTools.IsIPAddress(module.Host, 0))
                        {
                            message = "Failed to Connect";
                        }
                        len = (text.Length <= 120) ? 120 - text.Length : 0;
                        message = message.PadLeft(len);
                        RichLogger.Error(message, true, TextPosition.Right);
                    }
                    // Skips the resolver-list path below, which applies only to modules whose DNS
                    // is not local.
                    continue;
                }
                RichLogger.Info("Resolving DNS Names using the CyveLia DNS list provided:", true, TextPosition.Left);
                foreach (string dnsServer in module.DNS_Server_List)
                {
                    RichLogger.Info(dnsServer, true, TextPosition.Left);
                }
                //Configure the DNS resolvers to use to look up our hosts
                foreach (string dnsServer in module.DNS_Server_List)
                {
                    text = "Attempting to resolve " + module.Host + " using " + dnsServer;
                    RichLogger.Info(text, true, TextPosition.Left);
                    try
                    {
                        // The listed resolver itself is asked, not the system's.
                        serverip = new LookupClient(IPAddress.Parse(dnsServer)).Query(module.Host, QueryType.A).Answers.ARecords().First().Address.ToString();
                        // Each distinct address is recorded once across all resolvers, so the
                        // connect loop below probes it only once. IPAddress.Parse throws on an
                        // entry that is not an IP, and First throws when there is no A record.
                        // Both land in the catch below.
                        if (!module.DNS_Server_Resolved_IP_List.Contains(serverip))
                        {
                            module.DNS_Server_Resolved_IP_List.Add(serverip);
                        }
                        RichLogger.Success("Resolved " + module.Host + " to " + serverip + " using " + dnsServer, true,
                               TextPosition.Left);
                    }
                    catch
                    {
                        RichLogger.Error("Fail to find DNS Server at " + dnsServer, true, TextPosition.Left);
                    }
                }
                // Despite its name, the loop variable holds the addresses resolved above, not
                // resolver addresses.
                foreach (string dnsServer in module.DNS_Server_Resolved_IP_List)
                {
                    text = "Attempting to connect to server " + module.Host + " at " + dnsServer + ":" + module.Port;
                    RichLogger.Info(text, true,TextPosition.Left);
                    int len = 0;
                    len = (text.Length <= 120) ? 120 - text.Length : 0;
                    if (MELDEMEXTools.TestConnection(dnsServer, module.Port))
                    {
                        string message = "Connection Successful";
                        message = message.PadLeft(len);
                        RichLogger.Success(message, true, TextPosition.Right);
                    }
                    else
                    {
                        string message = "Failed to Connect";
                        message = message.PadLeft(len);
                        RichLogger.Error(message, true, TextPosition.Right);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Resets Dispatcher.cfg, passes the dispatcher test result to GetServers, runs the marquee
        /// server test on the returned list, then reduces that list to a two-element ArrayList of
        /// overall flag and message.
        /// </summary>
        private ArrayList CentralDispatcherTestWork()
        {
            RichLogger.Bold(string.Empty);
            RichLogger.Banner("Reset Dispatcher.cfg");
            RichLogger.Bold("Attempting to Reset Dispatcher.cfg");
            // A failed reset is only logged as a warning and does not change the returned flag.
            if (CyveLiaClientTools.ResetDispatcher())
            {
                RichLogger.Success("Successfully reset Dispatcher.cfg.", true, TextPosition.Right);
            }
            else
            {
                RichLogger.Warn("Unable to reset Dispatcher.cfg", true, TextPosition.Right);
            }
            Background.ReportProgress(80);
            var serverResults = MarqueeClientTools.GetServers(Background, Dispatcher.Test(Background, RichLogger));          
            MarqueeServerTestWork(serverResults);
            Background.ReportProgress(95);
            bool result;
            object message;
            // MarqueeServerTestWork inserts a flag at index 2 when it runs, moving the message
            // from index 2 to 3. If the list came back with three entries, a count of 3 means that
            // test did not run and index 1 alone decides. A longer list ANDs index 1 with the
            // inserted flag and takes the message from index 3.
            if (serverResults.Count == 3)
            {
                result = (bool) serverResults[1];
                message = serverResults[2];
            }
            else
            {
                result = (bool) serverResults[1] && (bool) serverResults[2];
                message = serverResults[3];
            }
            var resultArray = new ArrayList {result, message};
            return resultArray;
        }

        /// <summary>
        /// Runs only when entries 0 and 1 are both true. Expects at least three entries, because
        /// after inserting a flag at index 2 it overwrites index 3 with the outcome message. One
        /// reachable server is enough for a true flag.
        /// </summary>
        private void MarqueeServerTestWork(ArrayList result)
        {
            if ((bool) result[0] && (bool) result[1])
            {
                string text = Environment.NewLine +
                              RichTextLogger.CreateBanner(MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Server Test");
                RichLogger.Info(text, true, TextPosition.Left);
                text = "Checking connectivity to the CyveLia " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") +
                       " Servers:";
                RichLogger.Bold(text);
                bool marqueeConnected = false;
                Background.ReportProgress(85);
                foreach (MarqueeServer server in Program.MarqueeServers)
                {
                    text = "Attempting to connect to server ";
                    // Pads names shorter than 8 characters with spaces up to 8 so the log lines
                    // align; "APP" becomes "APP" plus five spaces. This changes the ServerName
                    // stored on the shared Program.MarqueeServers entries.
                    while (server.ServerName.Length <= 7)
                    {
                        server.ServerName = server.ServerName + " ";
                    }
                    text = text + server.ServerName;
                    RichLogger.Info(text);
                    if (TDT_PortPathTools.ConnectIP(server.ServerIP, server.ServerPort))
                    {
                        marqueeConnected = true;
                        RichLogger.Success("Connection Successful", true,TextPosition.Right);
                    }
                    else
                    {
                        RichLogger.Error("Connection Failed", true, TextPosition.Right);
                    }
                }
                Background.ReportProgress(90);
                if (marqueeConnected)
                {
                    // Insert shifts the existing message from index 2 to 3, and the assignment
                    // below then replaces it.
                    result.Insert(2, true);
                    result[3] = "Successfully connected to the " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") +
                                " Server";
                }
                else
                {
                    result.Insert(2, false);
                    result[3] = "Cannot connect to the " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Server";
                }
            }
        }

        /// <summary>
        /// Extracts module objects from the dispatcher reply with regular expressions instead of a
        /// JSON parser. The text is cut at each object boundary, and each piece is searched for
        /// port, host, dns, name and dns_server_list. A piece whose port does not parse is dropped,
        /// and missing string fields become empty strings.
        /// </summary>
        private List<Module> ParseJSON(string JSONString)
        {
            List<Module> moduleList = new List<Module>();

            // Splits at "}" and "{" joined by a comma, with at most one whitespace character on
            // each side of the comma. The first and last pieces still carry the array's outer
            // brackets, which the field patterns below ignore.
            string[] strsplit = Regex.Split(JSONString, "}\\s?,\\s?{");
            foreach (var item in strsplit)
            {
                try
                {
                    var portreg = new Regex("\"port\"\\s*:\\s*\\d*");
                    var port = Regex.Replace(portreg.Match(item).Value, "\"port\"\\s*:\\s*", "").Trim();
                    int portnum;
                    if (!Int32.TryParse(port, out portnum))
                    {
                        // An empty or absent port makes TryParse fail. The thrown exception is
                        // swallowed by the catch below, so that piece yields no module and its
                        // message is never shown.
                        throw new Exception("DisplayError:Port: " + port + " is not valid");
                    }

                    // The match stops just before the closing quote, so Replace leaves the raw
                    // value with any backslash escape sequences kept as written.
                    var hostreg = new Regex("\"host\"\\s*:\\s*\"(?:[^\\\\\"]+|\\\\.)*");
                    var host = Regex.Replace(hostreg.Match(item).Value, "\"host\"\\s*:\\s*\"", "").Trim();

                    var dnsreg = new Regex("\"dns\"\\s*:\\s*\"(?:[^\\\\\"]+|\\\\.)*");
                    var dns = Regex.Replace(dnsreg.Match(item).Value, "\"dns\"\\s*:\\s*\"", "").Trim();

                    var namereg = new Regex("\"name\"\\s*:\\s*\"(?:[^\\\\\"]+|\\\\.)*");
                    var name = Regex.Replace(namereg.Match(item).Value, "\"name\"\\s*:\\s*\"", "").Trim();

                    var tmpModule = new Module { Name = name, Host = host, Port = portnum, DNS = dns };

                    // Only quoted dotted-digit entries are matched. For example, a list of two
                    // such quoted entries becomes "x, y" once the prefix and quotes are removed,
                    // then two trimmed items. A missing list yields an empty string whose single
                    // empty piece is skipped.
                    var DNSListreg = new Regex("\"dns_server_list\"\\s*:\\s*\\[\\s*(\"\\d*\\.\\d*\\.\\d*\\.\\d*\"(\\s*,\\s*)?)+");
                    var DNSList = Regex.Replace(DNSListreg.Match(item).Value, "\"dns_server_list\"\\s*:\\s*\\[", "").Trim().Replace("\"", "");

                    foreach (var dnsserver in DNSList.Split(',')){
                        var tmpServer = dnsserver.Trim();
                        if (!String.IsNullOrEmpty(tmpServer)){
                            if (!tmpModule.DNS_Server_List.Contains(tmpServer)){
                                tmpModule.DNS_Server_List.Add(tmpServer);
                            }
                        }
                    }

                    // A module equal to one already parsed from the same reply is not added twice.
                    if(!moduleList.Contains(tmpModule))
                    {
                        moduleList.Add(tmpModule);
                    }
                }
                catch (Exception)
                {
                }
            }
            return moduleList;
        }
    }
}
