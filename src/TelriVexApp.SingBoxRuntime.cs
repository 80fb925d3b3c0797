using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Timer = System.Windows.Forms.Timer;

namespace TelriVex.Windows
{
    /// <summary>
    /// Plain data filled by GetSnapshot; the two rates are zero whenever IsFresh is false, while
    /// the session totals are reported either way.
    /// </summary>
    internal sealed class SingBoxTrafficSnapshot
    {
        public double DownloadBytesPerSecond { get; set; }

        public double UploadBytesPerSecond { get; set; }

        public long SessionDownloadBytes { get; set; }

        public long SessionUploadBytes { get; set; }

        public bool IsFresh { get; set; }
    }

    internal sealed class SingBoxTrafficMonitor : IDisposable
    {
        /// <summary>
        /// A sample older than this counts as stale, and GetSnapshot then reports both rates as 0.
        /// </summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(3d);
        private readonly Uri _endpoint;
        private readonly string _secret;
        /// <summary>
        /// Guards every mutable field below, because the receive loop writes them from a
        /// thread-pool thread while callers read them.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource? _cancellation;
        private Task? _receiveLoop;
        private bool _hasSample;
        private bool _disposed;
        private double _downloadBytesPerSecond;
        private double _uploadBytesPerSecond;
        private long _sessionDownloadBytes;
        private long _sessionUploadBytes;
        private DateTime _lastSampleUtc;
        private DateTime _lastLoggedErrorUtc;

        /// <summary>
        /// Nothing connects until Start. A null secret becomes empty, and an empty or whitespace
        /// secret means no Authorization header is sent.
        /// </summary>
        public SingBoxTrafficMonitor(int port, string secret)
        {
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            _endpoint = new Uri("ws://127.0.0.1:" + port + "/traffic");
            _secret = secret ?? string.Empty;
        }

        /// <summary>
        /// Calling it again, or after Dispose, does nothing, so at most one receive loop ever runs;
        /// a disposed monitor cannot be restarted.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_disposed || _receiveLoop != null)
                {
                    return;
                }

                _cancellation = new CancellationTokenSource();
                _receiveLoop = Task.Run(delegate { return ReceiveLoopAsync(_cancellation.Token); });
            }
        }

        public SingBoxTrafficSnapshot GetSnapshot(DateTime sampledAtUtc)
        {
            bool fresh;
            lock (_gate)
            {
                // Example: last sample at 12:00:00, snapshot at 12:00:02.5 gives fresh; at
                // 12:00:04 gives stale and zero rates. Before the first sample _hasSample is
                // false, so the result is never fresh.
                fresh = _hasSample && sampledAtUtc - _lastSampleUtc <= StaleAfter;
                return new SingBoxTrafficSnapshot
                {
                    DownloadBytesPerSecond = fresh ? _downloadBytesPerSecond : 0d,
                    UploadBytesPerSecond = fresh ? _uploadBytesPerSecond : 0d,
                    SessionDownloadBytes = _sessionDownloadBytes,
                    SessionUploadBytes = _sessionUploadBytes,
                    IsFresh = fresh
                };
            }
        }


        /// <summary>
        /// Returns false and leaves all state unchanged when the JSON does not parse or when either
        /// "down" or "up" is missing, non-numeric, NaN or infinite. Both values are checked before
        /// anything is written.
        /// </summary>
        internal bool ApplyTrafficMessage(string json, DateTime sampledAtUtc)
        {
            Dictionary<string, object>? values;
            try
            {
                values = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return false;
            }

            double downloadBytesPerSecond;
            double uploadBytesPerSecond;
            if (!TryNumber(values, "down", out downloadBytesPerSecond) ||
                !TryNumber(values, "up", out uploadBytesPerSecond))
            {
                return false;
            }

            // Negative rates are clamped to 0, so they never lower the session totals.
            downloadBytesPerSecond = Math.Max(0d, downloadBytesPerSecond);
            uploadBytesPerSecond = Math.Max(0d, uploadBytesPerSecond);
            lock (_gate)
            {
                _downloadBytesPerSecond = downloadBytesPerSecond;
                _uploadBytesPerSecond = uploadBytesPerSecond;
                // Each accepted message adds its rate value straight into the session total,
                // rounded; for example, down 1500.4 adds 1500. The totals stop at long.MaxValue.
                _sessionDownloadBytes = SaturatingAdd(
                    _sessionDownloadBytes,
                    downloadBytesPerSecond);
                _sessionUploadBytes = SaturatingAdd(
                    _sessionUploadBytes,
                    uploadBytesPerSecond);
                _lastSampleUtc = sampledAtUtc;
                _hasSample = true;
            }

            return true;
        }
        /// <summary>
        /// Each outer pass opens a fresh socket and reads until the server closes it or
        /// cancellation is requested. Cancellation ends the method quietly, and any other exception
        /// is logged before the delay. Messages that fail to parse are skipped, because the result
        /// of ApplyTrafficMessage is ignored.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    {
                        if (!string.IsNullOrWhiteSpace(_secret))
                        {
                            socket.Options.SetRequestHeader("Authorization", "Bearer " + _secret);
                        }

                        // Passing the token lets Dispose abort a pending connect or receive
                        // through OperationCanceledException.
                        await socket.ConnectAsync(_endpoint, cancellationToken).ConfigureAwait(false);
                        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                        {
                            string? message = await ReceiveTextAsync(socket, cancellationToken).ConfigureAwait(false);
                            // Null means the server sent a close frame. Breaking disposes the
                            // socket, and the outer loop reconnects after the delay.
                            if (message == null)
                            {
                                break;
                            }

                            ApplyTrafficMessage(message, DateTime.UtcNow);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception error)
                {
                    LogConnectionError(error);
                }

                try
                {
                    // The delay is cancellable, so Dispose does not wait for it to run out.
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads 4096-byte chunks until EndOfMessage and joins fragments in memory. Bytes from
        /// binary frames are dropped, but their end flag still finishes the message, which can then
        /// yield an empty or partial string.
        /// </summary>
        private static async Task<string?> ReceiveTextAsync(
            ClientWebSocket socket,
            CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[4096];
            using (MemoryStream stream = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer),
                        cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        stream.Write(buffer, 0, result.Count);
                    }

                    if (result.EndOfMessage)
                    {
                        // Decoding only the complete message keeps UTF-8 characters that were
                        // split across chunks intact.
                        return Encoding.UTF8.GetString(stream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// The first error is always logged, because the timestamp starts at MinValue. Later errors
        /// within 30 seconds of the last logged one are dropped. The timestamp is set under the
        /// lock, and the write happens outside it.
        /// </summary>
        private void LogConnectionError(Exception error)
        {
            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                if (_lastLoggedErrorUtc != DateTime.MinValue &&
                    now - _lastLoggedErrorUtc < TimeSpan.FromSeconds(30d))
                {
                    return;
                }

                _lastLoggedErrorUtc = now;
            }

            LogStore.Write("Ошибка получения статистики sing-box: " + error.Message);
        }

        private static bool TryNumber(
            Dictionary<string, object>? values,
            string key,
            out double result)
        {
            result = 0d;
            object? raw;
            if (values == null || !values.TryGetValue(key, out raw) || raw == null)
            {
                return false;
            }

            try
            {
                result = Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
                return !double.IsNaN(result) && !double.IsInfinity(result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores non-positive values. If value reaches the remaining headroom the result is
        /// long.MaxValue; for example, current = MaxValue - 10 and value 10 gives MaxValue.
        /// Otherwise the value is rounded with Math.Round's default to-even rule, so 2.5 becomes 2.
        /// </summary>
        private static long SaturatingAdd(long current, double value)
        {
            if (value <= 0d)
            {
                return current;
            }

            double available = long.MaxValue - current;
            if (value >= available)
            {
                return long.MaxValue;
            }

            return current + (long)Math.Round(value);
        }

        /// <summary>
        /// Takes the fields out under the lock so Start cannot run again, then cancels outside the
        /// lock. It waits up to 2 seconds for the loop, ignores any exception from it, and disposes
        /// the token source last. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource? cancellation;
            Task? receiveLoop;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                cancellation = _cancellation;
                receiveLoop = _receiveLoop;
                _cancellation = null;
                _receiveLoop = null;
            }

            if (cancellation != null)
            {
                cancellation.Cancel();
            }

            if (receiveLoop != null)
            {
                try
                {
                    receiveLoop.Wait(TimeSpan.FromSeconds(2d));
                }
                catch
                {
                }
            }

            if (cancellation != null)
            {
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Turns cumulative session byte counts, which restart at zero on a new session, into a
    /// used-bytes total that starts from the server figure. It has no locking of its own.
    /// </summary>
    internal sealed class TrafficUsageTracker
    {
        private long _lastSessionBytes;

        public long UsedBytes { get; private set; }

        public TrafficUsageTracker(long serverUsedBytes)
        {
            UsedBytes = Math.Max(0L, serverUsedBytes);
        }

        /// <summary>
        /// Sums download and upload, then adds only the growth since the last call. Example:
        /// previous 1000, now 1500, adds 500. If the sum drops, for example to 200 after 1500, the
        /// baseline resets to 0 and the full 200 is counted.
        /// </summary>
        public long ObserveSession(long downloadedBytes, long uploadedBytes)
        {
            long currentSessionBytes = SafeAdd(
                Math.Max(0L, downloadedBytes),
                Math.Max(0L, uploadedBytes));
            if (currentSessionBytes < _lastSessionBytes)
            {
                _lastSessionBytes = 0L;
            }

            long delta = currentSessionBytes - _lastSessionBytes;
            if (delta > 0L)
            {
                UsedBytes = SafeAdd(UsedBytes, delta);
            }

            _lastSessionBytes = currentSessionBytes;
            return UsedBytes;
        }

        /// <summary>
        /// Keeps the larger of the local and server totals, so this call never lowers UsedBytes.
        /// </summary>
        public void MergeServerTotal(long serverUsedBytes)
        {
            UsedBytes = Math.Max(UsedBytes, Math.Max(0L, serverUsedBytes));
        }

        /// <summary>
        /// Replaces the total even when the server value is smaller and clears the baseline. The
        /// next ObserveSession therefore adds the whole current session sum on top.
        /// </summary>
        public void ResetToServerTotal(long serverUsedBytes)
        {
            UsedBytes = Math.Max(0L, serverUsedBytes);
            _lastSessionBytes = 0L;
        }

        /// <summary>
        /// Assumes right is non-negative, which every caller here ensures, and clamps at
        /// long.MaxValue instead of wrapping.
        /// </summary>
        private static long SafeAdd(long left, long right)
        {
            return right > long.MaxValue - left ? long.MaxValue : left + right;
        }
    }
}
