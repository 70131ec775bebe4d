using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace MELDEMEX.Tools
{
    /// <summary>
    /// TCP reachability checks for the connectivity tests.
    /// </summary>
    static class TDT_PortPathTools
    {
        /// <summary>
        /// Milliseconds a connection attempt may take.
        /// </summary>
        private const int ConnectTimeout = 3000;

        private static readonly Regex IPv4 = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");

        public static bool IsIPAddress(string host, int startat)
        {
            return host != null && startat <= host.Length && IPv4.IsMatch(host.Substring(startat).Trim());
        }

        public static bool ConnectIP(string ip, int port)
        {
            IPAddress address;
            return IPAddress.TryParse(ip, out address) && Connect(address.ToString(), port);
        }

        public static bool ConnectDNS(string host, int port)
        {
            return Connect(host, port);
        }

        private static bool Connect(string host, int port)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    IAsyncResult attempt = client.BeginConnect(host, port, null, null);
                    if (!attempt.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    {
                        return false;
                    }
                    client.EndConnect(attempt);
                    return client.Connected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
