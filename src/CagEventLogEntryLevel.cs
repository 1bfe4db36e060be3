namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the type of event logging used with an application.

    /// </summary>
    public enum CagEventLogEntryLevel
    {
        ///<summary>
        ///An error event. 
        ///</summary>
        Error,
        ///<summary>
        ///A warning event. This type indicates a problem that is not immediately significant.
        ///</summary>
        Warning,
        ///<summary>
        ///An information event.
        ///</summary>
        Information,
        ///<summary>
        ///A success audit event.
        ///</summary>
        SuccessAudit,
        ///<summary>
        ///A failure audit event. 
        ///</summary>
        FailureAudit,
        ///<summary>
        ///A critical event.
        ///</summary>
        Critical,
        ///<summary>
        ///A log entry type indicating that the full kerberos protocol was used.
        ///</summary>
        MicrosoftWindowsSecuritySSPInformation,
        ///<summary>
        ///A log entry type indicating that some kind of unclean shutdown happened on the computer.
        ///</summary>
        MicrosoftWindowsKernelPowerCritical,
        ///<summary>
        ///other log event type.
        ///</summary>
        Other,
    }
}
