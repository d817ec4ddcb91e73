namespace MediaController.Datasources
{
    /// <summary>
    /// One protocolInfo entry of a device's list, e.g. "http-get:*:audio/mpeg:*".
    /// </summary>
    public class ProtocolInfo
    {
        public ProtocolInfo(string protocolInfo)
        {
            OriginalString = protocolInfo;
        }

        public string OriginalString { get; private set; }
    }
}
