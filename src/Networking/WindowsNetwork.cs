/*
 * Finds computers and shares on the network and resolves MAC addresses. Scan walks the network
 * browse tree from its global root, first logging on and impersonating when both a user name and a
 * password are given. A recursive routine then opens one enumeration per container, copies each
 * entry into a child NetworkResource, descends into domains and networks and reports servers to
 * the optional callback, and the impersonation is undone at the end. GetNetworkResources lists
 * workstation and server names through NetServerEnum instead, VerifyUser logs on and leaves the
 * caller impersonating, and GetMacAddress sends an ARP request for one IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Util.Net;
using NLog;
using AlveNix.Cag.Core.Agent.Networking;
using AlveNix.Cag.Core.Win32;
using WindowsAgent.Win32;
using Mono.Addins;
using Security = WindowsAgent.Win32.NativeMethods.Security;
using Network = WindowsAgent.Win32.NativeMethods.Network;

namespace WindowsAgent.Networking
{
    [Extension]
    public class WindowsNetwork : NetworkBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public WindowsNetwork(IArpTable arpTable) : base(arpTable)
        {
            
        }

        /// <summary>
        /// Only container entries are asked for, and the same scope, type and usage are reused at
        /// every level; the returned root holds the top-level entries as its children.
        /// </summary>
        public override NetworkResource Scan(string userName, string password, NetworkResourceFoundEvent callback)
        {
            return EnumerateResources(Network.ResourceScope.GlobalNetwork, Network.ResourceType.Any, Network.ResourceUsage.Container, userName, password, callback);
        }

        internal NetworkResource EnumerateResources(Network.ResourceScope scope, Network.ResourceType type, Network.ResourceUsage usage, string userName, string password)
        {
            return EnumerateResources(scope, type, usage, userName, password, null);
        }

        internal NetworkResource EnumerateResources(Network.ResourceScope scope, Network.ResourceType type, Network.ResourceUsage usage, string userName, string password, NetworkResourceFoundEvent callback)
        {
            // Impersonation is tried only when name and password are both non-empty; otherwise, or
            // if the logon fails, the walk runs under the current identity and the failure is only
            // logged.
            bool impersonatedUser = false;
            IntPtr token = IntPtr.Zero;
            WindowsImpersonationContext context = null;

            if (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password))
            {
                var domain = String.Empty;

                if (userName.Contains("\\"))
                {
                    domain = userName.Substring(0, userName.LastIndexOf('\\'));
                    userName = userName.Substring(domain.Length + 1);
                }

                Logger.Info(CultureInfo.InvariantCulture, "LogonUser Domain:{0} UserName:{1}", domain, userName);

                if (!Security.LogonUser(userName, domain, password, LogonType.NewCredentials, LogonProvider.NewCredentials, out token))
                {
                    var lastError = Marshal.GetLastWin32Error();
                    Logger.Info(CultureInfo.InvariantCulture, "LogonUser failed with error code : {0}", lastError);
                }
                else
                {
                    context = new WindowsIdentity(token).Impersonate();
                    impersonatedUser = true;

                    var currentIdentity = WindowsIdentity.GetCurrent();

                    if (currentIdentity != null)
                    {
                        Logger.Info(CultureInfo.InvariantCulture, "Impersonating as " + currentIdentity.Name);
                    }
                }
            }
            else
            {
                Logger.Info(CultureInfo.InvariantCulture, "Impersonation credentials not supplied.");
            }

            var networkResource = new NetworkResource();
            EnumerateResources(null, networkResource, scope, type, usage, callback);

            if (impersonatedUser)
            {
                context.Undo();

                NativeMethods.CloseHandle(token);
            }

            return networkResource;
        }

        /// <summary>
        /// Reads one container level: parentNode is null for the root and otherwise the native structure
        /// of the container to open, so every recursion has its own enumeration handle and 16 KB
        /// buffer, released when that level ends.
        /// </summary>
        private static void EnumerateResources(object parentNode, NetworkResource networkResource, Network.ResourceScope scope, Network.ResourceType type, Network.ResourceUsage usage, NetworkResourceFoundEvent callback)
        {
            IntPtr enumHandle;
            var result = Network.WNetOpenEnum(scope, type, usage, parentNode, out enumHandle);

            // Any non-zero result is logged and leaves this node without children; the caller
            // carries on with its siblings.
            if (result != 0)
            {
                Logger.Info(CultureInfo.InvariantCulture, "NET WNetOpenEnum returned " + result);
                return;
            }

            Logger.Info(CultureInfo.InvariantCulture, "NET WNetOpenEnum OK, Scope:{0}, Type:{1}, Usage:{2}", scope, type, usage);

            int entries;
            var cancelled = false;
            var bufferSize = 16384;
            var buffer = Marshal.AllocHGlobal(bufferSize);

            do
            {
                // Both are reset before every call because the API overwrites them: -1 entries
                // asks for as many as fit, and bufferSize must again give the full size.
                entries = -1;
                bufferSize = 16384;

                result = Network.WNetEnumResource(enumHandle, ref entries, buffer, ref bufferSize);

                // Success brings a batch, no-more-items ends the loop, and any other result stops
                // this level quietly, keeping the children read so far.
                if (result == NativeConstants.Network.ERROR_SUCCESS)
                {
                    // Entries are fixed-size structures placed one after another from the buffer
                    // start, so the pointer advances by the structure size; PtrToStructure copies
                    // their strings before the next call reuses the buffer.
                    var ptr = buffer.ToInt64();

                    for (var i = 0; i < entries; i++)
                    {
                        var netResource = (Network.NetworkNode)Marshal.PtrToStructure(new IntPtr(ptr), typeof(Network.NetworkNode));

                        var childNetworkResource = new NetworkResource()
                        {
                            LocalName = netResource.lpLocalName ?? String.Empty,
                            RemoteName = netResource.lpRemoteName ?? String.Empty,
                            Comment = netResource.lpComment ?? String.Empty
                        };

                        networkResource.Add(childNetworkResource);

                        if (netResource.DisplayType == Network.ResourceDisplayType.Domain || netResource.DisplayType == Network.ResourceDisplayType.Network)
                        {
                            // Enumerate subitems
                            if (callback != null)
                            {
                                // The callback gets null before each descent so the caller can
                                // cancel; false ends the enumeration of this level.
                                if (!callback(null, Cancel: false))
                                {
                                    cancelled = true;
                                    break;
                                }
                            }

                            EnumerateResources(netResource, childNetworkResource, scope, type, usage, callback);
                        }

                        else if (netResource.DisplayType == Network.ResourceDisplayType.Server)
                        {
                            if (callback != null)
                            {
                                // With a callback, the server's RemoteName is prefixed with its
                                // parent's remote name before it is reported, which also changes
                                // the name kept in the tree.
                                childNetworkResource.RemoteName = String.Format(CultureInfo.InvariantCulture, @"{0}\\{1}", networkResource.RemoteName, childNetworkResource.RemoteName);

                                if (!callback(childNetworkResource, Cancel: false))
                                {
                                    cancelled = true;
                                    break;
                                }
                            }
                        }

                        ptr += Marshal.SizeOf(netResource);
                    }
                }
                else if (result != NativeConstants.Network.ERROR_NO_MORE_ITEMS)
                {
                    break;
                }

            } while (result != NativeConstants.Network.ERROR_NO_MORE_ITEMS && !cancelled);

            Marshal.FreeHGlobal(buffer);

            Network.WNetCloseEnum(enumHandle);
        }

        /// <summary>
        /// Gives one resource per computer, with only RemoteName set, or an empty list when the
        /// enumeration fails; the error code is not returned.
        /// </summary>
        public override IEnumerable<NetworkResource> GetNetworkResources()
        {
            var networkResources = new List<NetworkResource>();
            int resultCode;
            var computerNames = GetComputerNames(out resultCode);

            if (resultCode == 0)
            {
                foreach (var name in computerNames)
                {
                    networkResources.Add(new NetworkResource() {RemoteName = name});
                }
            }

            return networkResources;
        }

        /// <summary>
        /// Queries level 100 server information for workstations and servers (flags 1 | 2 = 3),
        /// copies each name from the API-allocated buffer and frees it; resultCode lets callers
        /// tell a failed call from an empty network.
        /// </summary>
        internal static IEnumerable<string> GetComputerNames(out int resultCode)
        {
            const int serverTypeWorkstation = 1;
            const int serverTypeServer = 2;

            IntPtr buffer = IntPtr.Zero;
            var infoSize = Marshal.SizeOf(typeof(NativeMethods.Network.SERVER_INFO_100));

            int entriesRead, totalEntries, resumeHandle;
            // A maximum length of -1 lets the API allocate whatever it needs, so only one call is
            // made.
            resultCode = NativeMethods.Network.NetServerEnum(null, 100, ref buffer, -1, out entriesRead, out totalEntries, (serverTypeWorkstation | serverTypeServer), null, out resumeHandle);

            Logger.Info(CultureInfo.InvariantCulture, "NetServerEnum result:{0}, Entries:{1}", resultCode, totalEntries);

            var computerNames = new List<string>(entriesRead);

            if (resultCode == NativeConstants.Errors.ERROR_SUCCESS)
            {
                for (var index = 0; index < entriesRead; index++)
                {
                    // Records are contiguous, so record n starts at buffer + n * infoSize; the
                    // name is copied into a managed string here.
                    var entry = (NativeMethods.Network.SERVER_INFO_100)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + (index * infoSize)), typeof(NativeMethods.Network.SERVER_INFO_100));

                    computerNames.Add(entry.name);
                }
            }

            if (!buffer.Equals(IntPtr.Zero))
            {
                NativeMethods.Network.NetApiBufferFree(buffer);
            }

            return computerNames.AsReadOnly();
        }

        /// <summary>
        /// Logs on with the given type and provider and impersonates the result in the calling
        /// thread. An empty name or password, or a failed logon, returns a zero handle with a null
        /// context. On success the token comes back in a SafeTokenHandle with the context active,
        /// and the caller must undo the context and dispose the handle. If building the identity or
        /// impersonating throws, what was created is released and a zero handle is returned.
        /// </summary>
        public static SafeTokenHandle VerifyUser(string username, string password, LogonType logonType, LogonProvider logonProvider, out WindowsImpersonationContext context)
        {
            IntPtr token = IntPtr.Zero;
            context = null;

            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                var domain = String.Empty;

                if (username.Contains("\\"))
                {
                    domain = username.Substring(0, username.LastIndexOf('\\'));
                    username = username.Substring(domain.Length + 1);
                }

                Logger.Info(CultureInfo.InvariantCulture, "LogonUser Domain:{0} UserName:{1}", domain, username);

                var result = Security.LogonUser(username, domain, password, logonType, logonProvider, out token);

                Logger.Info(CultureInfo.InvariantCulture, "LogonUser completed with " + result);

                if (!result)
                {
                    var lastError = Marshal.GetLastWin32Error();
                    Logger.Info(CultureInfo.InvariantCulture, "LogonUser failed with error code : {0}", lastError);

                    return new SafeTokenHandle(IntPtr.Zero);
                }

                WindowsIdentity winId = null;
                try
                {
                    Logger.Info(CultureInfo.InvariantCulture, "Attempting to impersonate user");
                    winId = new WindowsIdentity(token);
                    context = winId.Impersonate();
                    return new SafeTokenHandle(token);
                }
                catch (Exception e)
                {
                    if (winId != null)
                    {
                        winId.Dispose();
                    }

                    if (context != null)
                    {
                        context.Dispose();
                    }

                    NativeMethods.CloseHandle(token);
                    token = IntPtr.Zero;

                    Logger.Error(e, "WindowsIdentity.Impersonate FAILED");
                }
            }

            return new SafeTokenHandle(token);
        }

        public override string GetMacAddress(IPAddress ipAddress)
        {
            // Null gives null rather than an exception; only IPv4 is accepted because the ARP
            // request takes a 32-bit address.
            if (ipAddress == null) return null;

            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The remote system only supports IPv4 addresses");
            }

            var macAddr = new byte[NativeConstants.Network.MACAddressLengthInBytes];
            var addrLen = macAddr.Length;
            // Source address 0 lets the system choose the interface; any non-zero result is thrown
            // with a Win32Exception of that code inside.
            var result = NativeMethods.Network.SendArp((int)ipAddress.ToUInt32(false), 0, macAddr, ref addrLen);
            if (result != 0)
            {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Error no. {0} occured while resolving MAC address of system {1}", result, ipAddress), new Win32Exception(result));
            }


            // Same colon-separated upper-case hex as the ARP table entries, e.g. 00 1A 2B 3C 4D 5E
            // gives 00:1A:2B:3C:4D:5E, so both sources compare as equal strings.
            return string.Join(":", macAddr.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
