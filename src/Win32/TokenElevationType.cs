/*
 * TOKEN_ELEVATION_TYPE: Default (no split token), Full (elevated), Limited (filtered admin token).
 */
namespace WindowsAgent.Win32
{
    public enum TokenElevationType
    {
        Default = 1,
        Full = 2,
        Limited = 3
    }
}
