/*
 * The privileged side of the VPN, run by the TelriVex service. It holds one sing-box process at a
 * time: Start builds its config with SingBoxConfigFactory on a free loopback port and a random
 * clash_api secret, writes it to the data folder and starts sing-box (TELRIVEX_SINGBOX_PATH, or
 * sing-box.exe beside the program). SingBoxTrafficMonitor then reads the traffic on that port.
 * A refused link, a process that cannot start or one that exits leaves State at Error with the
 * reason in LastError. VpnServiceProtocol.Snapshot reads the properties below.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TelriVex.Windows
{
    /// <summary>
    /// Holds at most one sing-box process at a time. Callers run StartAsync, then call Refresh
    /// periodically while connected, and finish with Stop or Dispose.
    /// </summary>
    internal sealed class PrivilegedVpnEngine : IDisposable
    {
        /// <summary>
        /// StartAsync checks the port every 100 ms, so this allows roughly 150 checks before it
        /// kills the process and reports a timeout.
        /// </summary>
        private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(15);
        private readonly string _singBoxPath;
        private Process _process;
        private SingBoxTrafficMonitor _monitor;
        /// <summary>
        /// Holds the last non-blank stderr line from sing-box. The error-read callback writes it on
        /// another thread, and ExitReason reads it.
        /// </summary>
        private string _processError = string.Empty;
        /// <summary>
        /// Holds bytes from earlier sessions of this engine. Stop adds the session counters here
        /// before zeroing them, so totals carry over across reconnects.
        /// </summary>
        private long _previousDownloadBytes;
        private long _previousUploadBytes;

        public VpnState State { get; private set; }
        public string LastError { get; private set; }
        public DateTime ConnectedAt { get; private set; }
        public string ActiveServerId { get; private set; }
        public double DownloadBytesPerSecond { get; private set; }
        public double UploadBytesPerSecond { get; private set; }
        public long SessionDownloadBytes { get; private set; }
        public long SessionUploadBytes { get; private set; }
        /// <summary>
        /// For example, 3 MB from earlier sessions plus 2 MB in the current one reports 5 MB.
        /// </summary>
        public long TotalDownloadBytes { get { return _previousDownloadBytes + SessionDownloadBytes; } }
        public long TotalUploadBytes { get { return _previousUploadBytes + SessionUploadBytes; } }

        public PrivilegedVpnEngine()
        {
            // A non-blank variable takes precedence. GetFullPath resolves a relative value against
            // the current directory, not the program folder.
            string configured = Environment.GetEnvironmentVariable("TELRIVEX_SINGBOX_PATH");
            _singBoxPath = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe")
                : Path.GetFullPath(configured);
            State = VpnState.Disconnected;
            LastError = string.Empty;
            ActiveServerId = string.Empty;
            ConnectedAt = DateTime.MinValue;
        }

        public async Task<bool> StartAsync(ServerProfile server)
        {
            // Stopping first ensures an earlier process and monitor never keep running beside the
            // new one. It also adds the earlier session's bytes to the totals.
            Stop();
            if (server == null || string.IsNullOrWhiteSpace(server.ProfileLink)) return Fail("Сервер не настроен.");
            State = VpnState.Connecting;
            // The same port and secret go into the config and later into the monitor. Both must
            // match what sing-box actually listens on.
            int port = FreeLoopbackPort();
            string secret = RandomSecret();
            string config;
            try
            {
                config = await new SingBoxConfigFactory().BuildConfigAsync(server.ProfileLink, port, secret).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                return Fail(error.Message);
            }
            // The config file has a fixed path, so each start overwrites the previous one.
            string configPath = Path.Combine(AppPaths.DataDirectory, "service", "sing-box.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(configPath, config, new UTF8Encoding(false));
            Process process;
            try
            {
                var info = new ProcessStartInfo(_singBoxPath, "run -c \"" + configPath + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                _processError = string.Empty;
                process = new Process { StartInfo = info };
                // Only the latest non-blank line is kept. The events arrive only after
                // BeginErrorReadLine is called on the started process.
                process.ErrorDataReceived += (sender, args) => { if (!string.IsNullOrWhiteSpace(args.Data)) _processError = args.Data; };
                process.Start();
                process.BeginErrorReadLine();
            }
            catch (Exception error)
            {
                return Fail("Не удалось запустить sing-box: " + error.Message);
            }
            // sing-box is ready once its clash_api port accepts connections.
            DateTime deadline = DateTime.UtcNow + StartupTimeout;
            // The loop ends when the process exits or the port accepts a connection. The deadline
            // is checked only while neither has happened yet.
            while (!process.HasExited && !PortOpen(port))
            {
                if (DateTime.UtcNow > deadline)
                {
                    KillQuietly(process);
                    return Fail("sing-box не запустился вовремя.");
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            if (process.HasExited) return Fail(ExitReason(process));
            // Only a process that reached a listening port is stored. Refresh and Stop act only on
            // the stored process.
            _process = process;
            _monitor = new SingBoxTrafficMonitor(port, secret);
            _monitor.Start();
            State = VpnState.Connected;
            LastError = string.Empty;
            ConnectedAt = DateTime.UtcNow;
            // A null Id becomes an empty string.
            ActiveServerId = server.Id ?? string.Empty;
            return true;
        }

        public void Refresh()
        {
            // Does nothing unless the engine is connected.
            if (State != VpnState.Connected || _process == null) return;
            if (_process.HasExited)
            {
                // The reason is read before Stop, because Stop disposes the process and clears
                // LastError. Fail then replaces the Disconnected state that Stop sets with Error.
                string reason = ExitReason(_process);
                Stop();
                Fail(reason);
                return;
            }
            // Rates and session byte counts are copied straight from the monitor's snapshot taken
            // at the current UTC time.
            SingBoxTrafficSnapshot snapshot = _monitor.GetSnapshot(DateTime.UtcNow);
            DownloadBytesPerSecond = snapshot.DownloadBytesPerSecond;
            UploadBytesPerSecond = snapshot.UploadBytesPerSecond;
            SessionDownloadBytes = snapshot.SessionDownloadBytes;
            SessionUploadBytes = snapshot.SessionUploadBytes;
        }

        public void Stop()
        {
            // When nothing is running, this only resets the fields and adds zero to the totals, so
            // repeated calls change nothing further.
            if (_monitor != null) _monitor.Dispose();
            _monitor = null;
            if (_process != null) KillQuietly(_process);
            _process = null;
            // Session counts are folded into the totals before they are reset to zero.
            _previousDownloadBytes += SessionDownloadBytes;
            _previousUploadBytes += SessionUploadBytes;
            SessionDownloadBytes = 0;
            SessionUploadBytes = 0;
            DownloadBytesPerSecond = 0;
            UploadBytesPerSecond = 0;
            State = VpnState.Disconnected;
            LastError = string.Empty;
            ActiveServerId = string.Empty;
            ConnectedAt = DateTime.MinValue;
        }

        /// <summary>
        /// It always returns false, so callers can write return Fail(...) directly.
        /// </summary>
        private bool Fail(string reason)
        {
            State = VpnState.Error;
            LastError = reason;
            LogStore.Write("VPN: " + reason);
            return false;
        }

        private string ExitReason(Process process)
        {
            // WaitForExit without a timeout makes ExitCode readable. It also waits for the
            // redirected stderr reader to finish delivering lines, so _processError is current.
            process.WaitForExit();
            // For example, this gives "...кодом 1: <last stderr line>", or "...кодом 1." when
            // sing-box wrote nothing.
            return "sing-box завершился с кодом " + process.ExitCode + (string.IsNullOrWhiteSpace(_processError) ? "." : ": " + _processError);
        }

        /// <summary>
        /// Kills the process if it is still running and waits up to 3 seconds. An
        /// InvalidOperationException, such as for a process that has already gone, is ignored.
        /// Disposal then follows.
        /// </summary>
        private static void KillQuietly(Process process)
        {
            try
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(3000);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }

        private static int FreeLoopbackPort()
        {
            // Port 0 lets the operating system choose an unused port. The listener is stopped at
            // once, and only the number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A completed TCP connect counts as open. A SocketException, such as a refused connection,
        /// gives false.
        /// </summary>
        private static bool PortOpen(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Produces 16 random bytes as 32 lowercase hex characters.
        /// </summary>
        private static string RandomSecret()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
