/*
 * Discovers computers, network containers and IP devices on the networks this Windows host is
 * attached to. It uses Win32 calls (NetServerEnum, the WNet enumeration functions, SendARP and
 * LogonUser), raw ICMP sockets, SNMP and NetBIOS queries. One path walks WNet containers
 * recursively from the network root into a NetworkResource tree, optionally while impersonating an
 * account, and reports servers through a callback that can cancel. A second path pings up to
 * scanSizeLimit hosts in each active Ethernet or Wi-Fi IPv4 segment and starts a thread per host
 * that guesses its OS from the ping TTL. It then waits, reads the ARP table and turns each local,
 * non-broadcast entry into a probed NetworkDevice. The osType dictionary is shared by those
 * threads and the ARP pass and is only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Addins;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.DomainObjects;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Util.Net;
using AlveNix.Cag.Core.Win32;
using WindowsAgent.Win32;
using System.Security.Principal;

namespace WindowsAgent
{
    /// <summary>
    /// Mono.Addins picks this class up as an extension; it implements INetwork with the
    /// Windows-specific calls declared below.
    /// </summary>
    [Extension]
    public class WindowsNetwork : INetwork
    {
        /// <summary>
        /// Library name shared by every WNet import in this class, so they all bind to the Multiple
        /// Provider Router DLL.
        /// </summary>
        internal const string MPR_DLL = "mpr.dll";

        /// <summary>
        /// The destination is an IPv4 address packed into an int in network byte order (see
        /// ConvertIpToInt32). A source of 0 lets Windows choose the interface. macAddressLength is
        /// in/out: the buffer size going in and the bytes written coming back.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "SendARP")]
        internal extern static int SendArp(int destIpAddress, int srcIpAddress, byte[] macAddress, ref Int32 macAddressLength);

        /// <summary>
        /// Called with level 100 by GetComputerNames; pBuf receives a buffer allocated by the API
        /// that has to be released with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32")]
        private static extern int NetServerEnum(
          string serverName,
          int dwLevel,
          ref IntPtr pBuf,
          int dwPrefMaxLen,
          out int dwEntriesRead,
          out int dwTotalEntries,
          int dwServerType,
          string domain,
          out int dwResumeHandle);

        /// <summary>
        /// Level-based query for a single server; its returned buffer is also released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int NetServerGetInfo(
          string serverName,
          int level,
          out IntPtr pSERVER_INFO_XXX);

        /// <summary>
        /// Releases buffers that the Netapi32 functions allocated.
        /// </summary>
        [DllImport("Netapi32")]
        private static extern int NetApiBufferFree(IntPtr pBuf);

        /// <summary>
        /// Returns the names of machines announcing themselves as workstations or servers, as a
        /// read-only list. It passes the raw NetServerEnum status back through resultCode, so
        /// callers can tell an empty network from a failed call. Any non-zero status, including
        /// more data being available, yields an empty list.
        /// </summary>
        internal static IEnumerable<string> GetComputerNames(out int resultCode)
        {
            // OR-ing the two ServerListType flags asks for both kinds of machine in one call.
            var serverType = (int)ServerListType.Workstation | (int)ServerListType.Server;
            var pBuf = IntPtr.Zero;
            int entriesRead, totalEntries, resumeHandle;

            // Byte stride of one level-100 record in the returned array: an int followed by a
            // string pointer. After padding that is 16 bytes in a 64-bit process and 8 in a 32-bit
            // one.
            var infoSize = Marshal.SizeOf(typeof(SERVER_INFO_100));
            // Level 100 selects SERVER_INFO_100 records. A preferred maximum length of -1 lets the
            // API allocate a buffer large enough for all entries. Null server and domain mean the
            // local machine and its primary domain.
            resultCode = NetServerEnum(null, 100, ref pBuf, -1, out entriesRead, out totalEntries, serverType, null, out resumeHandle);

            Logger.Information(string.Format("NetServerEnum result:{0}, Entries:{1}", resultCode, totalEntries));

            var results = new List<string>(entriesRead);
            if (resultCode == (int)NERR.NO_ERROR)
            {
                // Records lie back to back, so record i starts at pBuf + i * infoSize; with
                // 16-byte records the third name is read from pBuf + 32.
                for (var i = 0; i < entriesRead; i++)
                {
                    var pBufOffset = new IntPtr(pBuf.ToInt64() + i * infoSize);
                    // PtrToStructure copies the record and marshals the wide-string pointer into a
                    // managed string, so the names stay valid after the buffer is freed below.
                    var serverInfo = (SERVER_INFO_100)Marshal.PtrToStructure(pBufOffset, typeof(SERVER_INFO_100));
                    results.Add(serverInfo.name);
                }
            }

            // The buffer is freed whenever one was returned, whatever the status, because the API
            // can hand back a buffer alongside a non-zero code such as more data.
            if (pBuf != IntPtr.Zero)
                NetApiBufferFree(pBuf);

            return results.AsReadOnly();
        }

        /// <summary>
        /// Managed mirror of the level-100 record: platform id, then a pointer to the Unicode
        /// server name. Field order must match the native layout, because infoSize and the record
        /// offsets above depend on it.
        /// </summary>
        private struct SERVER_INFO_100
        {
            private int platformId;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string name;
        } ;

        /// <summary>
        /// Mirror of the level-101 record with version, type bits and comment; the Unicode CharSet
        /// makes the LPTStr fields marshal as wide strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVER_INFO_101
        {
            public int PlatformId;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Name;
            public int VersionMajor;
            public int VersionMinor;
            public int Type;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string Comment;
        };

        /// <summary>
        /// Win32 status codes compared against the results of NetServerEnum and WNetEnumResource;
        /// NO_ERROR and ERROR_NO_MORE_ITEMS steer the loops in this class.
        /// </summary>
        public enum NERR
        {
            NO_ERROR = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_MORE_ITEMS = 259,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = 124,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_NETWORK_BUSY = 54,
            ERROR_BAD_NETPATH = 53,
            ERROR_NO_NETWORK = 1222,
            ERROR_INVALID_HANDLE_STATE = 1609,
            ERROR_EXTENDED_ERROR = 1208
        }
        
        /// <summary>
        /// Fills lpBuffer with NetworkNode records. lpcCount is in/out, and -1 asks for as many
        /// records as fit. lpBufferSize carries the buffer size in and may be rewritten by the
        /// call.
        /// </summary>
        [DllImport(MPR_DLL, CharSet = CharSet.Auto)]
        internal extern static int WNetEnumResource (IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// lpNetResource is marshalled AsAny, so either null (the top of the scope) or a
        /// NetworkNode read from an earlier enumeration can be passed as the container to open.
        /// </summary>
        [DllImport(MPR_DLL, CharSet = CharSet.Auto)]
        internal static extern int WNetOpenEnum(ResourceScope dwScope, ResourceType dwType, ResourceUsage dwUsage, [In, MarshalAs (UnmanagedType.AsAny)] object lpNetResource, out IntPtr lphEnum);
        
        /// <summary>
        /// Layout of one native NETRESOURCE record as read from the WNetEnumResource buffer: four
        /// int-sized enums followed by four string pointers. EnumerateResources steps through the
        /// buffer by its marshalled size.
        /// </summary>
        public struct NetworkNode
        {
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
        /// Numbered from 1 to match the native scope constants, so GlobalNetwork is 2 and Context
        /// is 5.
        /// </summary>
        public enum ResourceScope
        {
            Connected = 1,
            GlobalNetwork,
            Remembered,
            Recent,
            Context
        }

        /// <summary>
        /// Native resource type values; Scan passes Any (0) so no type is filtered out.
        /// </summary>
        public enum ResourceType
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8,
        }

        /// <summary>
        /// Values can be combined; All is Connectable | Container | Attached, which is 0x13.
        /// </summary>
        [Flags]
        public enum ResourceUsage
        {
            Any = 0x00000000,
            Connectable = 0x00000001,
            Container = 0x00000002,
            NoLocalDevice = 0x00000004,
            Sibling = 0x00000008,
            Attached = 0x00000010,
            All = (Connectable | Container | Attached)
        }

        /// <summary>
        /// Ordinals counting from 0 are compared with each enumerated record's DisplayType. Domain
        /// (1) and Network (6) trigger recursion, and Server (2) triggers the callback.
        /// </summary>
        public enum ResourceDisplayType
        {
            Generic,
            Domain,
            Server,
            Share,
            File,
            Group,
            Network,
            Root,
            ShareAdmin,
            Directory,
            Tree,
            NdsContainer
        }

        /// <summary>
        /// Connection option bits for WNetAddConnection2 and WNetCancelConnection2; NIL requests
        /// none of them.
        /// </summary>
        [Flags] public enum dwFlags
        {
            NIL = 0x00000000,
            CONNECT_UPDATE_PROFILE = 0x00000001,
            CONNECT_UPDATE_RECENT = 0x00000002,
            CONNECT_TEMPORARY = 0x00000004,
            CONNECT_INTERACTIVE = 0x00000008,
            CONNECT_PROMPT = 0x00000010,
            CONNECT_REDIRECT = 0x00000080,
            CONNECT_CURRENT_MEDIA = 0x00000200,
            CONNECT_COMMANDLINE = 0x00000800,
            CONNECT_CMD_SAVECRED = 0x00001000,
            CONNECT_CRED_RESET = 0x00002000,
        }

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
        /// a failed connection attempt.
        /// </summary>
        [DllImport (MPR_DLL, SetLastError = true)]
        internal extern static int WNetAddConnection2 (ref NetResource lpNetResource, string lpPassword, string lpUserName, dwFlags dwFlags);

        /// <summary>
        /// Second NETRESOURCE mirror, passed by reference to WNetAddConnection2 and by value to
        /// WNetUseConnection.
        /// </summary>
        public struct NetResource
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport (MPR_DLL)]
        internal extern static int WNetUseConnection (IntPtr hwndOwner, NetResource lpNetResource, string lpPassword, string lpUserID, long dwFlags, out object lpAccessName, IntPtr lpBufferSize, IntPtr lpResult);
        
        [DllImport (MPR_DLL)]
        internal extern static int WNetGetConnection (string lpszLocalName, IntPtr lpszRemoteName, ref int cbRemoteName);
        
        /// <summary>
        /// force cancels the connection even when files on it are still open.
        /// </summary>
        [DllImport (MPR_DLL)]
        internal extern static int WNetCancelConnection2 (string lpLocalName, dwFlags dwFlags, bool force);

        /// <summary>
        /// Closes a handle obtained from WNetOpenEnum; EnumerateResources calls it after its read
        /// loop.
        /// </summary>
        [DllImport(MPR_DLL, CharSet = CharSet.Auto)]
        internal extern static int WNetCloseEnum(IntPtr hEnum);

        /// <summary>
        /// Overload without a callback, so the whole tree is walked with no progress reports and no
        /// way to cancel.
        /// </summary>
        public NetworkResource EnumerateResources(ResourceScope scope, ResourceType type, ResourceUsage usage, string userName, string password)
        {
            return EnumerateResources(scope, type, usage, userName, password, null);
        }

        /// <summary>
        /// Optionally logs on and impersonates the given account, walks WNet resources from the top
        /// of the scope into a fresh NetworkResource, and returns it. A failed logon is only
        /// logged, and the enumeration then runs under the current identity.
        /// </summary>
        public NetworkResource EnumerateResources(ResourceScope scope, ResourceType type, ResourceUsage usage, string userName, string password, NetworkResourceFoundEvent callback)
        {
            var impersonating = false;
            var hToken = IntPtr.Zero;
            WindowsImpersonationContext impersonationContext = null;

            // Impersonation is attempted only when both user name and password are non-empty;
            // otherwise only the log line in the else branch runs.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                var domain = string.Empty;
                if (userName.Contains("\\"))
                {
                    domain = userName.Substring(0, userName.LastIndexOf('\\'));
                    userName = userName.Substring(domain.Length + 1);
                }
                Logger.Information(string.Format("LogonUser Domain:{0} UserName:{1}", domain, userName));

                // A network logon produces a token for reaching remote resources. hToken stays
                // open while impersonating and is closed after the enumeration.
                if (!NativeMethods.Security.LogonUser(userName, domain, password, LogonType.Network, LogonProvider.Default, out hToken))
                {
                    var errorNumber = Marshal.GetLastWin32Error();
                    Logger.Information(string.Format("LogonUser failed with error code : {0}", errorNumber));
                }
                else
                {
                    // Impersonation changes the identity of the current thread, so the WNet calls
                    // made below run as the logged-on account.
                    impersonationContext = new WindowsIdentity(hToken).Impersonate();
                    impersonating = true;

                    var currentIdentity = WindowsIdentity.GetCurrent();
                    if (currentIdentity != null)
                    {
                        Logger.Information("Impersonating as " + currentIdentity.Name);
                    }
                }
            }
            else
            {
                Logger.Information("Impersonation credentials not supplied.");
            }

            var networkResource = new NetworkResource();

            // A null parent opens the enumeration at the top of the chosen scope; the recursive
            // overload fills networkResource in place.
            EnumerateResources(null, networkResource, scope, type, usage, callback);

            // Restores the thread's original identity, then closes the logon token; both steps are
            // skipped when no logon succeeded.
            if (impersonating)
            {
                impersonationContext.Undo();
                NativeMethods.CloseHandle(hToken);
            }

            return networkResource;
        }

        /// <summary>
        /// Recursive worker. It opens an enumeration on parentNode and reads batches of records
        /// into one 16 KB unmanaged buffer, appending each record as a child of networkResource. It
        /// descends into domains and networks and reports servers through the callback. A false
        /// return from the callback sets cancelled, which ends only this call's loop; a caller one
        /// level up carries on with its own records.
        /// </summary>
        private void EnumerateResources(object parentNode, NetworkResource networkResource, ResourceScope scope, ResourceType type, ResourceUsage usage, NetworkResourceFoundEvent callback)
        {
            var result = WNetOpenEnum(scope, type, usage, parentNode, out var enumHandle);
            // A failed open is logged and leaves networkResource without children; no buffer has
            // been allocated yet, so there is nothing to free.
            if (result != 0)
            {
                Logger.Information("NET WNetOpenEnum returned " + result);
                return;
            }

            Logger.Information(string.Format("NET WNetOpenEnum OK, Scope:{0}, Type:{1}, Usage:{2}", scope, type, usage));
            var count = -1;
            var cancelled = false;
            var resultBufferSize = 16384;
            var resultPtr = Marshal.AllocHGlobal(resultBufferSize);
            do
            {
                // count and resultBufferSize are in/out, so both are reset before each call. -1
                // asks for as many records as fit, and 16384 restates the buffer size the previous
                // call may have overwritten.
                count = -1;
                resultBufferSize = 16384;

                result = WNetEnumResource(enumHandle, ref count, resultPtr, ref resultBufferSize);

                // Zero means count records were written. ERROR_NO_MORE_ITEMS ends the loop through
                // the while condition, and any other status breaks out at once.
                if (result == 0)
                {
                    var offset = resultPtr.ToInt64();
                    for (var i = 0; i < count; i++)
                    {
                        // Each record's strings are copied into managed strings here, so the
                        // shared buffer can be overwritten by the next WNetEnumResource call.
                        var networkNode = (NetworkNode)Marshal.PtrToStructure(new IntPtr(offset), typeof(NetworkNode));
                        var resource = new NetworkResource
                                           {
                                               LocalName = networkNode.lpLocalName ?? string.Empty,
                                               RemoteName = networkNode.lpRemoteName ?? string.Empty,
                                               Comment = networkNode.lpComment ?? string.Empty
                                           };
                        networkResource.Add(resource);

                        // Domain and network containers are opened by passing their record as the
                        // parent. Before descending, the callback is called with null as a
                        // cancellation check.
                        if (networkNode.DisplayType == ResourceDisplayType.Domain || networkNode.DisplayType == ResourceDisplayType.Network)
                        {
                            if (callback != null && !callback(null, false))
                            {
                                cancelled = true;
                                break;
                            }
                            // Children found inside the container hang under resource, so the tree
                            // mirrors the container hierarchy.
                            EnumerateResources(networkNode, resource, scope, type, usage, callback);
                        }
                        else if (networkNode.DisplayType == ResourceDisplayType.Server && callback != null)
                        {
                            // Servers are reported only when a callback exists. Their RemoteName
                            // is prefixed with the parent container's RemoteName before the
                            // callback sees it.
                            resource.RemoteName = string.Format(@"{0}\\{1}", networkResource.RemoteName, resource.RemoteName);
                            if (!callback(resource, false))
                            {
                                cancelled = true;
                                break;
                            }
                        }
                        // Records are contiguous, so the next one starts
                        // Marshal.SizeOf(NetworkNode) bytes later. That is four 4-byte enums plus
                        // four pointers: 48 bytes in a 64-bit process and 32 in a 32-bit one.
                        offset = offset + Marshal.SizeOf(networkNode);//size of the resource
                    }
                }
                else if (result != (int)NERR.ERROR_NO_MORE_ITEMS)
                {
                    break;
                }
            }
            while (result != (int)NERR.ERROR_NO_MORE_ITEMS && !cancelled);

            // Reached after a successful open on every exit from the loop, including cancellation
            // and enumeration errors, so the buffer and handle are released each time.
            Marshal.FreeHGlobal(resultPtr);
            WNetCloseEnum(enumHandle);
        }

        /// <summary>
        /// Scan without a progress callback.
        /// </summary>
        public NetworkResource Scan(string userName, string password)
        {
            return Scan(userName, password, null);
        }

        /// <summary>
        /// Starts at the global network and asks for container resources only, so the walk covers
        /// domains, networks and servers.
        /// </summary>
        public NetworkResource Scan(string userName, string password, NetworkResourceFoundEvent callback)
        {
            return EnumerateResources(ResourceScope.GlobalNetwork, ResourceType.Any, ResourceUsage.Container, userName, password, callback);
        }

        /// <summary>
        /// Flat list of computers from NetServerEnum, one NetworkResource per name with only
        /// RemoteName set; the list is empty when the call fails.
        /// </summary>
        public IEnumerable<NetworkResource> GetNetworkResources()
        {
            var resources = new List<NetworkResource>();
            IEnumerable<String> computerNames = WindowsNetwork.GetComputerNames(out var resultCode);
            if (resultCode == (int)WindowsNetwork.NERR.NO_ERROR)
            {
                foreach (String name in computerNames)
                {
                    resources.Add(new NetworkResource { RemoteName = name });
                }
            }
            return resources;
        }

        /// <summary>
        /// Logs on with the given type and provider. On success it impersonates the account on the
        /// current thread, sets context and returns the token wrapped in a SafeTokenHandle. With
        /// missing credentials or a failed logon, the handle wraps IntPtr.Zero and context stays
        /// null. If impersonation throws, the token is closed and an empty handle is returned.
        /// Callers can therefore test the handle before relying on context.
        /// </summary>
        public static Win32.SafeTokenHandle VerifyUser(string username, string password, AlveNix.Cag.Core.Win32.LogonType logonType, AlveNix.Cag.Core.Win32.LogonProvider logonProvider, out WindowsImpersonationContext context)
        {
            var hToken = IntPtr.Zero;
            context = null;

            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                // check for domain in username
                var domain = string.Empty;
                // Same last-backslash split as in EnumerateResources: "DOM\svc" becomes domain
                // "DOM" and user "svc".
                if (username.Contains("\\"))
                {
                    domain = username.Substring(0, username.LastIndexOf('\\'));
                    username = username.Substring(domain.Length + 1);
                }
                Logger.Information(string.Format("LogonUser Domain:{0} UserName:{1}", domain, username));

                var success = NativeMethods.Security.LogonUser(username, domain, password, logonType, logonProvider, out hToken);

                Logger.Information("LogonUser completed with " + success.ToString());

                if (!success)
                {
                    var errorNumber = Marshal.GetLastWin32Error();
                    Logger.Information(string.Format("LogonUser failed with error code : {0}", errorNumber));

                    return new Win32.SafeTokenHandle(IntPtr.Zero);
                }

                WindowsIdentity windowsIdentity = null;
                try
                {
                    Logger.Information("Attempting to impersonate user");
                    windowsIdentity = new WindowsIdentity(hToken);
                    context = windowsIdentity.Impersonate();

                    // Ownership of the raw token passes to the returned SafeTokenHandle; it is not
                    // closed here.
                    return new Win32.SafeTokenHandle(hToken);
                }
                catch (Exception ex)
                {
                    // Everything created so far is disposed and the token closed. hToken is then
                    // zeroed, so the final return produces an empty handle.
                    if (windowsIdentity != null) windowsIdentity.Dispose();
                    if (context != null) context.Dispose();
                    NativeMethods.CloseHandle(hToken);
                    hToken = IntPtr.Zero;

                    Logger.Error(string.Format("WindowsIdentity.Impersonate FAILED: {0}", ex.Message));
                }
            }

            return new Win32.SafeTokenHandle(hToken);
        }

        // Here we search the actual network
        //--------------------------------------------
        private const int NumOfTrials = 4;

        /// <summary>
        /// Main device scan. Each active Ethernet or Wi-Fi IPv4 address is paired with its mask,
        /// and up to scanSizeLimit hosts of that segment get an ICMP echo plus a background
        /// OS-detection thread. The echo replies are not read here; the sends give hosts a chance
        /// to appear in the ARP table read later. After waiting arpRefreshWaittime milliseconds,
        /// ARP entries inside a local subnet become NetworkDevice records, and at most returnLimit
        /// are returned, sorted by address.
        /// </summary>
        public IList<NetworkDevice> ScanNetworkDevices(int scanSizeLimit, int returnLimit, int arpRefreshWaittime, int snmpRetryCount)
        {
            IList<NetworkDevice> ndInfo = new List<NetworkDevice>();
            // Filled by the DetectNetworkHostOSType threads and keyed by IP string. It is locked
            // both there and when read below, because those threads may still be running.
            var osType = new Dictionary<string, string>();

            var nicAddresses = GetAllNetworkInterfaceIpAddresses();
            foreach (var nicAddress in nicAddresses)
            {
                // Interfaces whose mask cannot be found send no probes at all.
                var subnetMask = GetSubnetMask(nicAddress);

                if (subnetMask != null)
                {
                    var ipSegment = new IpSegment(nicAddress.ToString(), subnetMask.ToString());

                    // One raw ICMP socket per interface is reused for every host in its segment;
                    // raw sockets generally need administrative rights on Windows.
                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp)
                    {
                        Ttl = 100
                    })
                    {
                        if (ipSegment.NumberOfHosts > 0)
                        {
                            var currentNetworkScanCount = 0;
                            var endPoint = new IPEndPoint(0, 0);
                            // Take applies the limit per segment, so with two interfaces and a
                            // scanSizeLimit of 254 up to 508 hosts can be probed.
                            foreach (var host in ipSegment.Hosts.Take(scanSizeLimit))
                            {
                                currentNetworkScanCount++;
                                var ipStr = IpHelpers.ToIpString(host);
                                // endPoint is reused, and only its address changes per host; the
                                // port plays no part in ICMP.
                                endPoint.Address = IPAddress.Parse(ipStr);

                                try
                                {
                                    // Echo request with identifier 12345, sequence 0 and the
                                    // target address text as payload. Send errors are swallowed,
                                    // so one failing host does not stop the sweep.
                                    var icmpMessage = new IcmpMessage((byte)Type.EchoRequest, (byte)Code.EchoRequest, 12345, 0,
                                        Encoding.ASCII.GetBytes(ipStr));
                                    var icmpAttemptPacket = icmpMessage.GetBytes();
                                    socket.SendTo(icmpAttemptPacket, endPoint);
                                }
                                catch (Exception)
                                {
                                }

                                // One thread per host, never joined: results that arrive after the
                                // ARP pass has read osType are not used. ipStr is declared inside
                                // the loop, so each lambda captures its own address.
                                var t = new Thread(() => DetectNetworkHostOSType(ipStr, 500, NumOfTrials, osType));
                                t.Start();
                            }
                        }
                    }
                }
            }

            // Provide chance for slow PNs to make their ARP entries
            Thread.Sleep(arpRefreshWaittime);

            IList<ArpEntry> arpEntries = null;
            try
            {
                // If the ARP table cannot be read, arpEntries stays null and the method returns an
                // empty list.
                arpEntries = new Networking.ArpTable().GetEntries();
            }
            catch (Exception ex)
            {
                Logger.Warning("NetworkScan - Failed to fetch ARP Table: {0}", ex);
            }

            // Each enumeration of that deferred query re-reads every interface, which would
            // otherwise happen once per ARP entry.
            var ipAddrList = GetAllNetworkInterfaceIpAddresses().ToList(); // evaluate once

            if (arpEntries != null)
            {

                foreach (var arpEntry in arpEntries)
                {
                    var ip = arpEntry.Address.ToString();
                    bool ipFound = false;
                    IPAddress deviceSubnetMask = null;
                    IPAddress deviceNetworkAddress = null;

                    foreach (var localAddress in ipAddrList)
                    {
                        var subnetMask = GetSubnetMask(localAddress);

                        var ipDecimal = IpHelpers.ParseIp(ip);
                        var subnetMaskDecimal = IpHelpers.ParseIp(subnetMask.ToString());
                        var subnetBroadCastIp = (ipDecimal & (~subnetMaskDecimal)) == (~subnetMaskDecimal);

                        // The first local subnet that contains the address, without it being that
                        // subnet's broadcast, wins. Addresses outside every local subnet are
                        // skipped.
                        if (IpSegment.AddressInRange(arpEntry.Address, localAddress, subnetMask) && !subnetBroadCastIp)
                        {
                            deviceSubnetMask = subnetMask;
                            deviceNetworkAddress = GetNetworkAddress(localAddress, deviceSubnetMask);
                            ipFound = true;
                            break;
                        }

                    }
                    if (!ipFound)
                        continue;


                    // CreateNetworkDevice runs before the returnLimit check, so entries past the
                    // limit are still pinged and queried over SNMP but never added.
                    var device = CreateNetworkDevice(ip, snmpRetryCount);
                    device.NetworkAddress = deviceNetworkAddress != null ? deviceNetworkAddress.ToString() : string.Empty;
                    device.SubnetMask = deviceSubnetMask != null ? deviceSubnetMask.ToString() : string.Empty;
                    // Read under the same lock the ping threads use when adding; a host whose
                    // thread has not finished gets an empty OS type.
                    lock (osType)
                    {
                        // Ping threads still running add to it under this lock.
                        device.OSType = osType.ContainsKey(ip) ? osType[ip] : string.Empty;
                    }

                    // continue rather than break: once the limit is reached, each remaining ARP
                    // entry is passed over here, including the SNMP queries and UpdateDeviceRecord
                    // below.
                    if (ndInfo.Count >= returnLimit)
                        continue;

                    ndInfo.Add(device);

                    // The MAC from the ARP table is set before UpdateDeviceRecord, which only
                    // looks one up when this is empty.
                    device.MACAddress = arpEntry.MacAddress;

                    if (device.SNMPEnabled)
                    {
                        using (var snmpSocket = new SNMPSocket { SocketTimeout = 1000 })
                        {
                            // One request with community "public" is reused for every GET; only
                            // ObjectID changes between sends.
                            var request = new SNMPPacket
                            {
                                PacketType = SnmpType.getRequest,
                                Community = "public"
                            };
                            SNMPPacket answer = null;

                            // General information
                            try
                            {
                                // Each GET has its own try with an empty catch. A timeout or bad
                                // value for one OID leaves that property unset, and the next OID
                                // is still queried.
                                request.ObjectID = "1.3.6.1.2.1.1.2.0"; // sysObjectID
                                answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                if (answer != null && answer.Value != null)
                                {
                                    device.SNMPObjectID = answer.Value.ToString();
                                }
                            }
                            catch { }
                            try
                            {
                                request.ObjectID = "1.3.6.1.2.1.1.3.0"; // sysUpTime
                                answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                if (answer != null && answer.Value != null)
                                {
                                    device.Uptime = answer.Value.ToString();
                                }
                            }
                            catch { }
                            try
                            {
                                request.ObjectID = "1.3.6.1.2.1.1.4.0"; // sysContact
                                answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                if (answer != null && answer.Value != null)
                                {
                                    device.SNMPContact = answer.Value.ToString();
                                }
                            }
                            catch { }
                            try
                            {
                                request.ObjectID = "1.3.6.1.2.1.1.5.0"; // sysName
                                answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                if (answer != null && answer.Value != null)
                                {
                                    device.SNMPName = answer.Value.ToString();
                                }
                            }
                            catch { }
                            try
                            {
                                request.ObjectID = "1.3.6.1.2.1.1.6.0"; // sysLocation
                                answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                if (answer != null && answer.Value != null)
                                {
                                    device.SNMPLocation = answer.Value.ToString();
                                }
                            }
                            catch { }


                            // sysObjectID values under the private enterprise arc look like
                            // 1.3.6.1.4.1.N followed by more parts. Splitting on dots puts N at
                            // index 6, so "1.3.6.1.4.1.123.4" yields "123". Shorter values, or no
                            // value, leave the number null.
                            string[] snmpOidElements = string.IsNullOrEmpty(device.SNMPObjectID) ? null : device.SNMPObjectID.Split('.');
                            if (snmpOidElements != null && snmpOidElements.Length > 6)
                            {
                                device.SNMPPrivateEnterpriseNumber = snmpOidElements[6];
                            }
                            else
                            {
                                device.SNMPPrivateEnterpriseNumber = null;
                            }


                            // Only devices that CreateNetworkDevice built as PrinterNetworkDevice
                            // get the Printer MIB queries below.
                            if (device is PrinterNetworkDevice printer)
                            {
                                try
                                {
                                    request.ObjectID = "1.3.6.1.2.1.25.3.2.1.3.1"; // HR device - model
                                    answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                    if (answer != null && answer.Value != null)
                                    {
                                        printer.Model = answer.Value.ToString();
                                    }
                                }
                                catch { }
                                try
                                {
                                    request.ObjectID = "1.3.6.1.2.1.43.10.2.1.4.1.1"; // printer - # printed pages
                                    answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                    if (answer != null && answer.Value != null)
                                    {
                                        // Convert.ToInt32 throws on values that cannot be
                                        // converted, and the empty catch absorbs that.
                                        printer.PrintedPageCount = Convert.ToInt32(answer.Value);
                                    }
                                }
                                catch { }
                                try
                                {
                                    // Probes rows 1 to 100 of the Printer MIB supplies table. A
                                    // placeholder MarkerSupply is added first and then filled by
                                    // the column queries that follow, all for row marker + 1.
                                    for (var marker = 0; marker < 100; marker++)
                                    {
                                        printer.PrinterMarkerSupplies.Add(new MarkerSupply());
                                        int supplyIndex = printer.PrinterMarkerSupplies.Count - 1;

                                        try
                                        {
                                            request.ObjectID = String.Format("1.3.6.1.2.1.43.11.1.1.2.1.{0}", marker + 1);
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            // An SNMP error status on the first column is taken to
                                            // mean the row is absent. The placeholder is removed
                                            // and the other columns for that row are skipped, but
                                            // the loop still moves on to the next row. A null
                                            // answer keeps the placeholder with default values.
                                            if (answer != null && answer.Error != 0)
                                            {
                                                printer.PrinterMarkerSupplies.RemoveAt(supplyIndex);
                                                continue;
                                            }
                                            else
                                            {
                                                if (answer != null && answer.Value != null)
                                                {
                                                    printer.PrinterMarkerSupplies[supplyIndex].Index = marker + 1;
                                                }
                                            }
                                        }
                                        catch { }

                                        try
                                        {
                                            // The remaining GETs read further columns of the same
                                            // row; each one sets one MarkerSupply property and
                                            // fails independently of the others.
                                            request.ObjectID = String.Format("1.3.6.1.2.1.43.11.1.1.4.1.{0}", marker + 1);
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].Class = Convert.ToInt32(answer.Value);
                                            }
                                        }
                                        catch { }
                                        try
                                        {
                                            request.ObjectID = string.Format("1.3.6.1.2.1.43.11.1.1.5.1.{0}", marker + 1); // printer - marker supply type
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].Type = Convert.ToInt32(answer.Value);
                                            }
                                        }
                                        catch { }
                                        try
                                        {
                                            request.ObjectID = string.Format("1.3.6.1.2.1.43.11.1.1.6.1.{0}", marker + 1); // printer - marker supply
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].Description = answer.Value.ToString();
                                            }
                                        }
                                        catch { }
                                        try
                                        {
                                            request.ObjectID = string.Format("1.3.6.1.2.1.43.11.1.1.7.1.{0}", marker + 1);
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].SupplyUnit = Convert.ToInt32(answer.Value);
                                            }
                                        }
                                        catch { }
                                        try
                                        {
                                            request.ObjectID = string.Format("1.3.6.1.2.1.43.11.1.1.8.1.{0}", marker + 1);
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].MaxCapacity = Convert.ToInt32(answer.Value);
                                            }
                                        }
                                        catch { }
                                        try
                                        {
                                            request.ObjectID = string.Format("1.3.6.1.2.1.43.11.1.1.9.1.{0}", marker + 1);
                                            answer = snmpSocket.Send(ip, request, snmpRetryCount);
                                            if (answer != null && answer.Value != null)
                                            {
                                                printer.PrinterMarkerSupplies[supplyIndex].SuppliesLevel = Convert.ToInt32(answer.Value);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Reached only for devices added to ndInfo, since the returnLimit check skips
                    // the rest of the loop body for all others.
                    UpdateDeviceRecord(device);
                }

            }
            return ndInfo.OrderBy(nd => IpHelpers.ParseIp(nd.IPAddress)).ToList();
        }

        /// <summary>
        /// Builds a device in two steps. It sends one ICMP echo and waits up to 500 ms for a reply.
        /// It then asks SNMP for the system description with community "public"; if that answers,
        /// it probes a Printer MIB OID to decide whether to create a PrinterNetworkDevice. Any
        /// exception outside the inner handlers makes the method return null.
        /// </summary>
        private NetworkDevice CreateNetworkDevice(string ipAddress, int snmpRetryCount)
        {
            NetworkDevice device = null;
            try
            {
                var pingEnabled = false;
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp))
                {
                    socket.Ttl = 100;
                    socket.ReceiveTimeout = 500;
                    // Port 0 because ICMP has no ports.
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ipAddress), 0);
                    try
                    {
                        var msg = new IcmpMessage((byte)Type.EchoRequest, (byte)Code.EchoRequest, 12345, 0, Encoding.ASCII.GetBytes(ipAddress));
                        var attemptPacket = msg.GetBytes();
                        socket.SendTo(attemptPacket, endPoint);
                        var recvBuffer = new byte[254];
                        // Receive blocks until a packet arrives or ReceiveTimeout expires. A
                        // timeout throws into the empty catch and leaves pingEnabled false.
                        var recvData = socket.Receive(recvBuffer, 0, recvBuffer.Length, SocketFlags.None);
                        if (recvData > 0)
                        {
                            // The raw socket delivers the whole IPv4 packet, so the ICMP message
                            // is parsed from offset 20, past a 20-byte header; type 0 with code 0
                            // is an echo reply.
                            msg = new IcmpMessage(recvBuffer, 20, recvData);
                            pingEnabled = (msg.Code == 0 && msg.Type == 0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                var snmpPacket = new SNMPPacket
                {
                    PacketType = SnmpType.getRequest,
                    Community = "public",
                    ObjectID = "1.3.6.1.2.1.1.1.0" // general description
                };
                using (var snmpSocket = new SNMPSocket { SocketTimeout = 1000 })
                {
                    try
                    {
                        // The description GET doubles as the SNMP presence test: a null answer or
                        // an exception leaves snmpPacket null, and the device is then marked as
                        // not SNMP-enabled.
                        snmpPacket = snmpSocket.Send(ipAddress, snmpPacket, snmpRetryCount);
                    }
                    catch (Exception)
                    {
                        snmpPacket = null;
                    }

                    // Check for SNMP enabled print device
                    if (snmpPacket != null)
                    {
                        var deviceTypePacket = new SNMPPacket
                        {
                            PacketType = SnmpType.getRequest,
                            Community = "public",
                            ObjectID = "1.3.6.1.2.1.43.5.1.1.6.1"
                        };

                        try
                        {
                            deviceTypePacket = snmpSocket.Send(ipAddress, deviceTypePacket, snmpRetryCount);
                        }
                        catch (Exception)
                        {
                            deviceTypePacket = null;
                        }

                        // Any answer carrying a value for that Printer MIB OID makes the device a
                        // printer; otherwise a plain NetworkDevice is created below.
                        if (deviceTypePacket != null)
                        {
                            if (deviceTypePacket.Value != null)
                            {
                                device = new PrinterNetworkDevice { DeviceType = "Printer" };
                            }
                        }
                    }
                }

                if (device == null)
                {
                    device = new NetworkDevice();
                }
                device.IPAddress = ipAddress;
                device.PingEnabled = pingEnabled;
                // SNMPEnabled reflects only whether the description GET returned a packet, even
                // when its value is null.
                device.SNMPEnabled = (snmpPacket != null);
                device.Description = (snmpPacket != null) && (snmpPacket.Value != null) ? snmpPacket.Value.ToString() : string.Empty;
            }
            catch
            {
            }
            return device;
        }

        /// <summary>
        /// Fills gaps in a device record. A NetBIOS name-service query on port 137 supplies host
        /// name and MAC when the host name is empty. SendARP supplies the MAC if it is still
        /// missing. DeviceType defaults to "Unknown". A null record is ignored.
        /// </summary>
        private void UpdateDeviceRecord(NetworkDevice deviceRec)
        {
            if (deviceRec != null)
            {
                NBNSData nbnsData = null; // nbns info object
                if (string.IsNullOrEmpty(deviceRec.HostName))
                {
                    try
                    {
                        var nbns = new NBNS();
                        nbnsData = nbns.SendNBNSPacket(deviceRec.IPAddress, 137);
                        deviceRec.HostName = string.IsNullOrEmpty(deviceRec.HostName) ? nbnsData.NetbiosComputer : deviceRec.HostName;
                        deviceRec.MACAddress = string.IsNullOrEmpty(deviceRec.MACAddress) ? nbnsData.MacAddress : deviceRec.MACAddress;
                    }
                    catch (Exception) { deviceRec.HostName = string.Empty; }
                }

                if (string.IsNullOrEmpty(deviceRec.MACAddress))
                {
                    // Reuses the NetBIOS answer when it carried a MAC, avoiding a second network
                    // request.
                    if (nbnsData != null && !string.IsNullOrEmpty(nbnsData.MacAddress))
                    {
                        deviceRec.MACAddress = nbnsData.MacAddress;
                    }
                    else
                    {
                        try
                        {
                            // A failed ARP lookup throws, and the catch leaves the MAC empty.
                            deviceRec.MACAddress = GetMacFromNetworkComputer(IPAddress.Parse(deviceRec.IPAddress));
                        }
                        catch (Exception)
                        {
                            deviceRec.MACAddress = string.Empty;
                        }
                    }
                }

                if (string.IsNullOrEmpty(deviceRec.DeviceType))
                {
                    deviceRec.DeviceType = "Unknown";
                }
            }
        }

        /// <summary>
        /// Resolves an IPv4 address to its MAC with SendARP and formats the six bytes as
        /// colon-separated upper-case hex, such as "00:1A:2B:3C:4D:5E". Non-IPv4 input throws
        /// ArgumentException, and a non-zero SendARP status throws with that number in the message.
        /// </summary>
        public static string GetMacFromNetworkComputer(IPAddress ipAddress)
        {
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The remote system only supports IPv4 addresses");
            }

            var destIp = ConvertIpToInt32(ipAddress);
            int result;
            const int macAddressByteSize = 6;
            var macAddressBytes = new byte[macAddressByteSize];
            var macAddressBytesLength = macAddressBytes.Length;

            if ((result = SendArp(destIp, 0, macAddressBytes, ref macAddressBytesLength)) != 0)
            {
                throw new Exception(
                    string.Format("Error no. {0} occured while resolving MAC  address of system {1}",
                    result, ipAddress));
            }

            return string.Join(":", macAddressBytes.Select(b => b.ToString("X2")).ToArray());
        }

        private static Int32 ConvertIpToInt32(IPAddress ipAddr)
        {
            return BitConverter.ToInt32(ipAddr.GetAddressBytes(), 0);
        }

        /// <summary>
        /// Returns the interface type of the up interface that owns this exact IPv4 address, or
        /// Unknown when the address is null or no interface has it.
        /// </summary>
        public NetworkInterfaceType GetNetworkConnectionType(IPAddress seedAddress)
        {
            if (seedAddress == null)
            {
                return NetworkInterfaceType.Unknown;
            }
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties properties = n.GetIPProperties();
                    if (properties != null)
                    {
                        var unicastAddress = properties.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.Address.Equals(seedAddress));
                        if (unicastAddress != null)
                        {
                            return n.NetworkInterfaceType;
                        }
                    }
                }
            }

            // unknown (the seed ip does not exist)
            return NetworkInterfaceType.Unknown;
        }

        public IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAddressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            var networkAddress = new byte[ipAddressBytes.Length];
            for (var i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
            }

            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Finds the IPv4 mask of the up interface that owns seedAddress. It returns null when the
        /// address is null or no such interface exists, and ScanNetworkDevices skips an interface
        /// in that case.
        /// </summary>
        public IPAddress GetSubnetMask(IPAddress seedAddress)
        {
            if (seedAddress == null)
            {
                return null;
            }
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties properties = n.GetIPProperties();
                    if (properties != null)
                    {
                        UnicastIPAddressInformation unicastAddress = properties.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.Address.Equals(seedAddress));

                        if (unicastAddress != null)
                        {
                            return unicastAddress.IPv4Mask;
                        }
                    }
                }
            }

            // Could not get the subnet mask
            return null;
        }

        /// <summary>
        /// Deferred query that re-reads the interfaces on each enumeration. It keeps only up
        /// Ethernet and Wi-Fi adapters and their IPv4 unicast addresses, so loopback, tunnel and
        /// IPv6 addresses are excluded.
        /// </summary>
        public IEnumerable<IPAddress> GetAllNetworkInterfaceIpAddresses()
        {
            return from nic in NetworkInterface.GetAllNetworkInterfaces()
                   where nic.OperationalStatus == OperationalStatus.Up && 
                        (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                   from e in nic.GetIPProperties().UnicastAddresses
                   where e.Address.AddressFamily == AddressFamily.InterNetwork
                   select e.Address;
        }

        public void CancelNetworkScanner()
        {
        }

        /// <summary>
        /// Pings ip up to tries times with the given timeout in milliseconds. On the first success
        /// it records a guess from the reply TTL in result, under a lock. TTL 65 to 128 is recorded
        /// as "Windows", and TTL 64 or less as "ESXi" if TCP port 902 accepts a connection. Higher
        /// TTLs record an empty string. Exceptions are swallowed, including a refused connection or
        /// a duplicate key, and such hosts get no entry.
        /// </summary>
        public static void DetectNetworkHostOSType(string ip, int timeout, int tries, Dictionary<string, string> result)
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    var ipAddress = System.Net.IPAddress.Parse(ip);
                    var buffer = Encoding.ASCII.GetBytes("Ping");
                    for (var i = 0; i < tries; i++)
                    {
                        var reply = ping.Send(ipAddress, timeout, buffer);
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        {
                            var os = string.Empty;
                            // Typical starting TTLs are 128 for Windows and 64 for Unix-like
                            // systems, and each hop lowers the TTL. A reply between 65 and 128
                            // therefore most likely started at 128.
                            if (reply.Options.Ttl > 64 && reply.Options.Ttl <= 128)
                            {
                                os = "Windows";
                            }
                            else if (reply.Options.Ttl <= 64)
                            {
                                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                                {
                                    try
                                    {
                                        socket.Connect(ipAddress, 902); // vmware default management port num is 902
                                        os = "ESXi";
                                    }
                                    finally
                                    {
                                        socket.Close();
                                    }
                                }
                            }
                            // Locked because many scan threads share this dictionary and
                            // ScanNetworkDevices reads it under the same lock.
                            lock (result)
                            {
                                result.Add(ip, os);
                                // Leaves the retry loop after the first successful reply, so later
                                // tries are not sent.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
