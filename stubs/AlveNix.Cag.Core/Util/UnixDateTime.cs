// Stand-in for the agent core's Unix time conversion.
using System;

namespace AlveNix.Cag.Core.Util
{
    public static class UnixDateTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Seconds since 1970-01-01 UTC as local time.</summary>
        public static DateTime Convert(int seconds)
        {
            return Epoch.AddSeconds(seconds).ToLocalTime();
        }
    }
}
