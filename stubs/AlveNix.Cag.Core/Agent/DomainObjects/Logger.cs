// Stand-in for the core's older logging facade (static Information/Warning/Error), logging through NLog.
using System.Globalization;

namespace AlveNix.Cag.Core.Agent.DomainObjects
{
    /// <summary>
    /// Forwards messages to one NLog logger, formatting arguments with invariant culture.
    /// </summary>
    public sealed class Logger
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public static void Information(string format, params object[] args)
        {
            Log.Info(CultureInfo.InvariantCulture, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Log.Warn(CultureInfo.InvariantCulture, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Log.Error(CultureInfo.InvariantCulture, format, args);
        }
    }
}
