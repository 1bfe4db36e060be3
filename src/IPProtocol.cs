namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the IP protocol (NET_FW_IP_PROTOCOL).
    /// </summary>
    public enum IPProtocol
    {
        Tcp = 6,
        Udp = 17,
        Any = 256
    }
}
