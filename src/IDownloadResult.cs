/*
 * Declares the COM result of a download: an overall OperationResultCode plus an
 * IUpdateDownloadResult for each update, fetched by its index.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Represents the result of downloading updates. 
	/// </summary>
	[ComVisible(false)]
    [Guid("DAA4FDD0-4727-4DBE-A1E7-745DCA317144")]
	[ComImport]

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IDownloadResult
	{
		/// <summary>
		/// Returns the download result code. 
		/// </summary>
		OperationResultCode ResultCode
		{
			// The enum is marshaled as its integer value, so its members must match the service's
			// numbering.
			get;
		}
		//
		// Methods
		//
		
        /// <summary>
		/// Returns the download result code for a specified update that was downloaded. 
		/// </summary>
		/// <param name="updateIndex">Index of the update.</param>
		///  <returns></returns>
        [return: MarshalAs(UnmanagedType.Interface)]
		IUpdateDownloadResult GetUpdateResult([In] int updateIndex);
	}

}
