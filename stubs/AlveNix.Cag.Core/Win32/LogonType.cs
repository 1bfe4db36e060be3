// Stand-in for the agent core's LogonType: the LOGON32_LOGON_* values LogonUser takes.
namespace AlveNix.Cag.Core.Win32
{
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        NewCredentials = 9
    }
}
