/*
 * Supplies one product's agent parts through the factory interface; each Make call returns a new
 * installer, wrapped connector or command-line policy creator.
 */
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;

namespace WindowsAgent.EndpointSecurity.KasperskyLab
{
    public class KasperskySecurityFactory : ISecurityFactory
    {
        public ISecuritySoftwareInstaller MakeInstaller()
        {
            return new KasperskyInstaller();
        }

        public ISecurityConnectorFull MakeConnector()
        {
            // The adapter wraps the connector so it can be handed out as the full connector
            // interface.
            return new SecurityConnectorAdapter(new KasperskyConnector());
        }

        public IPolicyCreator MakePolicyCreator()
        {
            return new KasperskyCommandLinePolicyCreator();
        }

    }

    internal sealed class KasperskyInstaller : KasperskyInstallerBase
    {
        /// <summary>
        /// Ignores options and performs no work, always reporting InstallationSuccess.
        /// </summary>
        public override InstallResult InstallConnector(DeploymentOptionsBase options)
        {
            var ret = new InstallResult();
            ret.ReturnCode = InstallReturnCode.InstallationSuccess;
            return ret;
        }

    }
}
