/*
 * Owns an access token (or other kernel) handle and closes it with CloseHandle.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace WindowsAgent.Win32
{
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public static readonly SafeTokenHandle Zero = new SafeTokenHandle(IntPtr.Zero);

        public SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }
    }
}
