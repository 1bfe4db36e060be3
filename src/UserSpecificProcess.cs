/*
 * Starts a program under another account's logon while keeping the System.Diagnostics.Process
 * interface. StartAsUser logs the user on from StartInfo and builds redirected stdout and stderr
 * pipes through CreatePipe. It also builds an optional environment block with EnvironmentBlock and
 * a command line with GetCommandLine, then calls CreateProcessAsUser, using the user's elevated
 * linked token when asked and available. Afterwards it writes the pipe readers, a fresh process
 * handle and the process id into the base Process through reflection, so StandardOutput,
 * StandardError, WaitForExit, HasExited and Kill act on the new child. StartProcess is the
 * interface entry point and forwards to StartAsUser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using Microsoft.Win32.SafeHandles;
using System.Globalization;
using System.Runtime.ConstrainedExecution;
using System.Text;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Win32;
using NLog;
using WindowsAgent.Win32;


namespace WindowsAgent
{
    public class UserSpecificProcess : Process, IAltProcess
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal static class EnvironmentBlock
        {
            /// <summary>
            /// Writes each variable as name=value followed by a NUL, sorted by name ignoring case,
            /// then one more NUL to close the block. For example, {PATH=C:\bin, a=1} gives
            /// "a=1\0PATH=C:\bin\0\0". With unicode the text is encoded as UTF-16, otherwise with
            /// Encoding.Default. A result longer than 65535 bytes throws InvalidOperationException.
            /// </summary>
            public static byte[] ToByteArray(StringDictionary sd, bool unicode)
            {
                String[] keys = new String[sd.Count];
                Byte[] b = null;
                sd.Keys.CopyTo(keys, 0);
                String[] values = new String[sd.Count];
                sd.Values.CopyTo(values, 0);
                // Sorting the key array moves the value array in step, so each name stays paired
                // with its value.
                Array.Sort(keys, values, OrdinalCaseInsensitiveComparer.Default);

                StringBuilder stringBuff = new StringBuilder();
                for (int i = 0; i < sd.Count; i++)
                {
                    stringBuff.Append(keys[i]);
                    stringBuff.Append('=');
                    stringBuff.Append(values[i]);
                    stringBuff.Append('\0');
                }
                stringBuff.Append('\0');
                if (unicode)
                {
                    b = Encoding.Unicode.GetBytes(stringBuff.ToString());
                }
                else
                {
                    b = Encoding.Default.GetBytes(stringBuff.ToString());
                }
                if (b.Length > 65535)
                {
                    throw new InvalidOperationException("EnvironmentBlockTooLong");
                }
                return b;
            }
        }
        internal class OrdinalCaseInsensitiveComparer : IComparer
        {
            internal static readonly OrdinalCaseInsensitiveComparer Default = new OrdinalCaseInsensitiveComparer();

            /// <summary>
            /// Compares strings by their invariant upper-case forms, ordinally, so "path" equals
            /// "PATH" and "a" sorts before "B". Any non-string argument falls back to
            /// Comparer.Default.
            /// </summary>
            public int Compare(Object a, Object b)
            {
                string sa = a as string;
                string sb = b as string;
                if (sa != null && sb != null)
                    return String.CompareOrdinal(sa.ToUpperInvariant(), sb.ToUpperInvariant());

                return Comparer.Default.Compare(a, b);
            }
        }

        /// <summary>
        /// Returns true only on success; every failure (logon, pipe creation, process creation,
        /// reflection) surfaces as an exception instead. The outer finally releases the user token,
        /// any linked token and the pinned environment block whatever happens.
        /// </summary>
        public bool StartAsUser(bool elevatePrivileges)
        {
            // ensure process object does not hold an reference 
            Close();

            IntPtr userToken = IntPtr.Zero;
            SafeTokenHandle linkedToken = null;
            GCHandle? environmentBlockHandle = null;

            try
            {
                // The SecureString is copied to an unmanaged BSTR and read into a managed string
                // for LogonUser; the BSTR is then zeroed and freed at once. A null Password makes
                // SecureStringToBSTR throw ArgumentNullException.
                IntPtr password = Marshal.SecureStringToBSTR(this.StartInfo.Password);
                string unsecuredPassword = Marshal.PtrToStringUni(password);
                Marshal.ZeroFreeBSTR(password);

                // An interactive logon yields a primary token that CreateProcessAsUser can use. On
                // failure the last Win32 error is logged and rethrown as a Win32Exception.
                if (!NativeMethods.Security.LogonUser(
                    this.StartInfo.UserName,
                    this.StartInfo.Domain,
                    unsecuredPassword,
                    LogonType.Interactive,
                    LogonProvider.Default,
                    out userToken))
                {
                    int errorCode = Marshal.GetLastWin32Error();
                    Logger.Warn(CultureInfo.InvariantCulture, "LogonUser failed with error code : {0}", errorCode);
                    throw new Win32Exception(errorCode);
                }

                ProcessStartupInfo startupInfo = new ProcessStartupInfo();
                ProcessInformation processInformation = new ProcessInformation();

                // The native API reads cb to learn the structure size, so it must be set before
                // the call.
                startupInfo.cb = Marshal.SizeOf(typeof(ProcessStartupInfo));
                
                SafeTokenHandle childThread = null;

                SafeFileHandle parentOutputHandle, childOutputHandle, parentErrorHandle, childErrorHandle;
                // With parentInputs false, the child receives the write end and the agent keeps a
                // read end, which suits output streams.
                CreatePipe(out parentOutputHandle, out childOutputHandle, false);
                CreatePipe(out parentErrorHandle, out childErrorHandle, false);

                startupInfo.hStdOutput = childOutputHandle.DangerousGetHandle();
                startupInfo.hStdError = childErrorHandle.DangerousGetHandle();
                // Stdin is not piped; the child is given the agent's own standard input handle.
                startupInfo.hStdInput = NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE);
                // STARTF_USESTDHANDLES makes the three handles above take effect, and
                // STARTF_USESHOWWINDOW makes wShowWindow = 0 hide any window.
                startupInfo.dwFlags = NativeMethods.STARTF_USESTDHANDLES | NativeMethods.STARTF_USESHOWWINDOW;
                startupInfo.wShowWindow = 0; /* hide */

                string commandLine = GetCommandLine();             
                string workingDirectory = GetWorkingDirectory();

                int createProcessFlags = NativeMethods.CREATE_NO_WINDOW;
                // When the dictionary is empty, no block is built and IntPtr.Zero is passed, so
                // the child receives the agent's own environment.
                if ((this.StartInfo.EnvironmentVariables != null) && (this.StartInfo.EnvironmentVariables.Count > 0))
                {
                    bool unicode = false;
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        // CREATE_UNICODE_ENVIRONMENT tells the API the block is UTF-16; it must
                        // agree with the unicode argument given to EnvironmentBlock below.
                        createProcessFlags |= NativeMethods.CREATE_UNICODE_ENVIRONMENT;
                        unicode = true;
                    }

                    // Pinning keeps the byte array at a fixed address during the native call; the
                    // outer finally frees it.
                    environmentBlockHandle = GCHandle.Alloc(EnvironmentBlock.ToByteArray(StartInfo.EnvironmentVariables, unicode), GCHandleType.Pinned);
                }

                // asToken starts as the logged-on token and is replaced only by a linked token
                // confirmed not to be limited.
                var asToken = userToken;
                try
                {
                    if (elevatePrivileges)
                    {
                        TokenElevationType elevationType = Win32Api.GetTokenElevationType(userToken);

                        // If the user logged in as a redirected admin, get the elevated token
                        if (elevationType == TokenElevationType.Limited)
                        {
                            // GetLinkedToken returns the other half of a UAC split token, and its
                            // elevation type is read again before it is used.
                            linkedToken = Win32Api.GetLinkedToken(userToken);
                            elevationType = Win32Api.GetTokenElevationType(linkedToken.DangerousGetHandle());

                            // Sanity check that we didn't somehow get back a limited token
                            if (linkedToken != SafeTokenHandle.Zero && elevationType != TokenElevationType.Limited)
                            {
                                asToken = linkedToken.DangerousGetHandle();
                            }
                        }
                    }
                }
                catch (Win32Exception ex)
                {
                    // Only a Win32Exception is absorbed here: it is logged and the start continues
                    // with the limited token. Other exception types propagate.
                    Logger.Warn(ex, "Unable to obtain elevated token. The process will run under limited token.");
                }

                bool result;
                // The empty try with the work in the finally keeps the native call and the capture
                // of the thread handle from being split by an asynchronous thread abort.
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally {
                    // Both attribute blocks set bInheritHandle, making the new process and thread
                    // handles inheritable. Passing true for handle inheritance hands the pipe
                    // write ends to the child.
                    SecurityAttributes processSecurityAttributes = new SecurityAttributes {bInheritHandle = true};
                    SecurityAttributes threadSecurityAttributes = new SecurityAttributes {bInheritHandle = true};

                    result = NativeMethods.Security.CreateProcessAsUser(
                        asToken,
                        null, // lpApplicationName
                        commandLine,
                        processSecurityAttributes,
                        threadSecurityAttributes,
                        true, // handles are inherited
                        createProcessFlags,
                        environmentBlockHandle.HasValue
                            ? environmentBlockHandle.Value.AddrOfPinnedObject()
                            : IntPtr.Zero,
                        workingDirectory,
                        startupInfo,
                        processInformation);

                    // The thread handle is wrapped only when it is valid, so it can be closed
                    // after success.
                    if (processInformation.hThread != IntPtr.Zero &&
                        processInformation.hThread != NativeMethods.INVALID_HANDLE_VALUE)
                    {
                        childThread = new SafeTokenHandle(processInformation.hThread);
                    }
                }

                if (!result)
                {
                    // Throws with the last Win32 error; the outer finally still releases the
                    // tokens and the environment block.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The child has its own copies of the write ends; while the parent holds these, reads never reach the end.
                childOutputHandle.Close();
                childErrorHandle.Close();

                // encoding for both process outout
                Encoding enc = Encoding.GetEncoding(NativeMethods.GetConsoleOutputCP());

                // Each reader wraps a synchronous FileStream (isAsync false) over a parent read
                // end, with 4096-byte buffers.
                StreamReader stdOutput = new StreamReader(new FileStream(parentOutputHandle,FileAccess.Read, 4096, false),enc, true, 4096);
                StreamReader stdError = new StreamReader(new FileStream(parentErrorHandle, FileAccess.Read, 4096, false),enc, true,4096);

                // Sets the non-public standardOutput and standardError fields of the runtime's
                // Process class, which back its StandardOutput and StandardError properties. This
                // depends on those exact names; InvokeMember throws if they are absent.
                typeof(Process)
                    .InvokeMember("standardOutput",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetField, null, this,
                        new Object[] {stdOutput},
                        CultureInfo.InvariantCulture);

                typeof(Process)
                    .InvokeMember("standardError",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetField, null, this,
                        new Object[] {stdError},
                        CultureInfo.InvariantCulture);

                // The runtime's internal ProcessManager.OpenProcess opens a new handle to the
                // child with the listed rights. It is separate from the creation handle closed
                // below.
                object safeProcessHandle =
                    typeof (Process).Assembly.GetType("System.Diagnostics.ProcessManager")
                        .InvokeMember(
                            "OpenProcess",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                            null,
                            this,
                            new Object[] {processInformation.dwProcessId, 0x100401 /* SYNCHRONIZE | PROCESS_QUERY_INFORMATION | PROCESS_TERMINATE */, false},
                            CultureInfo.InvariantCulture);

                // SetProcessHandle and SetProcessId make the base object treat the child as its
                // own process.
                typeof(Process)
                    .InvokeMember("SetProcessHandle",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, this,
                        new Object[] {safeProcessHandle},
                        CultureInfo.InvariantCulture);

                typeof(Process)
                    .InvokeMember("SetProcessId",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, this,
                        new Object[] {processInformation.dwProcessId});

                // close the thread handle, and the process handle from creation (the one set above was opened for this object)
                if (childThread != null)
                {
                    childThread.Close();
                }
                NativeMethods.CloseHandle(processInformation.hProcess);
            
            }
            finally
            {
                // Runs on every path. When LogonUser fails, userToken keeps its zero value and
                // that value is passed here as well.
                NativeMethods.CloseHandle(userToken);

                if (linkedToken != null)
                {
                    linkedToken.Close();
                }

                if (environmentBlockHandle.HasValue)
                {
                    environmentBlockHandle.Value.Free();
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the command line: the trimmed FileName in double quotes (unless it already starts
        /// and ends with one), then a space and Arguments when non-empty. For example, FileName
        /// C:\Tools\app.exe with Arguments -v gives "C:\Tools\app.exe" -v.
        /// </summary>
        private String GetCommandLine()
        {   
            StringBuilder commandLine = new StringBuilder();
            string file = StartInfo.FileName.Trim();
            string args = StartInfo.Arguments;

            bool quotedAlready = file.StartsWith("\"", StringComparison.Ordinal) && file.EndsWith("\"", StringComparison.Ordinal);

            if (!quotedAlready)
            {
                commandLine.Append("\"");
            }
            commandLine.Append(file);

            if (!quotedAlready)
            {
                commandLine.Append("\"");
            }

            if ( !(args == null) && (args.Length > 0))
            {
                commandLine.Append(" ");
                commandLine.Append(args);
            }

            return commandLine.ToString();
        }

        private String GetWorkingDirectory()
        {
            // An empty WorkingDirectory becomes null, so the child starts in the agent's current
            // directory.
            return this.StartInfo.WorkingDirectory != string.Empty ? this.StartInfo.WorkingDirectory : null;
        }

        /// <summary>
        /// Creates an anonymous pipe with both ends inheritable. It then duplicates the agent's end
        /// as a non-inheritable handle and closes the inheritable original, so only the child's end
        /// passes on when CreateProcessAsUser inherits handles. parentInputs true gives the child
        /// the read end, as for stdin; false gives it the write end.
        /// </summary>
        private void CreatePipe(out SafeFileHandle parentHandle, out SafeFileHandle childHandle, bool parentInputs)
        {
            SecurityAttributes securityAttributesParent = new SecurityAttributes { bInheritHandle = true, nLength = 0 };
            SafeFileHandle tmpHandle = null;
            try
            {
                if (parentInputs)
                {
                    CreatePipeWithSecurityAttributes(out childHandle, out tmpHandle, securityAttributesParent, 0);
                }
                else
                {
                    CreatePipeWithSecurityAttributes(out tmpHandle, out childHandle, securityAttributesParent, 0);

                }
                if (!NativeMethods.DuplicateHandle(
                                        new HandleRef(this, NativeMethods.GetCurrentProcess()),tmpHandle, 
                                        new HandleRef(this, NativeMethods.GetCurrentProcess()),out parentHandle, 
                                        0, false, NativeMethods.DUPLICATE_SAME_ACCESS))
                {
                    throw new Win32Exception();
                }
            }
            finally 
            {
                // The temporary inheritable handle is closed whether or not duplication succeeded.
                if (tmpHandle != null && !tmpHandle.IsInvalid)
                {
                    tmpHandle.Close();
                }
            }
        }

        /// <summary>
        /// nSize 0 requests the default pipe buffer size. A false return or an invalid end throws a
        /// Win32Exception carrying the last error.
        /// </summary>
        private static void CreatePipeWithSecurityAttributes(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, SecurityAttributes lpPipeAttributes, int nSize)
        {   
            bool ret = NativeMethods.CreatePipe(out hReadPipe, out hWritePipe, lpPipeAttributes, nSize);
            if (!ret || hReadPipe.IsInvalid || hWritePipe.IsInvalid)
            {
                throw new Win32Exception();
            }

        }
        /// <summary>
        /// IAltProcess entry point; gives the same result as StartAsUser.
        /// </summary>
        public bool StartProcess(bool elevatePrivileges)
        {
            return StartAsUser(elevatePrivileges);
        }
    }
}
