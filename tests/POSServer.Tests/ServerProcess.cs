/*
 * Launches the built POSServer.dll with dotnet in a per-instance folder, after writing a
 * config/server.json with two free ports, and passes --config and --logs to it. Start waits until
 * GET /api/test answers 200 and keeps collecting stdout and stderr into Output, while Run runs a
 * one-shot mode to its end. Request, Get, Post and PostOk send JSON and parse the replies. Stop
 * kills the process tree, and Dispose also deletes the folder, so a folder shared by two instances
 * is gone once the first of them is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace POSServer.Tests
{
    /// <summary>
    /// The built server started as a user starts it: in its own folder with config/server.json on
    /// free ports and --config/--logs switches.
    /// </summary>
    public class ServerProcess : IDisposable
    {
        private Process process;
        /// <summary>
        /// Filled by the process's output events, which run on other threads; that is why every
        /// reader and writer takes the lock.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public string Folder { get; }
        public string ConfigFolder => Path.Combine(Folder, "config");
        /// <summary>
        /// Both ports are picked when the object is created, before the constructor body writes
        /// them into server.json, so every instance gets new ones even when it reuses a folder.
        /// </summary>
        public int Port { get; } = FreePort();
        public int TcpPort { get; } = FreePort();
        public HttpClient Http { get; }
        /// <summary>
        /// Variables given to this server's process only (the stand-ins' decline settings).
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
        public string Output { get { lock (output) return output.ToString(); } }

        public ServerProcess(string folder = null)
        {
            // Without a folder a new temp directory is made. With a folder the existing contents
            // are kept, but config/server.json is overwritten with this instance's ports.
            Folder = folder ?? Directory.CreateTempSubdirectory("posserver").FullName;
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "server.json"),
                $"{{\"port\": {Port}, \"TcpSocketPort\": {TcpPort}, \"limitDaysLogs\": 7, \"client\": \"tests\"}}");
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(200) };
        }

        public static string ServerDll
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // The test binary's grandparent folder name is taken as the build configuration.
                // For example, bin/Release/net10.0/ gives Release, so the server of the same
                // configuration is run.
                var configuration = dir.Parent?.Name ?? "Debug";
                // Walks up from the test binary to the first ancestor that contains src/POSServer.
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "src", "POSServer")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "src", "POSServer", "bin", configuration, "net10.0", "POSServer.dll");
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private ProcessStartInfo StartInfo(string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { ServerDll, "--config", ConfigFolder, "--logs", Path.Combine(Folder, "logs") })
                info.ArgumentList.Add(arg);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            foreach (var variable in EnvironmentVariables)
                info.Environment[variable.Key] = variable.Value;
            return info;
        }

        /// <summary>
        /// Starts the server and waits until it answers.
        /// </summary>
        public ServerProcess Start(params string[] args)
        {
            process = Process.Start(StartInfo(args));
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls /api/test every 250 ms for up to 60 seconds. Connection failures while the
            // server is starting surface from .Result as AggregateException and are ignored. If
            // the process exits or the time runs out, the exception carries everything printed so
            // far.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline && !process.HasExited)
            {
                try
                {
                    if (Http.GetAsync("/api/test").Result.StatusCode == HttpStatusCode.OK)
                        return this;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(250);
            }
            throw new InvalidOperationException("Server did not start:\n" + Output);
        }

        /// <summary>
        /// Runs the server to its end and returns its exit code; the output is in Output.
        /// </summary>
        public int Run(params string[] args)
        {
            using (var run = Process.Start(StartInfo(args)))
            {
                // Both streams are read at the same time, so the process cannot stall on a full
                // pipe while the other one is read. After 120 seconds the process tree is killed.
                var text = run.StandardOutput.ReadToEndAsync();
                var error = run.StandardError.ReadToEndAsync();
                if (!run.WaitForExit(120000))
                    run.Kill(true);
                lock (output)
                    output.Append(text.Result).Append(error.Result);
                return run.ExitCode;
            }
        }

        /// <summary>
        /// Sends a request (a JSON body when json is given) and parses the JSON reply; a reply
        /// that is a JSON string holding JSON is parsed once more.
        /// </summary>
        public (HttpStatusCode status, JToken body) Request(HttpMethod method, string url, string json = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // An empty reply gives a null body; any other reply has to be JSON, or JToken.Parse
            // throws.
            var body = string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
            // Some endpoints return a JSON string whose content is an object. For example, the
            // reply "{\"a\":1}" becomes the object {"a":1}. Only strings that start with { are
            // parsed again, so plain text such as the /api/test reply stays a string.
            if (body?.Type == JTokenType.String && ((string)body).StartsWith("{"))
                body = JToken.Parse((string)body);
            return (response.StatusCode, body);
        }

        public (HttpStatusCode status, JToken body) Get(string url) => Request(HttpMethod.Get, url);

        public (HttpStatusCode status, JToken body) Post(string url, string json = null) => Request(HttpMethod.Post, url, json);

        /// <summary>
        /// Posts and asserts a 200 reply with success true; returns its result.
        /// </summary>
        public JToken PostOk(string url, string json = null)
        {
            // A missing body is sent as {}. The assertion message includes the url, status and
            // body, so a failure shows what came back.
            var (status, body) = Post(url, json ?? "{}");
            Xunit.Assert.True(status == HttpStatusCode.OK && (bool)body["success"], $"{url}: {status} {body}");
            return body["result"];
        }

        public void Stop()
        {
            if (process != null && !process.HasExited)
            {
                // Kill(true) ends the whole process tree. WaitForExit makes the caller wait until
                // it is gone, for example before restarting on the same folder.
                process.Kill(true);
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Stops the server and removes its folder.
        /// </summary>
        public void Dispose()
        {
            Stop();
            Http.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
