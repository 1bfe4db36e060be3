namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the type of firewall profile.
    /// </summary>
    public enum FirewallProfileType
    {
        ///<summary>
        ///Domain
        ///</summary>
        Domain,
        ///<summary>
        ///Standard
        ///</summary>
        Standard,
        ///<summary>
        ///Current
        ///</summary>
        Current,
        ///<summary>
        ///Max
        ///</summary>
        Max
    }
}
