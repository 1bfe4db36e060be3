/*
 * STARTUPINFO for CreateProcessAsUser (a class, so it is passed by reference).
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsAgent.Win32
{
    /// <summary>
    /// Sequential layout maps these fields one to one onto the native STARTUPINFO, so their order
    /// and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ProcessStartupInfo
    {
        /// <summary>
        /// Left at 0 here, while STARTUPINFO expects the structure's size in this field.
        /// </summary>
        public int cb;
        public IntPtr lpReserved = IntPtr.Zero;
        public IntPtr lpDesktop = IntPtr.Zero;
        public IntPtr lpTitle = IntPtr.Zero;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        /// <summary>
        /// Windows reads wShowWindow and the three std handles only when the matching STARTF flags
        /// are set here.
        /// </summary>
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2 = IntPtr.Zero;
        public IntPtr hStdInput = IntPtr.Zero;
        public IntPtr hStdOutput = IntPtr.Zero;
        public IntPtr hStdError = IntPtr.Zero;
    }
}
