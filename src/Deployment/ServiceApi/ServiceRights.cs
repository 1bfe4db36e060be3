/*
 * Access rights for a service handle (SERVICE_* and the standard DELETE right).
 */
using System;

namespace WindowsAgent.Deployment.ServiceApi
{
    [Flags]
    public enum ServiceRights
    {
        QueryConfig = 0x0001,
        ChangeConfig = 0x0002,
        QueryStatus = 0x0004,
        EnumerateDependents = 0x0008,
        Start = 0x0010,
        Stop = 0x0020,
        PauseContinue = 0x0040,
        Interrogate = 0x0080,
        UserDefinedControl = 0x0100,
        Delete = 0x00010000,
        AllAccess = 0x000F01FF
    }
}
