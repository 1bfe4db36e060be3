// Stand-in for the agent core's endpoint-security registry keys (paths under HKEY_LOCAL_MACHINE).
namespace AlveNix.Cag.Core.Agent.EndpointSecurity
{
    public static class EndpointSecurityConsts
    {
        /// <summary>The agent's own endpoint-security key.</summary>
        public const string RegistryKey = @"SOFTWARE\AlveNix\EndpointSecurity";

        public static class Kaspersky
        {
            /// <summary>Holds isLicenseValidOrGrace (DWORD, 1 while the product's licence is valid or in grace).</summary>
            public const string LicenseInfoKey = @"SOFTWARE\KasperskyLab\protected\KES\Data";
        }

        public static class Webroot
        {
            public const string RegistryRootKey = @"SOFTWARE\WRData";

            /// <summary>Status values: ProtectionEnabled, ActiveThreats, Infected, IsExpired, ExpirationDate ...</summary>
            public const string RegistryStatusKey = @"SOFTWARE\WRData\Status";

            /// <summary>Watched for threats: the threat counters ActiveThreats and Infected are values of the status key.</summary>
            public const string RegistryThreatsKey = RegistryStatusKey;

            /// <summary>Count and 1..Count threat entries.</summary>
            public const string RegistryActiveThreatsKey = @"SOFTWARE\WRData\Threats\Active";

            public const string RegistryHistoryThreatsKey = @"SOFTWARE\WRData\Threats\History";

            /// <summary>Actions the product carries out: a value set to 1 (or a path for FileScanNow) asks for it.</summary>
            public const string RegistryActionsKey = @"SOFTWARE\WRData\Actions";

            public const string RegistryServiceKey = @"SYSTEM\CurrentControlSet\Services\WRSVC";
        }
    }
}
