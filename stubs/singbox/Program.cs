/*
 * Stand-in for the sing-box program that the TelriVex service starts as `sing-box run -c <config>`.
 * It makes no tunnel. It reads the config, refuses one that it cannot read or that has no
 * outbound, and serves the clash_api /traffic websocket on the configured external_controller
 * (127.0.0.1 only), checking the Bearer secret. Having no real traffic to count, it sends the fixed
 * sample rates {"up":512,"down":2048} once a second, so the client's traffic figures have values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelriVex.Stubs
{
    internal static class SingBoxStub
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3 || args[0] != "run" || args[1] != "-c")
            {
                Console.Error.WriteLine("usage: sing-box run -c <config>");
                return 2;
            }
            Dictionary<string, object> config;
            try
            {
                config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(args[2]));
                if (config == null) throw new InvalidDataException("empty config");
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("FATAL decode config: " + error.Message);
                return 1;
            }
            object outbounds;
            if (!config.TryGetValue("outbounds", out outbounds) || !(outbounds is ArrayList) || ((ArrayList)outbounds).Count == 0)
            {
                Console.Error.WriteLine("FATAL initialize outbound: no outbound");
                return 1;
            }
            var controller = Text(Child(Child(config, "experimental"), "clash_api"), "external_controller");
            var secret = Text(Child(Child(config, "experimental"), "clash_api"), "secret");
            if (controller.Length == 0)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            int port;
            if (!controller.StartsWith("127.0.0.1:", StringComparison.Ordinal) || !int.TryParse(controller.Substring(10), out port))
            {
                Console.Error.WriteLine("FATAL clash_api: listen only on 127.0.0.1, got " + controller);
                return 1;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("sing-box stand-in: clash_api on " + controller);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, secret)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string secret)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var request = ReadHeaders(stream);
                    if (request == null) return;
                    string key;
                    // Only GET /traffic is answered and every other request gets 404, whereas
                    // sing-box's clash_api also serves other paths, such as /version and
                    // /connections.
                    if (!request.StartsWith("GET /traffic ", StringComparison.Ordinal)) { Reply(stream, "404 Not Found"); return; }
                    if (secret.Length > 0 && Header(request, "Authorization") != "Bearer " + secret) { Reply(stream, "401 Unauthorized"); return; }
                    if ((key = Header(request, "Sec-WebSocket-Key")).Length == 0) { Reply(stream, "400 Bad Request"); return; }
                    string accept;
                    using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    while (true)
                    {
                        var payload = Encoding.UTF8.GetBytes("{\"up\":512,\"down\":2048}");
                        // One unmasked text frame; payloads here are always shorter than 126 bytes.
                        var frame = new byte[2 + payload.Length];
                        frame[0] = 0x81;
                        frame[1] = (byte)payload.Length;
                        Buffer.BlockCopy(payload, 0, frame, 2, payload.Length);
                        stream.Write(frame, 0, frame.Length);
                        Thread.Sleep(1000);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static string ReadHeaders(NetworkStream stream)
        {
            var text = new StringBuilder();
            int next;
            while (!text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if ((next = stream.ReadByte()) < 0) return null;
                text.Append((char)next);
            }
            return text.ToString();
        }

        private static string Header(string request, string name)
        {
            foreach (var line in request.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return line.Substring(colon + 1).Trim();
            }
            return string.Empty;
        }

        private static void Reply(NetworkStream stream, string status)
        {
            Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        }

        private static void Write(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : string.Empty;
        }
    }
}
