// Stand-in for the agent core's Webroot helpers: the threat entry parser and the statistics object.
using System.Runtime.CompilerServices;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot
{
    public static class WebrootUtilities
    {
        /// <summary>Reads a threat entry "path|threat name"; false when it names no path.</summary>
        public static bool TryParseInfectedItem(string data, out InfectedItem item)
        {
            string[] fields = (data ?? string.Empty).Split('|');
            if (fields[0].Trim().Length == 0)
            {
                item = null;
                return false;
            }
            item = new InfectedItem { RestorePath = fields[0].Trim(), Name = fields.Length > 1 ? fields[1].Trim() : string.Empty };
            return true;
        }
    }

    /// <summary>The product's statistics; each property is also one IntValue of Values.</summary>
    public sealed class WebrootStatistics : ConfigObject
    {
        public int ProtectionEnabled { get { return Get(); } set { Set(value); } }
        public int RootkitShieldEnabled { get { return Get(); } set { Set(value); } }
        public int WebThreatShieldEnabled { get { return Get(); } set { Set(value); } }
        public int OfflineShieldEnabled { get { return Get(); } set { Set(value); } }
        public int FirewallEnabled { get { return Get(); } set { Set(value); } }
        public int PhishingShieldEnabled { get { return Get(); } set { Set(value); } }
        public int RemediationEnabled { get { return Get(); } set { Set(value); } }
        public int WasJustInfected { get { return Get(); } set { Set(value); } }
        public int HasBeenInfected { get { return Get(); } set { Set(value); } }
        public int AttentionRequired { get { return Get(); } set { Set(value); } }
        public int Infected { get { return Get(); } set { Set(value); } }
        public int ThreatBlocked { get { return Get(); } set { Set(value); } }
        public int ActiveThreats { get { return Get(); } set { Set(value); } }
        public int ThreatsRemoved { get { return Get(); } set { Set(value); } }

        private int Get([CallerMemberName] string name = null)
        {
            ConfigValue value;
            return Values.TryGetValue(name, out value) ? ((IntValue)value).Value : 0;
        }

        private void Set(int value, [CallerMemberName] string name = null)
        {
            Values[name] = new IntValue(value);
        }
    }
}
