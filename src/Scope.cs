namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the scope of addresses from which a port can listen (NET_FW_SCOPE).
    /// </summary>
    public enum Scope
    {
        All = 0,
        LocalSubnet = 1,
        Custom = 2,
        Max = 3
    }
}
