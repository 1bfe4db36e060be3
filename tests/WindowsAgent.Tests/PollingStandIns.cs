// Setup for the polling monitor tests: stand-in input files named by environment variables, and the printer stand-in
// process on free loopback ports.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WindowsAgent.Tests
{
    internal static class Polling
    {
        /// <summary>A temporary file named by an environment variable; both go on Dispose.</summary>
        internal sealed class Input : IDisposable
        {
            private readonly string _variable;

            internal Input(string variable, string text)
            {
                _variable = variable;
                File.WriteAllText(Path, text);
                Environment.SetEnvironmentVariable(variable, Path);
            }

            internal string Path { get; } = System.IO.Path.GetTempFileName();

            public void Dispose()
            {
                Environment.SetEnvironmentVariable(_variable, null);
                File.Delete(Path);
            }
        }
    }

    /// <summary>
    /// The printer stand-in (stubs/Printer) on free loopback ports, named in CAG_SNMP_PORT and CAG_NBNS_PORT, which the
    /// core's SNMP and NBNS clients read on every request.
    /// </summary>
    public sealed class PrinterFixture : IDisposable
    {
        internal const string Mac = "00:1A:2B:3C:4D:5E";
        private readonly string _state = Path.GetTempFileName();
        private readonly Process _process;

        public PrinterFixture()
        {
            Write();
            Environment.SetEnvironmentVariable("CAG_SNMP_PORT", FreePort());
            Environment.SetEnvironmentVariable("CAG_NBNS_PORT", FreePort());
            var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "WindowsAgent.Tests"), Path.Combine("stubs", "Printer"));
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Printer.exe") + "\" \"" + _state + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // "Printer listening on 127.0.0.1: ..." once both ports are bound.
            _process.StandardOutput.ReadLine();
        }

        /// <summary>The printer's state: its name, MAC and these "marker index max level" lines.</summary>
        internal void Write(params string[] markers)
        {
            File.WriteAllLines(_state, new[] { "name PRINTER1", "mac " + Mac }.Concat(markers));
        }

        private static string FreePort()
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port.ToString(CultureInfo.InvariantCulture);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            File.Delete(_state);
            Environment.SetEnvironmentVariable("CAG_SNMP_PORT", null);
            Environment.SetEnvironmentVariable("CAG_NBNS_PORT", null);
        }
    }
}
