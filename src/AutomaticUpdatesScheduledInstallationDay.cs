namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify the days on which the Automatic Updates service performs scheduled installations.

    /// </summary>
    public enum AutomaticUpdatesScheduledInstallationDay
    {
        ///<summary>
        ///Every day.
        ///</summary>
        ausidEveryDay,
        ///<summary>
        ///Every Sunday.
        ///</summary>
        ausidEverySunday,
        ///<summary>
        ///Every Monday.
        ///</summary>
        ausidEveryMonday,
        ///<summary>
        ///Every Tuesday.
        ///</summary>
        ausidEveryTuesday,
        ///<summary>
        ///Every Wednesday.
        ///</summary>
        ausidEveryWednesday,
        ///<summary>
        ///Every Thursday.
        ///</summary>
        ausidEveryThursday,
        ///<summary>
        ///Every Friday.
        ///</summary>
        ausidEveryFriday,
        ///<summary>
        ///Every Saturday.
        ///</summary>
        ausidEverySaturday
    }
}
