// Stand-in for the agent core's Kaspersky policy creator: writes settings as the configuration file
// that avp.com imports, one "name=value" line per setting.
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab
{
    public sealed class KasperskyCommandLinePolicyCreator : IPolicyCreator
    {
        public string CreatePolicy(ConfigObject settings)
        {
            string path = Path.Combine(AgentEnvironment.EndpointSecurityPath, "policy.cfg");
            File.WriteAllLines(path, settings.Values.Select(v => v.Key + "=" + v.Value));
            return path;
        }
    }
}
