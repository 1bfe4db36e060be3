/*
 * Declares the COM interface for one program allowed through the firewall, read and written
 * through IDispatch. Strings travel as BSTRs and Enabled as a VARIANT_BOOL. IpVersion and Scope
 * pass as the integer values of their enums, so those enums must match the firewall's numbering.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Represents the interface of an authorized application on a local network firewall.
	/// </summary>
	[ComVisible(false)]
    [Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwAuthorizedApplication
	{
		/// <summary>
		/// Gets or sets the name of an authorized application. 
		/// </summary>
		string Name
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			// Setters mark the value as input only; the new name is passed to COM as a BSTR.
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
		/// <summary>
		/// Gets or sets the process image file name of an authorized application.
		/// </summary>
		string ProcessImageFileName
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
		/// <summary>
		/// Gets or sets the IP version of an authorized application.
		/// </summary>
		IPVersion IpVersion
		{
			get;
			set;
		}
		/// <summary>
		/// Gets or sets the scope of an authorized application.
		/// </summary>
		Scope Scope
		{
			get;
			set;
		}
		/// <summary>
		/// Gets or sets the remote addresses of an authorized application.
		/// </summary>
		string RemoteAddresses
		{
			// RemoteAddresses is one string; whatever list format it holds is read by the
			// firewall, not parsed here.
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
		/// <summary>
		/// Gets or sets a value that indicates whether an authorized application is enabled.
		/// </summary>
		bool Enabled
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
	}
}
