// Stand-in for the agent core's endpoint-security extension model: the connector, factory,
// installer, policy-creator and command interfaces the host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel
{
    public interface ISecurityConnector : IDisposable
    {
        ConnectorReturnCode Initialize(EndpointSecuritySoftware product);

        AppStatus GetAppStatus();

        ConfigObject GetAppStatistics();

        IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count);
    }

    public interface ISecurityConnectorSettingsManagement
    {
        ConnectorReturnCode PutAppSettings(ConfigObject settings);

        ConnectorReturnCode PutTaskSettings(ConfigObject settings);

        ConfigObject GetTaskSettings(string taskId);
    }

    public interface ISecurityConnectorCommands
    {
        IEnumerable<ISecurityCommand> Commands { get; }
    }

    public interface ISecurityConnectorRealtimeEvents
    {
        event SecurityEventCallbackEventHandler EventsCallback;
    }

    /// <summary>All a connector offers the host, password and licences included.</summary>
    public interface ISecurityConnectorFull : ISecurityConnector, ISecurityConnectorSettingsManagement, ISecurityConnectorCommands, ISecurityConnectorRealtimeEvents
    {
        ConnectorReturnCode ChangePassword(string password, string[] passwordArea);

        ConnectorReturnCode SetLicense(SecurityProductLicense license);

        ConnectorReturnCode DeleteLicense(SecurityProductLicense license);
    }

    public interface ISecurityCommand
    {
        EndpointSecurityCommandType CommandType { get; }

        void Execute(SecurityCommandContext context, Hashtable args);
    }

    public interface ISecurityFactory
    {
        ISecuritySoftwareInstaller MakeInstaller();

        ISecurityConnectorFull MakeConnector();

        IPolicyCreator MakePolicyCreator();
    }

    public interface ISecuritySoftwareInstaller
    {
        InstallResult InstallConnector(DeploymentOptionsBase options);
    }

    public interface IPolicyCreator
    {
        /// <summary>Writes the settings as the product's configuration file and returns its path.</summary>
        string CreatePolicy(ConfigObject settings);
    }
}
