/*
 * Declares the COM result of installing one update: the HRESULT raised, if any, whether a
 * restart is needed, and its OperationResultCode.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Contains the properties that indicate the status of an installation operation for an update.
	/// </summary>
	[ComVisible(false)]
    [Guid("D940F0F8-3CBB-4FD0-993F-471E7F2328AD")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IUpdateInstallationResult
	{
		/// <summary>
		/// Returns the HRESULT of the installation of the update.
		/// </summary>
		int HResult
		{
			get;
		}
		/// <summary>
		/// Returns whether a restart is required to complete the installation of the update.
		/// </summary>
		bool RebootRequired
		{
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
		}
		/// <summary>
		/// Returns the result code of the installation of the update.
		/// </summary>
		OperationResultCode ResultCode
		{
			get;
		}
	}
}
