// Stand-in for the agent core's LogonType: the LOGON32_LOGON_* values LogonUser takes.
namespace AlveNix.Cag.Core.Win32
{
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9
    }
}
