// Stand-in for Kaspersky's command-line tool avp.com and its running process avp.
//   avp.com --service                                     runs as the process "avp" until it is ended
//   avp.com import "<file>" /login=<u> /password=<p>      imports "name=value" lines as settings
//   avp.com license /del ["<key>"] /login=<u> /password=<p>  removes one installed licence, or all
//   avp.com license /add "<key>" /login=<u> /password=<p>    always refused: no activation here
// State: the file named by AVP_STATE, "name=value" lines: login, password (checked when present),
// license (one line per installed licence, repeatable), setting.<name> (imported settings).
// Exit codes: 0 done, 1 bad command or no state, 2 login or password wrong, 3 configuration file
// missing, unreadable or invalid (after a good login), 4 licence not installed, 5 activation refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal static class Avp
{
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--service")
        {
            Thread.Sleep(Timeout.Infinite);
        }

        string statePath = Environment.GetEnvironmentVariable("AVP_STATE");
        if (string.IsNullOrEmpty(statePath) || !File.Exists(statePath))
        {
            return Fail(1, "Error: no state file (AVP_STATE).");
        }
        List<KeyValuePair<string, string>> state = File.ReadAllLines(statePath)
            .Where(l => l.Contains("="))
            .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf('=')), l.Substring(l.IndexOf('=') + 1)))
            .ToList();

        string login = Option(args, "/login=");
        string password = Option(args, "/password=");
        List<string> words = args.Where(a => !a.StartsWith("/login=", StringComparison.Ordinal) && !a.StartsWith("/password=", StringComparison.Ordinal)).ToList();
        if (words.Count == 0)
        {
            return Fail(1, "Error: no command.");
        }
        string storedPassword = Get(state, "password");
        if (storedPassword != null && (login != Get(state, "login") || password != storedPassword))
        {
            return Fail(2, "Error: invalid login or password.");
        }

        if (words[0] == "import" && words.Count == 2)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(words[1]).Where(l => l.Trim().Length > 0).ToArray();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return Fail(3, "Error: cannot read the configuration file " + words[1] + ".");
            }
            if (lines.Any(l => l.IndexOf('=') <= 0))
            {
                return Fail(3, "Error: the configuration file " + words[1] + " is invalid.");
            }
            foreach (string line in lines)
            {
                string name = "setting." + line.Substring(0, line.IndexOf('='));
                state.RemoveAll(p => p.Key == name);
                state.Add(new KeyValuePair<string, string>(name, line.Substring(line.IndexOf('=') + 1)));
            }
        }
        else if (words[0] == "license" && words.Count >= 2 && words[1] == "/del" && words.Count <= 3)
        {
            if (words.Count == 3 && !state.Any(p => p.Key == "license" && p.Value == words[2]))
            {
                return Fail(4, "Error: the licence " + words[2] + " is not installed.");
            }
            state.RemoveAll(p => p.Key == "license" && (words.Count == 2 || p.Value == words[2]));
        }
        else if (words[0] == "license" && words.Count == 3 && words[1] == "/add")
        {
            return Fail(5, "Error: licence activation refused. This stand-in activates no licence.");
        }
        else
        {
            return Fail(1, "Error: unknown command " + string.Join(" ", words) + ".");
        }

        File.WriteAllLines(statePath, state.Select(p => p.Key + "=" + p.Value));
        return 0;
    }

    private static string Option(string[] args, string prefix)
    {
        string arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal));
        return arg?.Substring(prefix.Length);
    }

    private static string Get(List<KeyValuePair<string, string>> state, string name)
    {
        return state.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
    }

    private static int Fail(int code, string message)
    {
        Console.WriteLine(message);
        return code;
    }
}
