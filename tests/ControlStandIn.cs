/*
 * Runs the built control server as a child dotnet process for one test and kills it on Dispose;
 * the constructor returns only once the server reports it has started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Almerio.Tests {
    // Starts the control stand-in (stubs/control) on the given addresses and stops it again.
    internal sealed class ControlStandIn : IDisposable {
        internal const string BothOrigins = "https://127.0.0.2:443;https://127.0.0.3:443";
        /// <summary>
        /// Found by walking up from the test binaries to the folder holding Almerio.csproj.
        /// </summary>
        internal static readonly string Root = FindRoot();
        private readonly Process process;

        internal ControlStandIn(string urls = BothOrigins, int accessSeconds = 900) {
            var started = new ManualResetEventSlim();
            process = new Process { StartInfo = new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(Root, "stubs/control/bin/ControlStub.dll") + "\" --urls \"" + urls + "\" --AccessSeconds " + accessSeconds) {
                UseShellExecute = false, RedirectStandardOutput = true
            } };
            // Readiness is the host's startup line on standard output; e.Data is null when the
            // stream closes.
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("Application started")) started.Set(); };
            process.Start();
            process.BeginOutputReadLine();
            // Dispose runs before throwing because the caller never receives an object to dispose.
            if (!started.Wait(30000)) {
                Dispose();
                throw new IOException("The control stand-in did not start.");
            }
        }

        private static string FindRoot() {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Almerio.csproj"))) root = Path.GetDirectoryName(root);
            return root;
        }

        internal static string NewFolder() {
            return Path.Combine(Path.GetTempPath(), "almerio-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose() {
            // Waiting after Kill frees the listening addresses before the next test binds them.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
