namespace WindowsAgent
{
    /// <summary>
    /// Defines Types of Event Log Requests
    /// </summary>
    public enum EventLogRequestType
    {
        ///<summary>
        ///Event log Names
        ///</summary>
        Logs,
        ///<summary>
        ///Event log Entries
        ///</summary>
        Entrys
    }
}
