/*
 * Declares the COM result of downloading one update: the HRESULT raised, if any, and its
 * OperationResultCode.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Contains the properties that indicate the status of a download operation for an update.
	/// </summary>
	[ComVisible(false)]
    [Guid("BF99AF76-B575-42AD-8AA4-33CBB5477AF1")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IUpdateDownloadResult
	{
		/// <summary>
		/// Returns the HRESULT of the download of the update.
		/// </summary>
		int HResult
		{
			get;
		}
		/// <summary>
		/// Returns the result code of the download of the update.
		/// </summary>
		OperationResultCode ResultCode
		{
			get;
		}
	}
}
