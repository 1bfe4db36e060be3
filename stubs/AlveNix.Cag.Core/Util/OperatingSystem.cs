// Stand-in for the agent core's platform helper (namespace AlveNix.Cag.Core.Util.Platform).
namespace AlveNix.Cag.Core.Util.Platform
{
    public static class OperatingSystem
    {
        public static bool Is64Bit => System.Environment.Is64BitOperatingSystem;
    }
}
