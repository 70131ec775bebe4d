/*
 * Runs the connectivity actions, Send Log, the action reports sent when the window closes, and the
 * proxy credential prompt against StandIns servers on free loopback ports. Each test starts the
 * servers before Start, because the Session constructor resets program state and then points the
 * settings at them through StandIns.Use. Tests given null keep the dead loopback addresses and
 * check the failure paths instead. The checks read the console, the action Results and the files
 * the servers write in their State folder: requests.log, the uploads folder and reports.jsonl.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using MELDEMEX.Actions.Connectivity;
using MELDEMEX.Core;
using Xunit;

namespace MELDEMEX.Tests
{
    /// <summary>
    /// The connectivity tests, Send Log, the action reports and the proxy question, against the
    /// stand-in servers.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// The servers must be running before the Session, which reads their ports from Use; null
        /// leaves every address dead.
        /// </summary>
        private static Session Start(StandIns servers, System.Func<Form, string, DialogResult> answer = null)
        {
            StandIns.Install();
            return new Session(servers, answer);
        }

        [Fact]
        public void AcRtConnectivityReachesMainframesDispatchersAndRtServers()
        {
            // --resolver makes the servers answer DNS queries, and --cert serves https with the
            // certificate made by StandIns.Certificate.
            using (StandIns servers = new StandIns("--cert", StandIns.Certificate(), "--resolver", "127.0.0.1"))
            using (Session session = Start(servers))
            {
                // Set after Start, because Session.Reset clears Program.Variables; the "#" is sent
                // percent-escaped as %23.
                Program.Variables["SERIAL"] = "SERIAL#2";
                Result result = session.Run(new ACRTConnectivity());
                string console = session.Console.Text;
                string requests = File.ReadAllText(Path.Combine(servers.State, "requests.log"));
                // The serial reaches the dispatchers whole, and the module with a resolver list is
                // resolved by that resolver.
                Assert.Contains("RequestServerXML.aspx?UserName=USER&SerialNo=SERIAL%232&IP=", requests);
                // The routing request carries the same escaped serial under the parameter name
                // Serial.
                Assert.Contains("RequestRouting.aspx?UserName=USER&Serial=SERIAL%232", requests);
                // requests.log shows the resolver was queried rather than the system's DNS.
                Assert.Contains("DNS query ac.dispatcher.example", requests);
                Assert.Contains("Resolved ac.dispatcher.example to 127.0.0.1 using 127.0.0.1", console);
                // Newlines are removed so the message matches even when the console breaks it
                // across lines.
                Assert.Contains(string.Format("Attempting to connect to server 127.0.0.1 at 127.0.0.1:{0}", servers.Ac), console.Replace("\n", ""));
                // The second dispatcher's port appears, so both dispatchers were reached.
                Assert.Contains(string.Format("http://127.0.0.1:{0}/Dispatcher/ConnTest.htm", servers.Dispatcher2), console);
                Assert.Contains("Successfully Connected to the Central Dispatcher and got list of Real-Time Servers:", console);
                Assert.Equal("Successfully connected to the Real-Time Server", result.Status);
                // No module fell back to a failed lookup.
                Assert.DoesNotContain("Could not resolve", console);
            }
        }

        [Fact]
        public void AcRtConnectivityFailsWithoutTheServers()
        {
            using (Session session = Start(null))
            {
                Result result = session.Run(new ACRTConnectivity());
                Assert.False(result.Success);
                // With every address dead, the action stops at the first step.
                Assert.Equal("Cannot connect to the Central Dispatcher", result.Status);
                Assert.Contains("Connection Failed", session.Console.Text);
            }
        }

        [Fact]
        public void RtQualityStreamsDataAndPingsTheRtServers()
        {
            using (StandIns servers = new StandIns())
            using (Session session = Start(servers))
            {
                Result result = session.Run(new RealTimeConnectionQuality());
                Assert.Equal("Success", result.Status);
                Assert.Contains("Download rate:", session.Console.Text);
                Assert.Contains("Pinging RT1", session.Console.Text);
            }
        }

        [Fact]
        public void RtQualityStopsWhenTheServerListCannotBeHad()
        {
            using (Session session = Start(null))
            {
                Result result = session.Run(new RealTimeConnectionQuality());
                Assert.False(result.Success);
                // The server-list step fails first, so no streaming or ping is attempted.
                Assert.Equal("Cannot get list of Real-Time Servers", result.Status);
            }
        }

        private static void SendLog(Session session, StandIns servers, bool earlierLines = true)
        {
            // A log of fewer than 4 lines counts as empty; earlier sessions leave theirs.
            if (earlierLines)
                File.AppendAllLines(Tools.MELDEMEXTools.GetLogFileName("FileAppender"), new[] { "earlier session 1", "earlier session 2" });
            // Set after Start, since Reset clears Program.Variables; the upload goes to the HTTP
            // port of these servers.
            Program.Variables["server"] = servers.Url("CaltaLio/UploadLog.aspx");
            session.Call("btnSendLog_Click", null, null);
            // Send Log keeps the tree disabled until the upload has ended.
            session.PumpUntil(() => session.Field<TreeView>("tvActions").Enabled);
        }

        [Fact]
        public void SendLogUploadsTheZippedLogFile()
        {
            using (StandIns servers = new StandIns())
            using (Session session = Start(servers))
            {
                SendLog(session, servers);
                Assert.Contains("Result: Log file received", session.Console.Text);
                // Single also checks that exactly one upload arrived.
                string upload = Directory.GetFiles(Path.Combine(servers.State, "uploads")).Single();
                using (ZipArchive zip = ZipFile.OpenRead(upload))
                using (StreamReader entry = new StreamReader(zip.GetEntry("MELDEMEX_Log.txt").Open()))
                {
                    Assert.Contains("MELDEMEX Successfully Loaded.", entry.ReadToEnd());
                }
                // The upload is followed by a report carrying the user name and serial.
                Assert.Contains(servers.Reports, r => r.Contains("\"Username\": \"USER\"") && r.Contains("\"Serial\": \"SERIAL\""));
            }
        }

        [Fact]
        public void RefusedUploadLeavesTheZipOnTheDesktop()
        {
            string desktop = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "CyveLia_Troubleshooting_Log.zip");
            // Deleted first so a zip from an earlier test cannot pass the check.
            File.Delete(desktop);
            // The servers reject every upload, which takes the code down its fallback path.
            using (StandIns servers = new StandIns("--refuse-uploads"))
            using (Session session = Start(servers))
            {
                SendLog(session, servers);
                Assert.Contains("Result: Upload failed: uploads are refused", session.Console.Text);
                Assert.Contains("Saved log file to desktop.", session.Console.Text);
                using (ZipArchive zip = ZipFile.OpenRead(desktop))
                {
                    // The desktop zip holds the log file as its only entry.
                    Assert.Equal("MELDEMEX_Log.txt", zip.Entries.Single().FullName);
                }
            }
        }

        [Fact]
        public void AnEmptyLogIsNotUploaded()
        {
            using (StandIns servers = new StandIns())
            using (Session session = Start(servers))
            {
                // A one-line log stays below the four-line minimum.
                File.WriteAllText(Tools.MELDEMEXTools.GetLogFileName("FileAppender"), "one line\n");
                SendLog(session, servers, false);
                Assert.Contains("You can not upload an empty log file.", session.Console.Text);
                // Nothing reached the server, so it never created its uploads folder.
                Assert.False(Directory.Exists(Path.Combine(servers.State, "uploads")));
            }
        }

        [Fact]
        public void ClosingTheWindowReportsTheActionsRun()
        {
            // The reporting service's host is fixed in the code: the stand-in's proxy tunnels to
            // its https server.
            int proxyPort = StandIns.FreePort(), https = StandIns.FreePort();
            // DefaultWebProxy is process-wide, so it is saved here and restored in finally for the
            // other tests.
            IWebProxy before = WebRequest.DefaultWebProxy;
            // The credentials let the client pass the proxy, which tunnels to the https server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort) { Credentials = new NetworkCredential("proxyuser", "proxypass") };
            try
            {
                using (StandIns servers = new StandIns("--proxy", proxyPort.ToString(), "--https", https.ToString(), "--cert", StandIns.Certificate()))
                {
                    using (Session session = Start(servers))
                    {
                        session.Call("RunWrapper", (ActionWrapper)session.Node("Reset MarqueeSettings.ini").Tag);
                        session.PumpUntil(() => session.Field<TreeView>("tvActions").Enabled);
                        // No report has been sent while the window is still open.
                        Assert.DoesNotContain(servers.Reports, r => r.Contains("Reset MarqueeSettings.ini"));
                        // Under the session's own context Mono's WCF call waits for a completion
                        // that only this (then blocked) thread would run, which the program's
                        // Application.Run loop does not do; the window closes without it.
                        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
                    }
                    // Disposing the Session closed the window, which sent the report with the
                    // action, its status and the user.
                    Assert.Contains(servers.Reports, r => r.Contains("\"Action\": \"Reset MarqueeSettings.ini\"") && r.Contains("\"Status\": \"true\"") && r.Contains("\"User\": \"USER\""));
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = before;
            }
        }

        [Fact]
        public void ProxyCredentialsAreAskedForAndSentOnTheNextRequest()
        {
            int proxyPort = StandIns.FreePort();
            using (StandIns servers = new StandIns("--proxy", proxyPort.ToString()))
            using (Session session = Start(servers))
            {
                IWebProxy before = WebRequest.DefaultWebProxy;
                // No credentials are set, so the first request through the proxy gets a 407.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
                session.Answer = (form, text) =>
                {
                    // Only the ProxyCredentials form is filled in; any other dialog is answered
                    // OK.
                    if (!(form is Prompts.ProxyCredentials)) return DialogResult.OK;
                    form.Controls.Find("tbUsername", false)[0].Text = "proxyuser";
                    form.Controls.Find("tbPassword", false)[0].Text = "proxypass";
                    return DialogResult.OK;
                };
                try
                {
                    // Runs synchronously on the test's thread; the dialog is answered by the
                    // Session's timer during the call.
                    session.Call("checkBasicAuth");
                }
                finally
                {
                    // Restored at once, before the checks.
                    WebRequest.DefaultWebProxy = before;
                }
                // The typed user name is kept in Program.Variables for later requests.
                Assert.Equal("proxyuser", Program.Variables["ProxyUsername"]);
                string log = File.ReadAllText(Path.Combine(servers.State, "requests.log"));
                Assert.Contains("proxy 407 GET http://www.vendor.example/", log);
                // A separate log line without a 407 proves the request was retried with the
                // credentials.
                Assert.Contains("proxy GET http://www.vendor.example/", log);
            }
        }
    }
}
