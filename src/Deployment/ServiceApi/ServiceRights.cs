/*
 * Access rights for a service handle (SERVICE_* and the standard DELETE right).
 */
using System;

namespace WindowsAgent.Deployment.ServiceApi
{
    [Flags]
    public enum ServiceRights
    {
        QueryStatus = 0x0004,
        Start = 0x0010,
        Stop = 0x0020,
        Delete = 0x00010000
    }
}
