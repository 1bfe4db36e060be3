/*
 * Declares the COM interface used to query and control the Automatic Updates service. It is bound
 * by its GUID and called through IDispatch, so member order here need not match a vtable.
 * ServiceEnabled and Settings are read-only, the methods take no arguments, and Pause stays in
 * effect until Resume is called.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Provides functionality that allows you to manage the automatic download and installation of updates from Automatic Update.
	/// </summary>
	[ComVisible(false)]
    [Guid("673425BF-C082-4C7C-BDFD-569464B8E0CE")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IAutomaticUpdates
	{
		//
		// Properties
		//
		/// <summary>
		/// Determines if the Automatic Updates service is enabled.
		/// </summary>
		bool ServiceEnabled
		{
			// VariantBool turns the COM true/false value into a .NET bool.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
		}
		/// <summary>
		/// Returns the user's value for the settings for the Automatic Updates service.
		/// </summary>
		IAutomaticUpdatesSettings Settings
		{
			// The settings object comes back as a COM interface pointer wrapped for .NET.
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		//
		// Methods
		//
		/// <summary>
		/// Cause the Automatic Updates service to re-detect the number of least applicable updates.
		/// </summary>
		void DetectNow();
		/// <summary>
		/// Enables the Automatic Updates service.
		/// </summary>
		void EnableService();
		/// <summary>
		/// Pauses the Automatic Updates service's processing of updates until the Resume method is called.
		/// </summary>
		void Pause();
		/// <summary>
		/// Resumes the Automatic Updates service from the paused state.
		/// </summary>
		void Resume();
		/// <summary>
		/// Opens the Automatic Update tab in the Automatic Updates dialog.
		/// </summary>
		void ShowSettingsDialog();
	}

}
