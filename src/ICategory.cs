/*
 * Declares a read-only COM interface exposing a category's name and identifier as strings, both
 * marshaled as BSTRs and read through IDispatch.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Represents a category of products, an update classification, or an update to which the user has subscribed.
	/// </summary>
	[ComVisible(false)]
    [Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ICategory
	{
		/// <summary>
		/// Returns the name of the category. 
		/// </summary>
		string Name
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		/// <summary>
		/// Returns the category identifier.
		/// </summary>
		string CategoryID
		{
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}

}
