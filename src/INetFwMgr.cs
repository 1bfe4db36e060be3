/*
 * Declares the COM interface of the Windows Firewall manager, through which the local policy and
 * so the current profile are reached. NetFwMgr is its coclass.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Provides access to the firewall settings of the computer.
	/// </summary>
	[ComVisible(false)]
    [Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(NetFwMgr))]
	public interface INetFwMgr
	{
		/// <summary>
		/// Gets the local firewall policy.
		/// </summary>
		INetFwPolicy LocalPolicy
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		/// <summary>
		/// Gets the type of the profile currently in effect.
		/// </summary>
		FirewallProfileType CurrentProfileType
		{
			get;
		}
	}
}
