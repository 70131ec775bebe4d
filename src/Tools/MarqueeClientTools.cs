using System;
using System.Collections.Generic;

namespace MELDEMEX.Tools
{
    class MarqueeClientTools
    {
        /// <summary>
        /// the part of logic to get a list of Marquee Servers from a Dispatcher
        /// </summary>
        /// <param name="_bw">the worker that receives the log output</param>
        /// <param name="passed">the list of Dispatchers; only the first one is queried</param>
        /// <returns></returns>
        public static System.Collections.ArrayList GetServers(System.ComponentModel.BackgroundWorker _bw, List<MELDEMEX.Classes.Dispatcher> passed)
        {
            MELDEMEX.Core.RichTextLogger logger = new MELDEMEX.Core.RichTextLogger(_bw);
            //If there is more than one dispatcher, only the first one will be used
            if (passed.Count > 0)
            {
                // This takes the first address the host resolves to, which may be IPv6 or some
                // other adapter. It throws outside the try if there are no addresses.
                String from_IP = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
                // DispatcherIP must already end in a path separator, because the page name is
                // appended directly. Username and serial are URL-encoded.
                String address = passed[0].DispatcherIP + "RequestServerXML.aspx?UserName=" + Uri.EscapeDataString(Program.Variables["USERNAME"]) + "&SerialNo=" + Uri.EscapeDataString(Program.Variables["SERIAL"]) + "&IP=" + from_IP;
                String msg = Environment.NewLine + "Attempting to get list of " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers";
                logger.Bold(msg, true, MELDEMEX.Core.TextPosition.Left);

                System.IO.StreamReader respStream = null;
                System.Net.HttpWebRequest http = null;
                System.Net.HttpWebResponse wr = null;
                try
                {
                    http = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(address);
                    wr = (System.Net.HttpWebResponse)http.GetResponse();
                    respStream = new System.IO.StreamReader(wr.GetResponseStream());
                    //bypass the first line
                    respStream.ReadLine();

                    //load the xml into the xmlDoc
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    // With a null resolver, no external DTDs or entities are fetched while the
                    // reply is parsed.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(respStream.ReadToEnd());

                    //remove all previously saved items & read the xml into the list
                    System.Xml.XmlNode rootNode = xmlDoc.SelectSingleNode("/ServerList");
                    msg = "Successfully Connected to the Central Dispatcher and got list of " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers:";
                    logger.Success(msg, true, MELDEMEX.Core.TextPosition.Left);

                    // The global list is cleared only after the XML has parsed and the root node
                    // has been found, so earlier failures leave the previous list in place. A
                    // failure during the loop leaves the list partly filled.
                    Program.MarqueeServers.Clear();
                    foreach (System.Xml.XmlNode node in rootNode.SelectNodes("ServerInfo"))
                    {
                        int coefficient = 0;
                        int clientCoefficient = 0;
                        String ip = node["ServerIP"].InnerText;
                        String name = node["ServerName"].InnerText;
                        String port = node["ServerPort"].InnerText;
                        // Coefficient and ClientCoefficient are optional and default to 0.
                        // ServerIP, ServerName and ServerPort are required. A missing one throws a
                        // NullReferenceException, which the catch below turns into the error
                        // result.
                        if (node["Coefficient"] != null)
                        {
                            coefficient = Convert.ToInt32(node["Coefficient"].InnerText);
                        }
                        if (node["ClientCoefficient"] != null)
                        {
                            clientCoefficient = Convert.ToInt32(node["ClientCoefficient"].InnerText);
                        }
                        MELDEMEX.Classes.MarqueeServer server = new MELDEMEX.Classes.MarqueeServer(ip, name, Convert.ToInt32(port), coefficient, clientCoefficient);
                        Program.MarqueeServers.Add(server);
                        logger.Info(server.ToString(), true, MELDEMEX.Core.TextPosition.Left);
                    }
                    return new System.Collections.ArrayList() { true, true, msg };

                }
                catch (Exception)
                {
                    msg = "Cannot get list of " + MELDEMEXTools.GetLocaleString("MarqueeAdjective") + " Servers";
                    logger.Error(msg, true, MELDEMEX.Core.TextPosition.Right);
                    return new System.Collections.ArrayList() { true, false, msg };
                }
                finally
                {
                    // The response is closed here whether the call succeeded or failed.
                    if (wr != null) { wr.Close(); }
                    if (respStream != null) { respStream.Close(); }
                }
            }
            return new System.Collections.ArrayList() { false, false, "Cannot connect to the Central Dispatcher" };
        }
    }
}
