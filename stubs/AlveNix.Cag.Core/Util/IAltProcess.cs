// Stand-in for the core's alternative process: a process the agent can start as the logged-on user.
namespace AlveNix.Cag.Core.Util
{
    public interface IAltProcess
    {
        /// <summary>Starts the process as the logged-on user, elevated if asked; false when it could not start.</summary>
        bool StartProcess(bool elevatePrivileges);
    }
}
