/*
 * SERVICE_CONTROL_* codes for ControlService.
 */
namespace WindowsAgent.Deployment.ServiceApi
{
    public enum ServiceControl
    {
        Stop = 1,
        Pause = 2,
        Continue = 3,
        Interrogate = 4
    }
}
