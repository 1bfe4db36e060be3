/*
 * SERVICE_* current states as QueryServiceStatus reports them.
 */
namespace WindowsAgent.Deployment.ServiceApi
{
    public enum ServiceState
    {
        Stop = 1,
        Starting = 2,
        Stopping = 3,
        Run = 4,
        Continuing = 5,
        Pausing = 6,
        Paused = 7
    }
}
