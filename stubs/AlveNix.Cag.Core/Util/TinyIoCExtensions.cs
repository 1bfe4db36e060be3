// Stand-in for the core's TinyIoC helper: resolve a service when one is registered.
using TinyIoC;

namespace AlveNix.Cag.Core.Util
{
    public static class TinyIoCExtensions
    {
        /// <summary>The registered T, or null when none can be resolved.</summary>
        public static T ResolveOrDefault<T>(this TinyIoCContainer container)
            where T : class
        {
            T resolved;
            return container.TryResolve(out resolved) ? resolved : default(T);
        }
    }
}
