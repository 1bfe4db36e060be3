/*
 * SV_TYPE_* server types for NetServerEnum.
 */
using System;

namespace WindowsAgent.Win32
{
    [Flags]
    public enum ServerListType
    {
        Workstation = 0x00000001,
        Server = 0x00000002
    }
}
