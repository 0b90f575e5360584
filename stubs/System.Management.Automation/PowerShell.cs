/*
 * Stand-in for Windows PowerShell's hosting API (System.Management.Automation and
 * Microsoft.PowerShell), which is neither served for net48 nor runnable under Mono. It holds only
 * what SolviFen's Program.Main calls, and does the work by handing the script to a real
 * PowerShell: pwsh from the dotnet tool "PowerShell" (~/.dotnet/tools/pwsh, else pwsh on PATH).
 * Invoke blocks until the script ends; each line the script writes to its error stream becomes
 * an ErrorRecord.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Threading;
using Microsoft.PowerShell;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy
    {
        Bypass
    }
}

namespace System.Management.Automation
{
    public enum PSThreadOptions
    {
        UseCurrentThread
    }

    public sealed class ErrorRecord
    {
        private readonly string text;

        internal ErrorRecord(string line)
        {
            text = line;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public sealed class PSDataStreams
    {
        public readonly Collection<ErrorRecord> Error = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private string command;

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; private set; }
        public bool HadErrors { get; private set; }

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string path)
        {
            command = path;
            return this;
        }

        /// <summary>
        /// Runs the script in pwsh on the calling thread and returns its output lines; NO_COLOR
        /// keeps terminal colour codes out of the error text.
        /// </summary>
        public Collection<string> Invoke()
        {
            string pwsh = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
            ProcessStartInfo info = new ProcessStartInfo(File.Exists(pwsh) ? pwsh : "pwsh",
                "-NoProfile -NonInteractive -ExecutionPolicy " + Runspace.State.ExecutionPolicy +
                " -File \"" + command + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["NO_COLOR"] = "1";
            Collection<string> output = new Collection<string>();
            using (Process process = Process.Start(info))
            {
                // Reads the error stream on another thread, so neither pipe can fill and stall pwsh.
                Thread errors = new Thread(delegate() {
                    string line;
                    while ((line = process.StandardError.ReadLine()) != null)
                        if (line.Length > 0) Streams.Error.Add(new ErrorRecord(line));
                });
                errors.Start();
                string text;
                while ((text = process.StandardOutput.ReadLine()) != null)
                    output.Add(text);
                errors.Join();
                process.WaitForExit();
                HadErrors = Streams.Error.Count > 0 || process.ExitCode != 0;
            }
            return output;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public sealed class InitialSessionState
    {
        public ExecutionPolicy ExecutionPolicy { get; set; }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState state)
        {
            return new Runspace(state);
        }
    }

    /// <summary>
    /// Carries the session state to pwsh; the script always runs in its own process, so the
    /// apartment and thread options only record what the caller asked for.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        internal readonly InitialSessionState State;

        internal Runspace(InitialSessionState state)
        {
            State = state;
        }

        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }

        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }
}
