// Stand-in for the agent core's base of connectors that drive Kaspersky through its command line (avp.com):
// status from the connector's parts, settings imported as a configuration file, password-protected account.
using System;
using System.Collections.Generic;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab
{
    public abstract class KasperskyCommandLineConnectorBase : ISecurityConnector, ISecurityConnectorSettingsManagement
    {
        private readonly IPolicyCreator m_policyCreator = new KasperskyCommandLinePolicyCreator();
        private bool m_disposed;

        /// <summary>The password of the product's password protection.</summary>
        protected string Pwd { get; set; }

        /// <summary>The account of the product's password protection.</summary>
        protected string Usr { get; } = "KLAdmin";

        /// <summary>The command-line program to run.</summary>
        protected abstract string CommandLine { get; }

        public virtual ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            return string.IsNullOrEmpty(CommandLine) ? ConnectorReturnCode.ReturnErrorProductInstallationNotFound : ConnectorReturnCode.Success;
        }

        public AppStatus GetAppStatus()
        {
            return new AppStatus { State = GetAppState(), License = GetLicenseInfo(), RebootInfo = GetRebootInfo() };
        }

        /// <summary>The command line reports no statistics.</summary>
        public ConfigObject GetAppStatistics()
        {
            return new ConfigObject();
        }

        public abstract IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count);

        public ConnectorReturnCode PutAppSettings(ConfigObject settings)
        {
            ImportConfigFile(m_policyCreator.CreatePolicy(settings));
            return ConnectorReturnCode.Success;
        }

        /// <summary>Task settings go into the product through the same configuration import.</summary>
        public ConnectorReturnCode PutTaskSettings(ConfigObject settings)
        {
            return PutAppSettings(settings);
        }

        /// <summary>The command line gives no settings back.</summary>
        public ConfigObject GetTaskSettings(string taskId)
        {
            return new ConfigObject();
        }

        public abstract ConnectorReturnCode ChangePassword(string password, string[] passwordArea);

        public abstract ConnectorReturnCode SetLicense(SecurityProductLicense license);

        public abstract ConnectorReturnCode DeleteLicense(SecurityProductLicense license);

        protected abstract void ImportConfigFile(string configFile);

        protected abstract AppState GetAppState();

        protected abstract LicenseInfo GetLicenseInfo();

        protected abstract RebootInfo GetRebootInfo();

        /// <summary>Disposes once; a second call (also from an override of Dispose(bool)) does nothing.</summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>Reads "name: value" lines (the product's output and event messages) into a dictionary.</summary>
        public static Dictionary<string, string> ParseOutput(string output, string newLine)
        {
            var values = new Dictionary<string, string>();
            foreach (string line in output.Split(new[] { newLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    values[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class KasperskyInstallerBase : ISecuritySoftwareInstaller
    {
        public abstract InstallResult InstallConnector(DeploymentOptionsBase options);
    }
}
