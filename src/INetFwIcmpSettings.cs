/*
 * Declares the COM interface for the firewall's ICMP settings: ten read-write flags, each allowing
 * or blocking one ICMP message type. Every flag is a VARIANT_BOOL on the COM side, read and
 * written through IDispatch, and nothing is cached on the .NET side, so each get or set is a call
 * to the COM object.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Controls the ICMP settings of a local network firewall.
	/// </summary>
	[ComVisible(false)]
    [Guid("A6207B2E-7CDD-426A-951E-5E1CBC5AFEAD")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwIcmpSettings
	{
		/// <summary>
		/// Gets or sets whether an outbound Destination Unreachable message is allowed.
		/// </summary>
		bool AllowOutboundDestinationUnreachable
		{
			// Getters receive the COM VARIANT_BOOL and return it as a .NET bool.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			// Setters pass the bool in only, converted to VARIANT_BOOL.
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an outbound Redirect message is allowed.
		/// </summary>
		bool AllowRedirect
		{
			// Unlike the other flags, this name does not say inbound or outbound.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an incoming Echo Request message is allowed.
		/// </summary>
		bool AllowInboundEchoRequest
		{
			// First of four inbound flags, covering echo, router, timestamp and mask requests; all
			// four follow the same get and set marshaling.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an outbound Time Exceeded message is allowed.
		/// </summary>
		bool AllowOutboundTimeExceeded
		{
			// One of five outbound flags, along with destination unreachable, parameter problem,
			// source quench and packet too big.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an outbound Parameter Problem message is allowed.
		/// </summary>
		bool AllowOutboundParameterProblem
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an outbound Source Quench message is allowed.
		/// </summary>
		bool AllowOutboundSourceQuench
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an incoming Router Request message is allowed.
		/// </summary>
		bool AllowInboundRouterRequest
		{
			// Inbound router requests are controlled separately from inbound echo requests.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an incoming Timestamp Request message is allowed.
		/// </summary>
		bool AllowInboundTimestampRequest
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an incoming Mask Request message is allowed.
		/// </summary>
		bool AllowInboundMaskRequest
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
		/// <summary>
		/// Gets or sets whether an outbound Packet Too Big message is allowed.
		/// </summary>
		bool AllowOutboundPacketTooBig
		{
			// Last of the outbound flags; like the rest, it can be read back after setting to
			// confirm the value the COM object holds.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
			[param: In]
			[param: MarshalAs(UnmanagedType.VariantBool)]
			set;
		}
	}

}
