/*
 * Declares a read-only COM interface giving the times of the last successful update search and
 * installation. Both properties carry fixed dispatch ids and return the raw VARIANT as object, so
 * the caller converts it, for example to DateTime when it holds a date.
 */
using System.Runtime.InteropServices;
using System;

namespace WindowsAgent
{
	/// <summary>
	/// Provides properties for returning results about the Windows Automatic Updates service. 
	/// </summary>
	[ComVisible(false)]
    [Guid("E7A4D634-7942-4DD9-A111-82228BA33901")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IAutomaticUpdatesResults
	{
		/// <summary>
		/// Indicates the last date and time the Automatic Updates service completed successfully.
		/// </summary>
		[DispId(1610743810)]
		object LastInstallationSuccessDate
		{
			// Struct marshals the return value as a VARIANT.
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
		}
		/// <summary>
		/// Indicates the last date and time the Automatic Updates service has successfully checked for available updates. 
		/// </summary>
		[DispId(1610743809)]
		object LastSearchSuccessDate
		{
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
		}
	}

}
