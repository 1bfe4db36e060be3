// Stand-in for the agent core's environment: the folders the agent works in.
using System;
using System.IO;

namespace AlveNix.Cag.Core.Agent
{
    public static class AgentEnvironment
    {
        /// <summary>The endpoint-security working folder beside the agent's binaries; made when missing.</summary>
        public static string EndpointSecurityPath
        {
            get
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EndpointSecurity");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
