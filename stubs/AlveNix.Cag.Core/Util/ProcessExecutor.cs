// Stand-in for the agent core's process execution utility: runs a program for real,
// captures its output and honours the time-out.
using System;
using System.Diagnostics;
using System.Threading;

namespace AlveNix.Cag.Core.Util
{
    public sealed class ProcessInfo
    {
        public ProcessInfo(string fileName, string arguments)
        {
            FileName = fileName;
            Arguments = arguments;
        }

        public string FileName { get; }

        public string Arguments { get; }

        public string WorkingDirectory { get; set; }

        /// <summary>Milliseconds to wait for the program to exit; Timeout.Infinite waits for ever.</summary>
        public int TimeOut { get; set; } = Timeout.Infinite;
    }

    public sealed class ProcessResult
    {
        public int ExitCode { get; set; }

        public string StandardOutput { get; set; }

        public string StandardError { get; set; }

        /// <summary>True when the program could not start, timed out, or exited with a code other than 0.</summary>
        public bool Failed { get; set; }
    }

    public interface IProcessExecutor
    {
        ProcessResult Execute(ProcessInfo info);
    }

    public sealed class ProcessExecutor : IProcessExecutor
    {
        public ProcessResult Execute(ProcessInfo info)
        {
            var startInfo = new ProcessStartInfo(info.FileName, info.Arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = info.WorkingDirectory ?? string.Empty
            };
            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(info.TimeOut))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (InvalidOperationException)
                        {
                            // exited meanwhile
                        }
                        return new ProcessResult { ExitCode = -1, StandardOutput = string.Empty, StandardError = "The process " + info.FileName + " timed out.", Failed = true };
                    }
                    process.WaitForExit();
                    return new ProcessResult { ExitCode = process.ExitCode, StandardOutput = output.Result, StandardError = error.Result, Failed = process.ExitCode != 0 };
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is System.IO.IOException)
            {
                return new ProcessResult { ExitCode = -1, StandardError = ex.Message, Failed = true };
            }
        }
    }
}
