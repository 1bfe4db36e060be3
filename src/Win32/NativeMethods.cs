/*
 * Win32 declarations (kernel32, advapi32, iphlpapi, netapi32, mpr) the agent calls: process,
 * pipe and token handling for starting a process as another user, logon, and the network
 * browse, server list and ARP calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using AlveNix.Cag.Core.Win32;
using Microsoft.Win32.SafeHandles;

namespace WindowsAgent.Win32
{
    public static class NativeMethods
    {
        /// <summary>
        /// The STARTF_ flags tell CreateProcessAsUser which ProcessStartupInfo fields to use: the
        /// window state and the standard handles.
        /// </summary>
        public const int STD_INPUT_HANDLE = -10;
        public const int STARTF_USESHOWWINDOW = 0x00000001;
        public const int STARTF_USESTDHANDLES = 0x00000100;
        /// <summary>
        /// CREATE_UNICODE_ENVIRONMENT is required when lpEnvironment points to a UTF-16 block;
        /// CREATE_NO_WINDOW stops a console child from opening a window.
        /// </summary>
        public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public const int CREATE_NO_WINDOW = 0x08000000;
        /// <summary>
        /// With DUPLICATE_SAME_ACCESS, DuplicateHandle ignores dwDesiredAccess and gives the copy
        /// the source handle's rights.
        /// </summary>
        public const int DUPLICATE_SAME_ACCESS = 0x00000002;
        /// <summary>
        /// GetStdHandle signals failure with -1, not IntPtr.Zero, so its result is compared against
        /// this value.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// Returns a pseudo-handle that needs no CloseHandle, fit as a process argument to
        /// DuplicateHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Returns zero on failure, for example when the process has no console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int GetConsoleOutputCP();

        /// <summary>
        /// Both pipe ends come back as SafeFileHandle, closed on dispose; nSize 0 lets the system
        /// pick the buffer size, and lpPipeAttributes decides whether the ends can be inherited.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, SecurityAttributes lpPipeAttributes, int nSize);

        /// <summary>
        /// With bInheritHandle false this yields a copy a child process does not inherit; the copy
        /// is a SafeFileHandle the caller owns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DuplicateHandle(HandleRef hSourceProcessHandle, SafeHandle hSourceHandle, HandleRef hTargetProcessHandle,
            out SafeFileHandle lpTargetHandle, int dwDesiredAccess, bool bInheritHandle, int dwOptions);

        /// <summary>
        /// The token is a raw IntPtr, so the caller must release it with CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, TokenAccessLevels desiredAccess, out IntPtr tokenHandle);

        public static class Security
        {
            /// <summary>
            /// The token from phToken is likewise a raw IntPtr to close with CloseHandle;
            /// SetLastError lets the cause of a false return be read with
            /// Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                LogonType dwLogonType, LogonProvider dwLogonProvider, out IntPtr phToken);

            /// <summary>
            /// ProcessInformation is a class marked [Out], so the new process and thread handles
            /// are copied back into it; the caller then owns and must close both.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
                SecurityAttributes lpProcessAttributes, SecurityAttributes lpThreadAttributes, bool bInheritHandles,
                int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
                ProcessStartupInfo lpStartupInfo, [Out] ProcessInformation lpProcessInformation);

            // tokenInformationClass: TOKEN_INFORMATION_CLASS value, e.g. 18 TokenElevationType, 19 TokenLinkedToken.
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation,
                int tokenInformationLength, out int returnLength);
        }

        public static class Network
        {
            public enum ResourceScope
            {
                GlobalNetwork = 2
            }

            public enum ResourceType
            {
                Any = 0
            }

            [Flags]
            public enum ResourceUsage
            {
                Container = 0x00000002
            }

            public enum ResourceDisplayType
            {
                Domain = 1,
                Server = 2,
                Network = 6
            }

            // NETRESOURCE
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct NetworkNode
            {
                /// <summary>
                /// Field order follows NETRESOURCE; CharSet.Auto makes the LPTStr strings UTF-16 on
                /// Windows, the same width as the mpr functions declared with CharSet.Auto.
                /// </summary>
                public ResourceScope Scope;
                public ResourceType Type;
                public ResourceDisplayType DisplayType;
                public ResourceUsage Usage;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpLocalName;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpRemoteName;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpComment;
                [MarshalAs(UnmanagedType.LPTStr)]
                public string lpProvider;
            }

            /// <summary>
            /// Layout of one level-100 entry in the buffer NetServerEnum allocates.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct SERVER_INFO_100
            {
                public int platformId;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string name;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct MIB_IPNETROW
            {
                public int dwIndex;
                public int dwPhysAddrLen;
                /// <summary>
                /// The six mac bytes and two pad bytes fill the struct's 8-byte physical address
                /// field; only the first dwPhysAddrLen bytes are meaningful.
                /// </summary>
                public byte mac0;
                public byte mac1;
                public byte mac2;
                public byte mac3;
                public byte mac4;
                public byte mac5;
                public byte pad0;
                public byte pad1;
                /// <summary>
                /// An IPv4 address in network byte order.
                /// </summary>
                public int dwAddr;
                public int dwType;
            }

            /// <summary>
            /// AsAny marshals a NetworkNode struct or null; null opens the enumeration at the top
            /// of the network.
            /// </summary>
            [DllImport("mpr.dll", CharSet = CharSet.Auto)]
            public static extern int WNetOpenEnum(ResourceScope dwScope, ResourceType dwType, ResourceUsage dwUsage,
                [In, MarshalAs(UnmanagedType.AsAny)] object lpNetResource, out IntPtr lphEnum);

            /// <summary>
            /// lpcCount goes in as the number of entries wanted and comes back as the number read;
            /// a return of 259 ends the enumeration.
            /// </summary>
            [DllImport("mpr.dll", CharSet = CharSet.Auto)]
            public static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

            [DllImport("mpr.dll")]
            public static extern int WNetCloseEnum(IntPtr hEnum);

            /// <summary>
            /// bufPtr receives a buffer allocated by the system, which must be released with
            /// NetApiBufferFree.
            /// </summary>
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int NetServerEnum(string serverName, int level, ref IntPtr bufPtr, int prefMaxLen,
                out int entriesRead, out int totalEntries, int serverType, string domain, out int resumeHandle);

            [DllImport("netapi32.dll")]
            public static extern int NetApiBufferFree(IntPtr buffer);

            /// <summary>
            /// Both addresses are IPv4 in network byte order; macAddressLength goes in as the
            /// buffer size, 6, and comes back as the bytes written.
            /// </summary>
            [DllImport("iphlpapi.dll", EntryPoint = "SendARP")]
            public static extern int SendArp(int destIp, int srcIp, byte[] macAddress, ref int macAddressLength);

            /// <summary>
            /// Called with a zero buffer and pdwSize 0, it returns 122 and sets pdwSize to the size
            /// needed; 232 means the table is empty.
            /// </summary>
            [DllImport("iphlpapi.dll")]
            public static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);
        }
    }
}
