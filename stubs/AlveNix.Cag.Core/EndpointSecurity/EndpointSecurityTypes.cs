// Stand-in for the agent core's endpoint-security data types: return codes, product state,
// licences, infected items, commands and events as the connectors use them.
using System;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity
{
    public enum ConnectorReturnCode
    {
        ReturnSuccess = 0,
        Success = ReturnSuccess,
        ReturnErrorProductInstallationNotFound = 1
    }

    public class ConnectorException : Exception
    {
        public ConnectorException(string message)
            : base(message)
        {
        }
    }

    public enum EndpointSecuritySoftware
    {
        Kaspersky,
        Webroot
    }

    public sealed class SecurityProductLicense
    {
        public string Id { get; set; }

        public string Key { get; set; }
    }

    public sealed class LicenseInfo
    {
        public DateTime ExpirationDate { get; set; }
    }

    public sealed class RebootInfo
    {
        public bool RebootRequired { get; set; }

        public string ReasonMsg { get; set; }
    }

    public sealed class UpdateInfo
    {
        public DateTime LastUpdateTime { get; set; }
    }

    public enum AppState
    {
        Inactive,
        Active,
        Stopped,
        Running
    }

    public enum AppRtpState
    {
        DisabledEmpty
    }

    public sealed class AppStatus
    {
        public AppState State { get; set; }

        public AppRtpState RtpState { get; set; }

        public LicenseInfo License { get; set; }

        public RebootInfo RebootInfo { get; set; }

        public UpdateInfo UpdateInfo { get; set; }
    }

    public enum StoredItemContainer
    {
        None,
        Current,
        Quarantine
    }

    public enum StoredItemStatus
    {
        Active,
        Removed
    }

    public sealed class InfectedItem
    {
        /// <summary>The threat's name.</summary>
        public string Name { get; set; }

        /// <summary>The path of the infected object.</summary>
        public string RestorePath { get; set; }

        public StoredItemContainer Container { get; set; }

        public StoredItemStatus Status { get; set; }
    }

    public enum EndpointSecurityCommandType
    {
        UpdateNow,
        DeepScanNow,
        FullScanNow,
        RunCleanupNow,
        VerifyAuthenticityOfServicesNow,
        FileScanNow,
        EnableProtectionNow
    }

    /// <summary>What the host hands a command when it runs it.</summary>
    public sealed class SecurityCommandContext
    {
    }

    public sealed class CustomEndpointSecurityEventArgs : EventArgs
    {
        public enum EventType
        {
            Status
        }

        public CustomEndpointSecurityEventArgs(EventType type)
        {
            Type = type;
        }

        public EventType Type { get; }
    }

    public delegate void SecurityEventCallbackEventHandler(object sender, CustomEndpointSecurityEventArgs e);

    public enum InstallReturnCode
    {
        InstallationSuccess
    }

    public sealed class InstallResult
    {
        public InstallReturnCode ReturnCode { get; set; }
    }

    /// <summary>Options the host passes when it deploys a security product.</summary>
    public abstract class DeploymentOptionsBase
    {
    }
}
