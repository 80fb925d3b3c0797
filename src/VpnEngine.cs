/*
 * Client side of a named-pipe protocol that sends start, stop and status commands to a separate
 * process and mirrors what it reports back. StartAsync, StopAsync and RefreshTrafficStats each
 * hand one request to Send, which opens a fresh pipe connection, writes one JSON line and reads
 * one JSON line back. Apply then copies the response into the engine's properties and raises
 * StateChanged when the state differs. Pipe failures move the engine to Error through
 * SetCommunicationError before an exception is rethrown. VpnServiceProtocol holds the pipe name
 * and JSON handling, and Snapshot builds a response from a PrivilegedVpnEngine, converting
 * ConnectedAt to UTC ticks, the inverse of Apply.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelriVex.Windows
{
    /// <summary>
    /// Properties change only in the constructor, Apply, ChangeState and SetCommunicationError;
    /// StateChanged can fire on a thread-pool thread because the awaits use ConfigureAwait(false)
    /// and refreshes run inside Task.Run.
    /// </summary>
    internal sealed class VpnEngine : IDisposable
    {
        /// <summary>
        /// Set when the preview environment variable holds any non-whitespace text; status
        /// refreshes and the stop on Dispose are then skipped, while StartAsync and StopAsync still
        /// contact the service.
        /// </summary>
        private readonly bool _previewMode;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked so at most one status request is in flight;
        /// a refresh requested while one runs is dropped, not queued.
        /// </summary>
        private int _refreshInProgress;
        private bool _disposed;

        public VpnState State { get; private set; }
        public string LastError { get; private set; }
        public DateTime ConnectedAt { get; private set; }
        public string ActiveServerId { get; private set; }
        public double DownloadBytesPerSecond { get; private set; }
        public double UploadBytesPerSecond { get; private set; }
        public long SessionDownloadBytes { get; private set; }
        public long SessionUploadBytes { get; private set; }
        public long TotalDownloadBytes { get; private set; }
        public long TotalUploadBytes { get; private set; }

        public event EventHandler StateChanged;

        public VpnEngine()
        {
            State = VpnState.Disconnected;
            LastError = string.Empty;
            ActiveServerId = string.Empty;
            _previewMode = !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("TELRIVEX_PREVIEW_SCREEN"));
        }

        public async Task StartAsync(ServerProfile server)
        {
            // A null server or blank ProfileLink fails before any state change, so StateChanged is
            // not raised.
            if (server == null || string.IsNullOrWhiteSpace(server.ProfileLink)) throw new InvalidOperationException("Сервер не настроен.");
            // Connecting is raised locally first, before the pipe round trip; the service's reply
            // then overwrites it through Apply.
            ChangeState(VpnState.Connecting);
            VpnServiceResponse response;
            // Send blocks on pipe I/O, so it runs on the pool; the 45000 ms value bounds only the
            // pipe Connect, not the wait for the reply line.
            try { response = await Task.Run<VpnServiceResponse>(delegate { return Send(new VpnServiceRequest { Command = "start", Server = server }, 45000); }).ConfigureAwait(false); }
            catch (Exception exception) { SetCommunicationError(exception); throw new InvalidOperationException(ServiceUnavailableMessage(), exception); }
            // Apply runs even when Success is false so the reported state and error are mirrored
            // before throwing; a blank Error falls back to the generic message through First.
            Apply(response);
            if (!response.Success) throw new InvalidOperationException(First(response.Error, "Не удалось подключить VPN."));
        }

        /// <summary>
        /// No local Disconnecting state is set here; State changes only when the reply is applied
        /// or communication fails.
        /// </summary>
        public async Task StopAsync()
        {
            VpnServiceResponse response;
            try { response = await Task.Run<VpnServiceResponse>(delegate { return Send(new VpnServiceRequest { Command = "stop" }, 15000); }).ConfigureAwait(false); }
            catch (Exception exception) { SetCommunicationError(exception); throw new InvalidOperationException(ServiceUnavailableMessage(), exception); }
            Apply(response);
            if (!response.Success) throw new InvalidOperationException(First(response.Error, "Не удалось отключить VPN."));
        }

        /// <summary>
        /// Returns at once and results arrive later through Apply; any exception is swallowed,
        /// leaving the previous values, and the flag is cleared in finally so the next call can
        /// run.
        /// </summary>
        public void RefreshTrafficStats()
        {
            // CompareExchange is checked last so the flag is claimed only when the refresh will
            // actually start.
            if (_previewMode || _disposed || Interlocked.CompareExchange(ref _refreshInProgress, 1, 0) != 0) return;
            Task.Run(delegate
            {
                try
                {
                    VpnServiceResponse response = Send(new VpnServiceRequest { Command = "status" }, 1200);
                    Apply(response);
                }
                catch { }
                finally { Interlocked.Exchange(ref _refreshInProgress, 0); }
            });
        }

        /// <summary>
        /// Each call uses a new connection for exactly one request line and one reply line, closed
        /// when the using block ends.
        /// </summary>
        private static VpnServiceResponse Send(VpnServiceRequest request, int timeoutMilliseconds)
        {
            using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", VpnServiceProtocol.PipeName, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.None))
            {
                // Throws a TimeoutException if no server pipe accepts within the timeout; callers
                // turn that into the unavailable message or ignore it.
                pipe.Connect(timeoutMilliseconds);
                pipe.ReadMode = System.IO.Pipes.PipeTransmissionMode.Byte;
                // leaveOpen is true so disposing the writer does not close the pipe before the
                // reader is done; UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
                using (var writer = new System.IO.StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, true))
                using (var reader = new System.IO.StreamReader(pipe, System.Text.Encoding.UTF8, true, 4096, true))
                {
                    // Without AutoFlush the request could sit in the buffer while ReadLine waits
                    // for a reply that never comes.
                    writer.AutoFlush = true;
                    writer.WriteLine(VpnServiceProtocol.Serialize(request));
                    // ReadLine returns null if the server closes without replying, and Deserialize
                    // then throws for the blank input.
                    string line = reader.ReadLine();
                    VpnServiceResponse response = VpnServiceProtocol.Deserialize<VpnServiceResponse>(line);
                    // Covers a line that parses to null, such as the JSON literal null.
                    if (response == null) throw new System.IO.IOException("Служба TelriVex вернула пустой ответ.");
                    return response;
                }
            }
        }

        /// <summary>
        /// Every mirrored field is overwritten, so a response with zero counters resets them.
        /// </summary>
        private void Apply(VpnServiceResponse response)
        {
            if (response == null) return;
            VpnState previous = State;
            // An out-of-range integer, for example 7, maps to Error rather than an undefined enum
            // value.
            State = Enum.IsDefined(typeof(VpnState), response.State) ? (VpnState)response.State : VpnState.Error;
            LastError = response.Error ?? string.Empty;
            ActiveServerId = response.ActiveServerId ?? string.Empty;
            // Zero or negative ticks mean not connected and give DateTime.MinValue; otherwise UTC
            // ticks become local time.
            ConnectedAt = response.ConnectedAtUtcTicks <= 0 ? DateTime.MinValue : new DateTime(response.ConnectedAtUtcTicks, DateTimeKind.Utc).ToLocalTime();
            DownloadBytesPerSecond = response.DownloadBytesPerSecond;
            UploadBytesPerSecond = response.UploadBytesPerSecond;
            SessionDownloadBytes = response.SessionDownloadBytes;
            SessionUploadBytes = response.SessionUploadBytes;
            TotalDownloadBytes = response.TotalDownloadBytes;
            TotalUploadBytes = response.TotalUploadBytes;
            // Fires only on an actual transition, so repeated polls reporting the same state raise
            // nothing.
            if (previous != State) RaiseStateChanged();
        }

        private void SetCommunicationError(Exception error)
        {
            // The exception's own message goes only to the log; LastError gets the fixed
            // unavailable text.
            LastError = ServiceUnavailableMessage();
            LogStore.Write("Ошибка связи со службой VPN: " + error.Message);
            ChangeState(VpnState.Error);
        }

        private void ChangeState(VpnState value)
        {
            if (State == value) return;
            State = value;
            RaiseStateChanged();
        }

        private void RaiseStateChanged()
        {
            // Copied to a local so a handler removed between the check and the call cannot cause a
            // NullReferenceException.
            EventHandler handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private static string ServiceUnavailableMessage() { return "Служба TelriVex недоступна. Перезапустите компьютер или переустановите приложение."; }
        private static string First(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value; }

        public void Dispose()
        {
            // Repeat calls are no-ops; the stop reply below is not applied, so State is left
            // unchanged.
            if (_disposed) return;
            _disposed = true;
            if (_previewMode) return;
            try { Send(new VpnServiceRequest { Command = "stop" }, 5000); }
            catch { }
        }
    }

    /// <summary>
    /// Serialized as one JSON line; Command is start, stop or status here, with Server set only for
    /// start.
    /// </summary>
    internal sealed class VpnServiceRequest
    {
        public string Command { get; set; }
        public ServerProfile Server { get; set; }
    }

    internal sealed class VpnServiceResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Carries a VpnState as an int, checked against the enum in Apply.
        /// </summary>
        public int State { get; set; }
        public long ConnectedAtUtcTicks { get; set; }
        public string ActiveServerId { get; set; }
        public double DownloadBytesPerSecond { get; set; }
        public double UploadBytesPerSecond { get; set; }
        public long SessionDownloadBytes { get; set; }
        public long SessionUploadBytes { get; set; }
        public long TotalDownloadBytes { get; set; }
        public long TotalUploadBytes { get; set; }
    }

    internal static class VpnServiceProtocol
    {
        public const string PipeName = "TelriVex.Vpn.Service.v1";
        /// <summary>
        /// 256 * 1024 = 262144 characters; Deserialize rejects longer or blank lines before
        /// parsing.
        /// </summary>
        public const int MaximumMessageLength = 256 * 1024;

        public static string Serialize(object value)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumMessageLength) throw new InvalidOperationException("Некорректная команда службы TelriVex.");
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(value);
        }

        public static VpnServiceResponse Snapshot(PrivilegedVpnEngine engine, bool success, string error)
        {
            // DateTime.MinValue becomes 0 ticks; any other value is converted to UTC first.
            DateTime connectedAt = engine.ConnectedAt;
            return new VpnServiceResponse
            {
                Success = success,
                Error = error ?? string.Empty,
                State = (int)engine.State,
                ConnectedAtUtcTicks = connectedAt == DateTime.MinValue ? 0 : connectedAt.ToUniversalTime().Ticks,
                ActiveServerId = engine.ActiveServerId ?? string.Empty,
                DownloadBytesPerSecond = engine.DownloadBytesPerSecond,
                UploadBytesPerSecond = engine.UploadBytesPerSecond,
                SessionDownloadBytes = engine.SessionDownloadBytes,
                SessionUploadBytes = engine.SessionUploadBytes,
                TotalDownloadBytes = engine.TotalDownloadBytes,
                TotalUploadBytes = engine.TotalUploadBytes
            };
        }
    }
}
