namespace MELDEMEX.Classes
{
    /// <summary>
    /// One CyveLia mainframe, as host name or IP address and port.
    /// </summary>
    class CyveLiaServer
    {
        public CyveLiaServer(string hostname, int port)
        {
            Hostname = hostname;
            Port = port;
        }

        public string Hostname { get; set; }
        public int Port { get; set; }
    }
}
