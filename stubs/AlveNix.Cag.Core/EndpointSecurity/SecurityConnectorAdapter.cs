// Stand-in for the agent core's connector adapter: offers a connector to the host as ISecurityConnectorFull,
// passing each call to the part the connector implements.
using System;
using System.Collections.Generic;
using System.Linq;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel
{
    public sealed class SecurityConnectorAdapter : ISecurityConnectorFull
    {
        private readonly ISecurityConnector m_connector;

        public SecurityConnectorAdapter(ISecurityConnector connector)
        {
            m_connector = connector;
        }

        public event SecurityEventCallbackEventHandler EventsCallback
        {
            add
            {
                var events = m_connector as ISecurityConnectorRealtimeEvents;
                if (events != null)
                {
                    events.EventsCallback += value;
                }
            }
            remove
            {
                var events = m_connector as ISecurityConnectorRealtimeEvents;
                if (events != null)
                {
                    events.EventsCallback -= value;
                }
            }
        }

        public IEnumerable<ISecurityCommand> Commands => (m_connector as ISecurityConnectorCommands)?.Commands ?? Enumerable.Empty<ISecurityCommand>();

        public ConnectorReturnCode Initialize(EndpointSecuritySoftware product) => m_connector.Initialize(product);

        public AppStatus GetAppStatus() => m_connector.GetAppStatus();

        public ConfigObject GetAppStatistics() => m_connector.GetAppStatistics();

        public IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count) => m_connector.GetStoredItems(container, startAt, count);

        public ConnectorReturnCode PutAppSettings(ConfigObject settings) => Settings.PutAppSettings(settings);

        public ConnectorReturnCode PutTaskSettings(ConfigObject settings) => Settings.PutTaskSettings(settings);

        public ConfigObject GetTaskSettings(string taskId) => Settings.GetTaskSettings(taskId);

        public ConnectorReturnCode ChangePassword(string password, string[] passwordArea) => CommandLine.ChangePassword(password, passwordArea);

        public ConnectorReturnCode SetLicense(SecurityProductLicense license) => CommandLine.SetLicense(license);

        public ConnectorReturnCode DeleteLicense(SecurityProductLicense license) => CommandLine.DeleteLicense(license);

        public void Dispose() => m_connector.Dispose();

        private ISecurityConnectorSettingsManagement Settings => m_connector as ISecurityConnectorSettingsManagement ?? throw new NotSupportedException("The connector does not manage settings.");

        private KasperskyCommandLineConnectorBase CommandLine => m_connector as KasperskyCommandLineConnectorBase ?? throw new NotSupportedException("The connector manages no password or licence.");
    }
}
