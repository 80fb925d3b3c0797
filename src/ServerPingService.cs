/*
 * Measures a server's latency by timing a TCP connect to its ping host and port, returning
 * milliseconds, or 0 when there is no host or the connect fails or exceeds 2.5 seconds.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TelriVex.Windows
{
    internal static class ServerPingService
    {
        private const int TimeoutMilliseconds = 2500;

        public static async Task<int> MeasureAsync(ServerProfile server)
        {
            string host = server == null ? string.Empty : server.PingHost();
            if (string.IsNullOrWhiteSpace(host)) return 0;
            using (var client = new TcpClient())
            {
                var stopwatch = Stopwatch.StartNew();
                Task connect;
                try { connect = client.ConnectAsync(host, server.PingPort()); }
                catch { return 0; }
                var completed = await Task.WhenAny(connect, Task.Delay(TimeoutMilliseconds)).ConfigureAwait(false);
                // When the delay finishes first, the pending connect is abandoned and the client
                // is disposed on return.
                if (!ReferenceEquals(completed, connect)) return 0;
                // Clamping to at least 1 keeps a sub-millisecond success distinct from the failure
                // value 0.
                try { await connect.ConfigureAwait(false); stopwatch.Stop(); return (int)Math.Max(1, Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds)); }
                catch { return 0; }
            }
        }
    }
}
