namespace MELDEMEX.Classes
{
    /// <summary>
    /// The settings CyveLiaSettings keeps from the client's signon.fcr.
    /// </summary>
    public enum CyveLiaSettingsLine
    {
        Serial,
        Username,
        CommunicationsDriver,
        PrimaryHost,
        PrimaryPort,
        AlternateHost,
        AlternatePort,
        ResolverType,
        DNSServerList
    }
}
