/*
 * Runs a loopback HttpListener on a free port. It answers each request with the bytes stored in
 * Files under the URL path without its leading slash, or with 404, handling one request at a time
 * on a background task until it is disposed. Static helpers give tests fresh temp folders, free
 * ports, executable shell scripts and the id of a process that has already exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CalneTo.Tests
{
    /// <summary>
    /// Stands in for the game's web server on 127.0.0.1: serves the bytes a test put under a path.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Keys have no leading slash, for example "client/Game.exe".
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public string BaseUrl { get; }

        public TestServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serving loop runs in the background, and Dispose ends it by closing the
            // listener.
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                // Once the listener is closed, GetContextAsync throws, and the loop ends quietly.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }

                byte[] body;
                lock (Files)
                {
                    // For a request to "/client/Game.exe", the lookup key is "client/Game.exe". A
                    // missing key leaves body null.
                    Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
                }

                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }

                // Closing the response sends it, with an empty body for a 404.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a port. The probe is stopped, so the caller can bind
        /// that number itself.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string NewFolder(string name = "root")
        {
            // Each call gets its own GUID-named parent folder, so callers can choose the last
            // folder name (such as "CalneTo" or "Diablo II") without clashing with other tests.
            string path = Path.Combine(Path.GetTempPath(), "calneto-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a shell script under a Windows file name and marks it executable.
        /// </summary>
        public static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waiting for chmod ensures the file is executable before the caller runs it.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public static int ExitedProcessId()
        {
            // "true" exits at once, and after WaitForExit the returned id belongs to a finished
            // process, which callers pass as a pid to wait on.
            using (Process process = Process.Start("true"))
            {
                process.WaitForExit();
                return process.Id;
            }
        }
    }
}
