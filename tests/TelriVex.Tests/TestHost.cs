/*
 * Sets up a shared environment for the integration tests and runs the built programs as child
 * processes whose output the tests can wait on. A module initializer creates a temporary data
 * directory for this run and publishes it in TELRIVEX_DATA_DIR, and the whole assembly runs its
 * tests one at a time. ChildProcess starts an executable from the test output directory, going
 * through mono on Mono. It collects the executable's standard output lines and does not return
 * from its constructor until a ready line appears. Tests then read values from later lines with
 * WaitLine, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this attribute lets [ModuleInitializer] be used on a target framework that does
    /// not define it, because the compiler recognises it by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace TelriVex.Tests
{
    internal static class TestHost
    {
        /// <summary>
        /// The GUID in "N" form keeps each test run's directory apart from earlier runs under the
        /// temp path.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "telrivex-tests-" + Guid.NewGuid().ToString("N"));

        // AppPaths reads TELRIVEX_DATA_DIR once, so it is set before any test touches it.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(DataDirectory);
            Environment.SetEnvironmentVariable("TELRIVEX_DATA_DIR", DataDirectory);
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port; because the listener stops at
            // once, the port is only likely, not certain, to still be free when a caller binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>Runs one of the built programs beside the tests and keeps what it prints.</summary>
    public sealed class ChildProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public ChildProcess(string exe, string arguments, string readyPrefix)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            // On Mono the exe is passed as an argument to "mono", with its path in quotes so that
            // spaces in it survive.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _process = new Process
            {
                StartInfo = new ProcessStartInfo(mono ? "mono" : path, (mono ? "\"" + path + "\" " : "") + arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            // Only stdout lines are kept, under a lock because this handler runs on another thread
            // than WaitLine; a null Data marks the end of the stream.
            _process.OutputDataReceived += (sender, args) => { if (args.Data != null) lock (_lines) _lines.Add(args.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            // Stderr is read but discarded, so its pipe is drained.
            _process.BeginErrorReadLine();
            // Throws TimeoutException if the ready prefix never appears.
            WaitLine(readyPrefix);
        }

        /// <summary>Returns the rest of the first printed line that starts with the prefix.</summary>
        public string WaitLine(string prefix)
        {
            // 300 polls of 50 ms give about 15 seconds; the search always starts from the first
            // line, so repeated calls with one prefix return the same earliest match.
            for (int i = 0; i < 300; i++)
            {
                lock (_lines)
                {
                    string line = _lines.FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal));
                    if (line != null) return line.Substring(prefix.Length);
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no line starting with " + prefix);
        }

        public void Dispose()
        {
            // InvalidOperationException is swallowed, so Dispose can still release the Process
            // object.
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
