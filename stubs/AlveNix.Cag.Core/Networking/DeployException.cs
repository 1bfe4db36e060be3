// Stand-in for the agent core's deployment error: thrown with a formatted message, optionally
// carrying the calling thread's last Win32 error.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AlveNix.Cag.Core.Agent.Deployment
{
    public class DeployException : Exception
    {
        public DeployException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public static void Throw(string format, params object[] args)
        {
            throw new DeployException(string.Format(CultureInfo.InvariantCulture, format, args), null);
        }

        public static void ThrowLastWin32Error(string format, params object[] args)
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            throw new DeployException(string.Format(CultureInfo.InvariantCulture, format, args) + " " + error.Message, error);
        }
    }
}
