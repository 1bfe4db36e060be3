// Stand-in for the agent core's add-in declaration: the core is the Mono.Addins root that WindowsAgent extends.
using Mono.Addins;

[assembly: AddinRoot("Core", "1.0")]
