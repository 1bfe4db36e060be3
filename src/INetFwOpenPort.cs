/*
 * Declares the COM interface for one open firewall port. Only Name and BuiltIn state their
 * marshaling. The other members rely on the COM defaults, BSTR for strings and VARIANT_BOOL for
 * bools, and enums pass as integers.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Represents the interface of an open port on a local network firewall.
	/// </summary>
	[ComVisible(false)]
    [Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwOpenPort
	{
		/// <summary>
		/// Gets or sets the name for an open port.
		/// </summary>
		string Name
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
		/// <summary>
		/// Gets or sets the IP version of an open port.
		/// Gets or sets the protocol of an open port.
		/// Gets or sets the port number of an open port.
		/// Gets or sets the scope of an open port
		/// Gets or sets the remote addresses of an open port
		/// Gets or sets whether an open port is enabled
		/// Gets whether an open port is built-in
		/// </summary>
		IPVersion IpVersion
		{
			get;
			set;
		}

		IPProtocol Protocol
		{
			get;
			set;
		}

		/// <summary>
		/// The port number and Protocol together identify the entry in the open-ports collection.
		/// </summary>
		long Port
		{
			get;
			set;
		}

		Scope Scope
		{
			get;
			set;
		}

		string RemoteAddresses
		{
			get;
			set;
		}

		bool Enabled
		{
			get;
			set;
		}

		/// <summary>
		/// Read-only, so callers cannot mark a port as built-in.
		/// </summary>
		bool BuiltIn
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
		}
	}

}
