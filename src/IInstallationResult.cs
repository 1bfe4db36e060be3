/*
 * Declares the COM result of an installation: the raw HRESULT, an OperationResultCode, whether a
 * restart is needed, and a result for each update, fetched by index.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Represents the result of an installation operation. 
	/// </summary>
	[ComVisible(false)]
    [Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IInstallationResult
	{
		//
		// Properties
		//
		/// <summary>
		/// Returns the HRESULT value of the installation operation.

		/// </summary>
		int HResult
		{
			// A plain int, so failure codes, which have the high bit set, appear as negative
			// numbers.
			get;
		}
		/// <summary>
		/// Returns the result code of the installation operation. 
		/// </summary>
		OperationResultCode ResultCode
		{
			get;
		}
		/// <summary>
		/// Determines whether a reboot is required to complete the installation of the updates.

		/// </summary>
		bool RebootRequired
		{
			// The COM VARIANT_BOOL becomes a .NET bool.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
		}
		//
		// Methods
		//
		/// <summary>
		/// Returns the installation result for a specified update that was installed. 
		/// </summary>
		/// <param name="updateIndex"></param>
		/// <returns></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
		IUpdateInstallationResult GetUpdateResult([In] int updateIndex);
	}

}
