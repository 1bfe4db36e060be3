// Stand-in for the core's platform information: the operating system the agent runs on.
namespace AlveNix.Cag.Core.Agent
{
    public static class Platform
    {
        public static System.OperatingSystem OperatingSystem
        {
            get { return System.Environment.OSVersion; }
        }
    }
}
