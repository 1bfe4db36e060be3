/*
 * Declares a read-only COM interface describing how one update installs: whether it may prompt the
 * user, and which restart behaviour applies.
 */
using System.Runtime.InteropServices;
using System;
using WindowsAgent.Wsus;

namespace WindowsAgent
{
	/// <summary>
	/// Represents the installation behavior of an update.
	/// </summary>
	[ComVisible(false)]
    [Guid("D9A59339-E245-4DBD-9686-4D5763E39624")]
	[ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IInstallationBehavior
	{
		//
		// Properties
		//
		/// <summary>
		/// Returns whether the installation of an update requires user input.
		/// </summary>
		bool CanRequestUserInput
		{
			// The COM VARIANT_BOOL becomes a .NET bool.
			[return: MarshalAs(UnmanagedType.VariantBool)]
			get;
		}
		/// <summary>
		/// Returns a value indicating whether a restart is required, when the update

		///requires a restart, and whether the system can restart without asking the user for

		///permission.
		/// </summary>
		InstallationRebootBehavior RebootBehavior
		{
			// Arrives as the integer value of InstallationRebootBehavior.
			get;
		}
	}

}
