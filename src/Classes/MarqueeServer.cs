/*
 * Plain data record for one Marquee server: address, display name, port and two integer
 * coefficients, set through the constructor and kept as mutable properties.
 */
using System;

namespace MELDEMEX.Classes
{
    public class MarqueeServer
    {
        private string _serverIP;
        private string _serverName;
        private int _serverPort;
        /// <summary>
        /// Coefficient and ClientCoefficient are stored as given; nothing here checks or combines
        /// them.
        /// </summary>
        private int _coefficient;
        private int _clientCoefficient;

        /// <summary>
        /// Assigns through the properties, which do no validation, so null names or negative ports
        /// are stored unchanged.
        /// </summary>
        public MarqueeServer(string serverIP, string serverName, int serverPort, int coefficient, int clientCoefficient)
        {
            ServerIP = serverIP;
            ServerName = serverName;
            ServerPort = serverPort;
            Coefficient = coefficient;
            ClientCoefficient = clientCoefficient;
        }

        /// <summary>
        /// Returns the name alone so the object displays by name in lists; ToString(true) lists
        /// every field as name=value pairs.
        /// </summary>
        public override string ToString()
        {
            return ServerName;
        }

        public String ToString(bool debug)
        {
            if (debug)
                return "ServerIP=" + ServerIP + ", ServerName=" + ServerName + ", ServerPort=" + ServerPort + ", Coefficient=" + Coefficient + ", ClientCoefficient=" + ClientCoefficient;
            return ToString();
        }

        public string ServerIP
        {
            get { return _serverIP; }
            set { _serverIP = value; }
        }

        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        public int ServerPort
        {
            get { return _serverPort; }
            set { _serverPort = value; }
        }

        public int Coefficient
        {
            get { return _coefficient; }
            set { _coefficient = value; }
        }

        public int ClientCoefficient
        {
            get { return _clientCoefficient; }
            set { _clientCoefficient = value; }
        }
    }
}
