// Stand-in for the agent core's LogonProvider: the LOGON32_PROVIDER_* values LogonUser takes.
namespace AlveNix.Cag.Core.Win32
{
    public enum LogonProvider
    {
        Default = 0,
        // LOGON32_PROVIDER_WINNT50, the provider that serves LOGON32_LOGON_NEW_CREDENTIALS.
        NewCredentials = 3
    }
}
