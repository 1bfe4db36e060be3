/*
 * Declares the COM collection of open firewall ports. A port is added as a whole INetFwOpenPort
 * object but is looked up and removed by the pair of port number and protocol. The interface does
 * not implement IEnumerable, so iteration goes through _NewEnum, which the
 * EnumeratorViewOfEnumVariant marshaler turns into an IEnumerator.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Collections;

namespace WindowsAgent
{
	/// <summary>
	/// Represents a collection for open ports on a local network firewall.
	/// </summary>
	[ComVisible(false)]
    [Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface INetFwOpenPorts
	{
		/// <summary>
		/// Gets the number of open ports in the collection.
		/// </summary>
		long Count
		{
			get;
		}
		/// <summary>
		/// Adds a system-level port to the open ports collection for a local firewall.
		/// </summary>
		/// <param name="port"></param>
		void Add(INetFwOpenPort port);
		/// <summary>
		/// Removes a port from the open ports collection for a local firewall.
		/// </summary>
		/// <param name="portNumber"></param>
		/// <param name="ipProtocol"></param>
		void Remove(long portNumber, IPProtocol ipProtocol);
		/// <summary>
		/// Gets a port from the open ports collection of a local firewall.
		/// </summary>
		/// <param name="portNumber"></param>
		/// <param name="ipProtocol"></param>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.Interface)]
		INetFwOpenPort Item(long portNumber, IPProtocol ipProtocol);
		/// <summary>
		/// Gets an enumerator that can iterate through the open ports collection.
		/// </summary>
		[DispId(-4)]
		IEnumerator _NewEnum
		{
			// Because the interface has no GetEnumerator, foreach cannot be applied to it
			// directly; read _NewEnum and loop over the returned IEnumerator.
			[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "CustomMarshalers.EnumeratorViewOfEnumVariant")]
			get;
		}
	}

}
