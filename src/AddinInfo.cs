using System.Runtime.CompilerServices;
using Mono.Addins;

// WindowsAgent is an add-in of the agent core ("Core" add-in root), loaded through Mono.Addins.
[assembly: Addin("WindowsAgent", "1.0")]
[assembly: AddinDependency("Core", "1.0")]
[assembly: InternalsVisibleTo("WindowsAgent.Tests")]
