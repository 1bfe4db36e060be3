// Stand-in for the agent core's LogonProvider: the LOGON32_PROVIDER_* values LogonUser takes.
namespace AlveNix.Cag.Core.Win32
{
    public enum LogonProvider
    {
        Default = 0,
        WinNT35 = 1,
        WinNT40 = 2,
        WinNT50 = 3,
        // LOGON32_LOGON_NEW_CREDENTIALS is served by the WinNT50 provider.
        NewCredentials = WinNT50
    }
}
