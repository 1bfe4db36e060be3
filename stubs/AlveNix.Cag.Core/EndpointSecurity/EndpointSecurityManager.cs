// Stand-in for the agent core's endpoint-security manager: what the agent knows of the deployed product.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity
{
    public sealed class EndpointSecurityManager
    {
        public static EndpointSecurityManager Instance { get; } = new EndpointSecurityManager();

        private EndpointSecurityManager()
        {
        }

        /// <summary>When the product was installed: InstallDate (invariant date string, e.g. ISO 8601) under the agent's key; MinValue when unknown.</summary>
        public DateTime InstallDate
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EndpointSecurityConsts.RegistryKey))
                {
                    DateTime date;
                    return DateTime.TryParse(key?.GetValue("InstallDate") as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
                }
            }
        }
    }
}
