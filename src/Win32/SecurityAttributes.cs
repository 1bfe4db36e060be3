/*
 * SECURITY_ATTRIBUTES for CreatePipe and CreateProcessAsUser (a class, so it is passed by reference).
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsAgent.Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public class SecurityAttributes
    {
        public int nLength = Marshal.SizeOf(typeof(SecurityAttributes));
        public IntPtr lpSecurityDescriptor = IntPtr.Zero;
        public bool bInheritHandle;
    }
}
