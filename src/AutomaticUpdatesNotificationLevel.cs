namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the notification level of an update to the Windows Automatic Updates service. 
    /// </summary>
    public enum AutomaticUpdatesNotificationLevel
    {
        ///<summary>
        ///Not configured.
        ///</summary>
        aunlNotConfigured,
        ///<summary>
        ///The Automatic Updates service is disabled.
        ///</summary>
        aunlDisabled,
        ///<summary>
        ///Only notify the user before downloading the update.
        ///</summary>
        aunlNotifyBeforeDownload,
        ///<summary>
        ///Only notify the user before installing the update.
        ///</summary>
        aunlNotifyBeforeInstallation,
        ///<summary>
        ///Scheduled installation.
        ///</summary>
        aunlScheduledInstallation
    }
}
