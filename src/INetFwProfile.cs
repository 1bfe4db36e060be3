/*
 * Declares the COM interface of one firewall profile: its type and whether the firewall is on.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Provides access to the firewall settings of a profile.
	/// </summary>
	[ComVisible(false)]
    [Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwProfile
	{
		/// <summary>
		/// Gets the type of the profile.
		/// </summary>
		FirewallProfileType Type
		{
			get;
		}
		/// <summary>
		/// Gets or sets whether the firewall is enabled in this profile.
		/// </summary>
		bool FirewallEnabled
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
	}
}
