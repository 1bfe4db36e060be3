/*
 * SERVICE_CONTROL_* codes for ControlService.
 */
namespace WindowsAgent.Deployment.ServiceApi
{
    public enum ServiceControl
    {
        Stop = 1
    }
}
