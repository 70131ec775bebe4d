/*
 * Measures link quality to a set of servers. It fetches a server list as XML over HTTP from the
 * first dispatcher, rebuilds Program.MarqueeServers from it, and then pings every server on its
 * own BackgroundWorker while another worker downloads data in a loop. perform starts the download
 * before the pings and spins until no ping worker is busy. It then cancels the download and blocks
 * on the static _signal until StreamDataComplete logs the rate and sets it. Each worker hands back
 * an ArrayList, and its completion handler reads the slots by position, so both sides must agree
 * on the order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Xml;
using MELDEMEX.Classes;
using MELDEMEX.Core;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Connectivity
{
    /// <summary>
    /// A runnable action whose title and description are passed to ActionBase through the
    /// constructor below.
    /// </summary>
    internal class RealTimeConnectionQuality : ActionBase
    {
        // Declare the global event.
        private static EventWaitHandle _signal;

        public RealTimeConnectionQuality()
            : base("Test CyveLia RT Connectivity Quality", "This test retrieves a list of real-time servers from CyveLia and pings them while streaming data from CyveLia.  The bandwidth and latency are reported at the end of the test. Used to determine the bandwidth and latency to CyveLia’s RT (real-time) servers.")
        {
            canRunLimited = true;
        }

        /// <summary>
        /// A failed list fetch returns a failed Result before any ping or download starts. Once the
        /// list is loaded, the Result is always a success, even if streaming or every ping fails.
        /// </summary>
        protected override Result perform(DoWorkEventArgs e)
        {
            var result = new Result();

            RichLogger.Bold("Attempting to get list of " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers");

            var dispatchers = Program.DispatcherList;
            // Only the first dispatcher is used. An empty list throws here, outside the try below,
            // so the exception leaves perform.
            var dispatcher = dispatchers[0];

            // The first address the resolver returns is sent as the IP parameter. Whether it is
            // IPv4 or IPv6 depends on the resolver's order.
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            var addr = hostEntry.AddressList[0];
            var myIP = addr.ToString();
            var CDReqStr = "RequestServerXML.aspx?UserName=" + Uri.EscapeDataString(Program.Variables["USERNAME"]) + "&SerialNo=" +
                           Uri.EscapeDataString(Program.Variables["SERIAL"]) + "&IP=" + myIP;
            // Plain concatenation, so DispatcherIP must already end where the page name can
            // follow.
            var CDAddress = dispatcher.DispatcherIP + CDReqStr;
            StreamReader reader = null;

            HttpWebRequest request = null;
            HttpWebResponse response = null;

            Background.ReportProgress(5);
            try
            {
                request = (HttpWebRequest) WebRequest.Create(CDAddress);
                response = (HttpWebResponse) request.GetResponse();

                reader = new StreamReader(response.GetResponseStream());

                // This is the xml statement
                reader.ReadLine();


                var doc = new XmlDocument();
                // With no resolver, external resources referenced by the document are not fetched
                // during LoadXml.
                doc.XmlResolver = null;

                // The first line of the response was skipped above, so only the remainder is
                // parsed.
                doc.LoadXml(reader.ReadToEnd());

                // If the root is not ServerList this is null, the list ends up empty, and the
                // success message is still logged.
                var serverList = doc.SelectSingleNode("/ServerList");

                RichLogger.Success("Successfully Connected to the Central Dispatcher and got list of " +
                                   MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers" + "\n");


                Background.ReportProgress(10);

                // Cleared only after the XML has loaded, so entries from an earlier run are
                // replaced rather than appended to.
                Program.MarqueeServers.Clear();
                if (serverList != null)
                {
                    var serverEnum = serverList.SelectNodes("ServerInfo");
                    if (serverEnum != null)
                        foreach (XmlNode server in serverEnum)
                        {
                            var urlCoeff = 0;
                            var clientCoeff = 0;
                            // ServerIP, ServerName and ServerPort are required. A missing element
                            // or a non-numeric port throws into the catch below, and servers added
                            // before it stay in the list.
                            var serverIP = server["ServerIP"].InnerText;
                            var serverName = server["ServerName"].InnerText;
                            var serverPort = server["ServerPort"].InnerText;
                            // Both coefficients are optional and default to 0.
                            if (server["Coefficient"] != null)
                                urlCoeff = Convert.ToInt32(server["Coefficient"].InnerText);
                            if (server["ClientCoefficient"] != null)
                                clientCoeff = Convert.ToInt32(server["ClientCoefficient"].InnerText);
                            var marqueeServer = new MarqueeServer(serverIP, serverName,
                                Convert.ToInt32(serverPort), urlCoeff, clientCoeff);
                            Program.MarqueeServers.Add(marqueeServer);
                        }
                }
            }
            catch (Exception)
            {
                result.Status = "Cannot get list of " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers";
                result.Success = false;
                return result;
            }
            finally
            {
                // Runs on the failure return too, so the response is closed either way.
                if (reader != null) reader.Close();
                if (response != null) response.Close();
            }

            Background.ReportProgress(25);

            //Stream data
            _signal = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Started before the pings so the download overlaps them. The logger is passed in and
            // comes back in the Result for the completion handler.
            var streamdataWorker = new BackgroundWorker();
            streamdataWorker.DoWork += StreamData;
            // Required for the CancelAsync call that ends the stream later.
            streamdataWorker.WorkerSupportsCancellation = true;
            streamdataWorker.RunWorkerCompleted += StreamDataComplete;
            streamdataWorker.RunWorkerAsync(RichLogger);

            RichLogger.Bold(
                Environment.NewLine + "Conducting ping tests to " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") +
                " Servers" + Environment.NewLine);

            var serverBW = new List<BackgroundWorker>();

            Background.ReportProgress(30);

            var i = 0;
            foreach (var ms in Program.MarqueeServers)
            {
                serverBW.Add(new BackgroundWorker());
                serverBW[i].DoWork += PingServer;
                serverBW[i].RunWorkerCompleted += PingComplete;
                serverBW[i].RunWorkerAsync(new ArrayList {ms, RichLogger});

                i++;
                // With 4 servers, the second launch gives j = 0.5 and progress 60 + 15 = 75.
                var j = (double) i / Program.MarqueeServers.Count; // for percentage
                Background.ReportProgress(60 + (int) (30 * j));
            }

            // Busy-waits until every ping worker reports not busy. With no servers the list is
            // empty and the loop exits at once.
            bool isDone;
            do
            {
                isDone = true;
                foreach (var bw in serverBW)
                    if (bw.IsBusy)
                        isDone = false;
            } while (!isDone);

            Thread.Sleep(1000);

            RichLogger.Bold("Done pinging servers");

            Background.ReportProgress(100);

            // StreamData checks CancellationPending after each read, so it stops after the current
            // read. Its completion handler then sets _signal, which releases the WaitOne below.
            streamdataWorker.CancelAsync();
            // block until the event is signalled.
            _signal.WaitOne();

            result.Success = true;
            result.Status = "Success";
            return result;
        }

        /// <summary>
        /// Downloads DataURL repeatedly in 8 KB reads, adding up the bytes, until cancellation is
        /// requested. The Result slots are 0 count, 1 logger, 2 duration and 3 success;
        /// StreamDataComplete reads them by these indexes.
        /// </summary>
        public static void StreamData(object sender, DoWorkEventArgs e)
        {
            var richLogger = (RichTextLogger) e.Argument;

            var count = 0;
            var duration = new TimeSpan();

            richLogger.Bold("Started data stream");
            try
            {
                // Timing starts before the first request, so connection setup counts toward the
                // duration.
                var start = DateTime.Now;
                var worker = (BackgroundWorker) sender;
                do
                {
                    var buf = new byte[8192];
                    var url = MELDEMEXSettings.Default.DataURL;
                    var request = (HttpWebRequest) WebRequest.Create(url);
                    // Each response is closed once read, or when a read throws.
                    using (var response = (HttpWebResponse) request.GetResponse())
                    {
                        // Get the stream associated with the response.
                        var receiveStream = response.GetResponseStream();

                        var read = 0;

                        do
                        {
                            read = receiveStream.Read(buf, 0, buf.Length);
                            count = count + read;
                        } while (read > 0 && !worker.CancellationPending);
                    }
                } while (worker.CancellationPending != true);
                var endTime = DateTime.Now;
                duration = endTime - start;
                var success = true;
                e.Result = new ArrayList {count, richLogger, duration, success};
            }
            catch (Exception)
            {
                // On an exception, duration is still zero and the bytes counted so far are
                // returned with success false.
                var success = false;
                e.Result = new ArrayList {count, richLogger, duration, success};
            }
        }

        public static void StreamDataComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var arrayList = (ArrayList) e.Result;
            // Slot 3 decides the branch, and the count and duration are read only on success.
            var success = (bool) arrayList[3];
            var richLogger = (RichTextLogger) arrayList[1];

            if (!success)
            {
                richLogger.Error("Unable to stream data" + Environment.NewLine, true, TextPosition.Right);
            }
            else
            {
                var count = (int) arrayList[0];
                var duration = (TimeSpan) arrayList[2];
                var secs = duration.TotalSeconds;
                // The divisor is 2^20. For example, 13,107,200 bytes in 10 s gives 104,857,600
                // bits / 10 / 1,048,576 = 10 Mbps.
                var megabitsPerSecond = ((double) count * 8) / secs / 1048576;
                richLogger.Bold("Done streaming data");
                richLogger.Info("Download rate: " + Math.Round(megabitsPerSecond, 2, MidpointRounding.AwayFromZero) + " Mbps");
            }

            // Set on both branches, so perform's WaitOne returns whether or not streaming
            // succeeded.
            _signal.Set();
        }

        public static void PingComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var arrayList = (ArrayList) e.Result;
            // Slot 0 holds the text built by PingServer and slot 1 holds the logger.
            var result = (string) arrayList[0];
            var richLogger = (RichTextLogger) arrayList[1];
            richLogger.Info(result);
        }

        /// <summary>
        /// Sends 10 pings with a 1300-byte buffer, a 1 s timeout and a 1 s pause after each. One
        /// worker therefore runs for roughly 10 to 20 seconds, and its text is logged in one piece
        /// when it completes.
        /// </summary>
        public static void PingServer(object sender, DoWorkEventArgs e)
        {
            var sb = new StringBuilder();
            var arrayList = (ArrayList) e.Argument;
            var ms = (MarqueeServer) arrayList[0];
            var richLogger = (RichTextLogger) arrayList[1];
            var pingSender = new Ping();
            var options = new PingOptions();

            // Use the default Ttl value which is 128,
            // but change the fragmentation behavior.
            options.DontFragment = false;

            sb.AppendLine("Pinging " + ms.ServerName + " (bytes = 1300; don't fragment = true)");

            try
            {
                var n = 10;
                var buffer = new byte[1300];
                var timeout = 1000;
                var roundTripAvg = 0.0;
                var lostp = 0;
                for (var i = 0; i < n; i++)
                {
                    var reply = pingSender.Send(ms.ServerIP, timeout, buffer, options);
                    if (reply.Status == IPStatus.Success)
                    {
                        sb.AppendLine("Round trip time: " + reply.RoundtripTime + "ms");
                        // Running mean of the replies only, i - lostp of them before this one, so
                        // 20 ms, a lost ping, then 30 ms gives (20 * 1 + 30) / 2 = 25 ms.
                        roundTripAvg = (roundTripAvg * (i - lostp) + reply.RoundtripTime) / (i - lostp + 1);
                    }
                    else if (reply.Status == IPStatus.TimedOut)
                    {
                        sb.AppendLine("Request timed out.");
                        lostp++;
                    }
                    else
                    {
                        // Any status other than Success, not just a timeout, counts as lost.
                        lostp++;
                        sb.AppendLine(reply.Status.ToString());
                    }
                    Thread.Sleep(1000);
                }
                // When all 10 pings are lost, only the per-ping lines are reported, with no
                // average.
                if (lostp != n)
                {
                    sb.Append("Average: " + roundTripAvg + "ms; ");
                    // Integer arithmetic: 3 lost gives 3 * 100 / 10 = 30%.
                    sb.AppendLine("Lost: " + lostp + " (" + lostp * 100 / n + "%)");
                }
            }
            catch (Exception)
            {
                // Lines already appended for earlier pings stay in the text ahead of this message.
                sb.Append("Unable to ping!");
            }
            // Placed after the try, so the Ping is disposed on both the normal and the exception
            // path.
            pingSender.Dispose();
            e.Result = new ArrayList {sb.ToString(), richLogger};
        }
    }
}
