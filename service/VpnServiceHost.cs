/*
 * The TelriVex VPN service. It listens on the named pipe VpnServiceProtocol.PipeName, reads one
 * JSON request line per connection (start, stop or status), lets PrivilegedVpnEngine act on it and
 * answers with one VpnServiceProtocol.Snapshot line. On Windows it runs with the rights that the
 * sing-box tun interface needs.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TelriVex.Windows
{
    internal static class VpnServiceHost
    {
        private static void Main()
        {
            using (var engine = new PrivilegedVpnEngine())
            {
                // Stops the engine when the process exits, since the loop below never ends on its
                // own.
                AppDomain.CurrentDomain.ProcessExit += delegate { engine.Stop(); };
                Console.WriteLine("TelriVex service on pipe " + VpnServiceProtocol.PipeName);
                while (true)
                {
                    // A new single-instance pipe is created per connection and disposed after one
                    // reply, so clients are served one at a time.
                    using (var pipe = new NamedPipeServerStream(VpnServiceProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        try
                        {
                            using (var reader = new StreamReader(pipe, Encoding.UTF8, true, 4096, true))
                            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                            {
                                writer.WriteLine(VpnServiceProtocol.Serialize(Handle(engine, reader.ReadLine())));
                            }
                        }
                        catch (IOException error)
                        {
                            LogStore.Write("Служба VPN: клиент отключился: " + error.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every path returns a snapshot, so the client always gets one reply line. A request that
        /// fails to parse is answered with a false flag and the parser's message instead of an
        /// exception.
        /// </summary>
        private static VpnServiceResponse Handle(PrivilegedVpnEngine engine, string line)
        {
            VpnServiceRequest request;
            try
            {
                request = VpnServiceProtocol.Deserialize<VpnServiceRequest>(line);
            }
            catch (Exception error)
            {
                return VpnServiceProtocol.Snapshot(engine, false, error.Message);
            }
            // A null command becomes empty and falls to the default case. Matching ignores case,
            // so "START" and "start" both start the engine.
            switch ((request.Command ?? string.Empty).ToLowerInvariant())
            {
                case "start":
                    // Blocks this thread until the start finishes, so the pipe stays busy and no
                    // other client is served meanwhile.
                    bool started = engine.StartAsync(request.Server).GetAwaiter().GetResult();
                    return VpnServiceProtocol.Snapshot(engine, started, engine.LastError);
                case "stop":
                    engine.Stop();
                    // Stop always reports success with no error message.
                    return VpnServiceProtocol.Snapshot(engine, true, null);
                case "status":
                    // Refresh runs first so the snapshot reflects the engine's current state.
                    engine.Refresh();
                    return VpnServiceProtocol.Snapshot(engine, true, engine.LastError);
                default:
                    return VpnServiceProtocol.Snapshot(engine, false, "Неизвестная команда службы TelriVex.");
            }
        }
    }
}
