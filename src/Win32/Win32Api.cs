/*
 * Token queries through GetTokenInformation: the elevation type of a token and, for a limited
 * (UAC-filtered) token, its linked elevated token. Failures throw Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WindowsAgent.Win32
{
    public static class Win32Api
    {
        private const int TokenElevationTypeClass = 18;
        private const int TokenLinkedTokenClass = 19;

        public static TokenElevationType GetTokenElevationType(IntPtr token)
        {
            return (TokenElevationType)GetTokenInformation(token, TokenElevationTypeClass, sizeof(int)).ToInt32();
        }

        // The caller owns the returned token.
        public static SafeTokenHandle GetLinkedToken(IntPtr token)
        {
            return new SafeTokenHandle(GetTokenInformation(token, TokenLinkedTokenClass, IntPtr.Size));
        }

        // Both classes return one pointer-sized or DWORD value.
        private static IntPtr GetTokenInformation(IntPtr token, int infoClass, int size)
        {
            var buffer = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int returnLength;
                if (!NativeMethods.Security.GetTokenInformation(token, infoClass, buffer, size, out returnLength))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return size == IntPtr.Size ? Marshal.ReadIntPtr(buffer) : new IntPtr(Marshal.ReadInt32(buffer));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
