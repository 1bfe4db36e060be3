using System.Runtime.InteropServices;
namespace WindowsAgent
{
    /// <summary>
    /// Defines constants that specify an update operation.
    /// </summary>
    public enum DeploymentAction
    {
        ///<summary>
        ///No operation.
        ///</summary>
        daNone,
        ///<summary>
        ///Installation.
        ///</summary>
        daInstallation,
        ///<summary>
        ///Uninstallation.
        ///</summary>
        daUninstallation,
        ///<summary>
        ///Detection.
        ///</summary>
        daDetection,
        ///<summary>
        ///Optional installation
        ///</summary>
        daOptionalInstallation
    }
}
