/*
 * Starts a python3 script from the repository's stubs folder and collects its stdout and stderr
 * into Output. The constructor blocks until a stdout line contains "ready" in any letter case, or
 * throws after 20 seconds with what was printed. Stop and Dispose kill its process tree, so a
 * using block bounds the script's life.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace POSServer.Tests
{
    /// <summary>
    /// A stand-in program of stubs/ (python3 script) started for a test; it is ready when it
    /// prints a line with "ready". Killed on Dispose.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public string Output { get { lock (output) return output.ToString(); } }

        public static string StubsFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Walks up from the test binary to the first ancestor that holds a stubs folder.
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs");
            }
        }

        public StandIn(string script, string workingDirectory, params string[] args)
        {
            var info = new ProcessStartInfo("python3") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            // -u keeps python from buffering stdout, so the ready line arrives as soon as it is
            // printed.
            info.ArgumentList.Add("-u");
            info.ArgumentList.Add(Path.Combine(StubsFolder, script));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            process = Process.Start(info);
            var ready = new System.Threading.ManualResetEventSlim();
            process.OutputDataReceived += (s, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                // The check runs inside the output handler, so the wait below ends on the first
                // matching line. A null Data marks the end of the stream and is skipped.
                if (e.Data != null && e.Data.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0)
                    ready.Set();
            };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!ready.Wait(TimeSpan.FromSeconds(20)))
                throw new InvalidOperationException($"{script} did not start:\n{Output}");
        }

        public void Stop()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
        }

        public void Dispose() => Stop();
    }
}
