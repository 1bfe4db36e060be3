namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the IP version (NET_FW_IP_VERSION).
    /// </summary>
    public enum IPVersion
    {
        V4 = 0,
        V6 = 1,
        Any = 2,
        Max = 3
    }
}
