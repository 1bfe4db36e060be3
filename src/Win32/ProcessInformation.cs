/*
 * PROCESS_INFORMATION filled by CreateProcessAsUser (a class, so it is passed by reference).
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsAgent.Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public class ProcessInformation
    {
        public IntPtr hProcess = IntPtr.Zero;
        public IntPtr hThread = IntPtr.Zero;
        public int dwProcessId;
        public int dwThreadId;
    }
}
