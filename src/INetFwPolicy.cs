/*
 * Declares the COM interface that hands out firewall profiles: the active one through
 * CurrentProfile, or a chosen one by FirewallProfileType, passed in as the enum's integer value.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Gets the current profile and allows the callers to change the value of a profile.
	/// </summary>
	[ComVisible(false)]
    [Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwPolicy
	{
		/// <summary>
		/// Gets a reference to the active firewall profile, which can be used to configure the profile.
		/// </summary>
		INetFwProfile CurrentProfile
		{
			// Read-only; the profile comes back as a COM interface pointer wrapped for .NET.
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		/// <summary>
		/// Gets a reference to the firewall profile, which can be used to configure the profile, when given a profile type.
		/// </summary>
		/// <param name="profileType"></param>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.Interface)]
		INetFwProfile GetProfileByType([In] FirewallProfileType profileType);
	}
}
