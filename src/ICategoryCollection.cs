/*
 * Declares a read-only COM collection of ICategory items, read by index or with foreach.
 * GetEnumerator is redeclared with new so that foreach on this interface uses the COM enumerator,
 * asked for by its new-enum dispatch id (-4), and the EnumeratorToEnumVariantMarshaler adapts it from IEnumVARIANT
 * to IEnumerator.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Collections;

namespace WindowsAgent
{
	/// <summary>
	/// Contains a list of ICategory objects.
	/// </summary>
	[ComVisible(false)]
    [Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICategoryCollection : IEnumerable
	{
		//
		// Properties
		//
		/// <summary>
		/// Indicates the number of categories in the collection.
		/// </summary>
		int Count
		{
			get;
		}
		//
		// Methods
		//
		
        /// <summary>
		/// Gets the item at the specific index in the collection.
		/// </summary>
		ICategory this[int index]
		{
			// Each item comes back as a COM interface pointer wrapped for .NET.
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
        /// <summary>
		/// Returns an object that can iterate through all the update categories in the collection. 
		/// </summary>
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
	}
}
