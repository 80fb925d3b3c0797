/*
 * Turns a connection profile into a sing-box JSON configuration string. The profile can be a
 * single share link, a link behind a custom prefix, or an http(s) subscription address.
 * BuildConfigAsync first reduces the profile to one supported link, downloading and possibly
 * base64-decoding a subscription. LinkToOutbound then dispatches on the scheme to a per-protocol
 * builder, and shared helpers add the TLS, uTLS and transport sections from the link's query
 * string or VMess JSON. The resulting "proxy" outbound goes into a fixed template with a TUN
 * inbound, DNS through the proxy and routing rules, and the whole tree is serialized once. Bad
 * input is reported as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace TelriVex.Windows
{
    internal sealed class SingBoxConfigFactory
    {
        /// <summary>
        /// Used both to parse VMess payloads in VmessOutbound and to serialize the finished
        /// dictionary tree in BuildConfigAsync.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public SingBoxConfigFactory()
        {
            // ServicePointManager is process-wide, so creating a factory changes the protocol
            // setting for every later WebRequest in the process, not only this class's.
            EnsureTls12();
        }

        internal static void EnsureTls12()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public Task<string> BuildConfigAsync(string rawProfile)
        {
            // Port 0 skips the "experimental" block, so the public overload never opens a Clash
            // API listener.
            return BuildConfigAsync(rawProfile, 0, string.Empty);
        }

        /// <summary>
        /// The config is a tree of Dictionary&lt;string, object&gt; and object[] nodes, serialized
        /// only at the end. A positive trafficApiPort adds a loopback Clash API controller, and a
        /// null secret becomes an empty string.
        /// </summary>
        internal async Task<string> BuildConfigAsync(string rawProfile, int trafficApiPort, string trafficApiSecret)
        {
            string link = await ResolveProfileLinkAsync(rawProfile).ConfigureAwait(false);
            var outbound = LinkToOutbound(link);
            // "proxy" is the tag that route.final and the DNS server's detour refer to, so
            // changing it means changing all three.
            outbound["tag"] = "proxy";
            // Applied after the protocol builder, so these three dial keys always overwrite any
            // same-named keys the builder set.
            ApplyReliableDialOptions(outbound);

            var config = new Dictionary<string, object>();
            config["log"] = Map("level", "warn", "timestamp", true);
            config["dns"] = Map(
                "servers", new object[] {
                    Map("type", "tcp", "tag", "cloudflare", "server", "1.1.1.1", "server_port", 53,
                        "connect_timeout", "10s", "tcp_keep_alive", "60s", "tcp_keep_alive_interval", "30s",
                        "detour", "proxy")
                },
                "final", "cloudflare",
                "strategy", "ipv4_only");
            // The TUN interface gets a /30 IPv4 and a /126 IPv6 address. auto_route installs the
            // routes, and the MTU of 1400 leaves room for tunnel overhead.
            config["inbounds"] = new object[] {
                Map("type", "tun", "tag", "tun-in", "interface_name", "TelriVex",
                    "address", new object[] { "172.19.0.1/30", "fdfe:dcba:9876::1/126" },
                    "auto_route", true, "strict_route", false, "stack", "mixed", "mtu", 1400)
            };
            // The proxy outbound is listed first; the direct outbound is only declared here and no
            // rule in this method routes to it.
            config["outbounds"] = new object[] { outbound, Map("type", "direct", "tag", "direct") };
            // Rule order matters: sniff runs first so the protocol is known when the dns rule
            // matches, DNS is hijacked to the internal resolver, IPv6 traffic is rejected, and
            // everything else falls to "proxy".
            config["route"] = Map(
                "default_domain_resolver", Map("server", "cloudflare"),
                "auto_detect_interface", true,
                "final", "proxy",
                "rules", new object[] {
                    Map("action", "sniff"),
                    Map("protocol", "dns", "action", "hijack-dns"),
                    Map("ip_version", 6, "action", "reject")
                });
            if (trafficApiPort > 0)
            {
                config["experimental"] = Map(
                    "clash_api", Map(
                        "external_controller", "127.0.0.1:" + trafficApiPort,
                        "secret", trafficApiSecret ?? string.Empty
                    ));
            }
            // JavaScriptSerializer writes ints and bools as JSON literals and object[] as arrays,
            // which matches the shape the template uses.
            return _json.Serialize(config);
        }

        private static void ApplyReliableDialOptions(Dictionary<string, object> outbound)
        {
            outbound["connect_timeout"] = "10s";
            outbound["tcp_keep_alive"] = "60s";
            outbound["tcp_keep_alive_interval"] = "30s";
        }

        /// <summary>
        /// Input that is not an http(s) URL must already be a supported link and is returned
        /// unchanged after Normalize. A subscription is downloaded and used as plain text if any
        /// line already has a supported scheme; otherwise it is base64-decoded. The first supported
        /// line wins.
        /// </summary>
        private async Task<string> ResolveProfileLinkAsync(string rawProfile)
        {
            string value = Normalize(rawProfile);
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = await DownloadAsync(value).ConfigureAwait(false);
            }
            else
            {
                EnsureSupported(value);
                return value;
            }

            string decoded = value.Trim();
            if (!ContainsSupportedScheme(decoded))
            {
                // The decoded text is kept only if it contains a supported link. If it does not,
                // the raw body stays, the loop below finds nothing and the method throws.
                string maybeDecoded = TryDecodeBase64(decoded);
                if (ContainsSupportedScheme(maybeDecoded)) decoded = maybeDecoded;
            }

            // Lines are trimmed before the check, so indentation or trailing spaces in a
            // subscription do not hide a link. Every link after the first match is ignored.
            foreach (string line in decoded.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = line.Trim();
                if (IsSupported(candidate)) return candidate;
            }

            throw new InvalidOperationException("В подписке не найден поддерживаемый профиль 3X-UI.");
        }

        /// <summary>
        /// The timeouts are in milliseconds. The body is always read as UTF-8 whatever charset the
        /// server declares, and exceptions from the request or read pass straight to the caller.
        /// </summary>
        private static async Task<string> DownloadAsync(string address)
        {
            EnsureTls12();
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.UserAgent = "TelriVex Windows";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 15000;
            request.AllowAutoRedirect = true;
            using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// vmess and ss links are sliced as strings rather than parsed with Uri, because their
        /// bodies may be base64 instead of user@host:port. The other schemes are matched on the
        /// lowercased Uri scheme, with hy2 accepted as an alias.
        /// </summary>
        private Dictionary<string, object> LinkToOutbound(string link)
        {
            if (link.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) return VmessOutbound(link);
            if (link.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) return ShadowsocksOutbound(link);
            Uri uri;
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri)) throw new InvalidOperationException("Некорректная ссылка подключения.");
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme == "vless") return VlessOutbound(uri);
            if (scheme == "trojan") return TrojanOutbound(uri);
            if (scheme == "hysteria2" || scheme == "hy2") return Hysteria2Outbound(uri);
            throw new InvalidOperationException("Протокол пока не поддержан: " + scheme);
        }

        /// <summary>
        /// The server is dialled by resolved address, but the original host name is passed to
        /// AppendTls for SNI. The false argument means TLS is added only when the link's security
        /// parameter asks for it.
        /// </summary>
        private Dictionary<string, object> VlessOutbound(Uri uri)
        {
            string host = RequireHost(uri);
            var outbound = Map(
                "type", "vless",
                "server", ResolveDialHost(host),
                "server_port", RequirePort(uri),
                "uuid", RequireUser(uri, "UUID"));
            PutIfPresent(outbound, "flow", Query(uri, "flow"));
            PutIfPresent(outbound, "packet_encoding", Query(uri, "packetEncoding", "packet_encoding"));
            AppendTls(outbound, uri, false, host);
            AppendTransport(outbound, uri);
            return outbound;
        }

        private Dictionary<string, object> TrojanOutbound(Uri uri)
        {
            string host = RequireHost(uri);
            var outbound = Map(
                "type", "trojan",
                "server", ResolveDialHost(host),
                "server_port", RequirePort(uri),
                "password", RequireUser(uri, "пароль"));
            // Passing true turns TLS on when the security parameter is absent; an explicit value
            // other than tls or reality leaves the outbound without TLS.
            AppendTls(outbound, uri, true, host);
            AppendTransport(outbound, uri);
            return outbound;
        }

        private Dictionary<string, object> Hysteria2Outbound(Uri uri)
        {
            string host = RequireHost(uri);
            var outbound = Map(
                "type", "hysteria2",
                "server", ResolveDialHost(host),
                "server_port", RequirePort(uri),
                "password", RequireUser(uri, "пароль"));
            AppendTls(outbound, uri, true, host);
            // The obfs type can come from any of three parameter spellings; the password is
            // optional and left out when blank.
            string obfs = Query(uri, "obfs", "obfs-type", "obfs_type");
            if (!string.IsNullOrWhiteSpace(obfs))
            {
                var obfsOptions = Map("type", obfs);
                PutIfPresent(obfsOptions, "password", Query(uri, "obfs-password", "obfs_password"));
                outbound["obfs"] = obfsOptions;
            }
            return outbound;
        }

        /// <summary>
        /// Takes the text after the prefix up to any '#', base64-decodes it and reads JSON fields.
        /// Text turns numeric JSON values into strings, so "port": 443 and "port": "443" both parse
        /// to 443.
        /// </summary>
        private Dictionary<string, object> VmessOutbound(string link)
        {
            string payload = link.Substring("vmess://".Length).Split('#')[0];
            var json = _json.Deserialize<Dictionary<string, object>>(TryDecodeBase64(payload));
            if (json == null) throw new InvalidOperationException("Некорректная VMess-ссылка.");
            string host = Text(json, "add");
            int port;
            if (string.IsNullOrWhiteSpace(host) || !int.TryParse(Text(json, "port"), out port))
                throw new InvalidOperationException("VMess-ссылка без адреса сервера.");
            var outbound = Map(
                "type", "vmess",
                "server", ResolveDialHost(host),
                "server_port", port,
                "uuid", Text(json, "id"),
                "security", string.IsNullOrWhiteSpace(Text(json, "scy")) ? "auto" : Text(json, "scy"));
            int alterId;
            // alter_id is written only when it is present, numeric and positive, so "0" or a
            // missing "aid" leaves the key out.
            if (int.TryParse(Text(json, "aid"), out alterId) && alterId > 0) outbound["alter_id"] = alterId;
            string tls = Text(json, "tls");
            if (!string.IsNullOrWhiteSpace(tls) && tls != "none")
            {
                var tlsOptions = Map("enabled", true);
                // SNI falls back from sni to host to the server address, even when that address is
                // an IP literal.
                string serverName = First(Text(json, "sni"), Text(json, "host"), host);
                PutIfPresent(tlsOptions, "server_name", serverName);
                PutUtls(tlsOptions, Text(json, "fp"));
                outbound["tls"] = tlsOptions;
            }
            AppendVmessTransport(outbound, json);
            return outbound;
        }

        /// <summary>
        /// Accepts two forms. In the first, the user info before the last '@' is either base64 or
        /// percent-encoded "method:password". In the second, the whole body is base64 of
        /// "method:pass@host:8388". Any fragment and query (including plugin options) are dropped
        /// first.
        /// </summary>
        private Dictionary<string, object> ShadowsocksOutbound(string link)
        {
            string body = link.Substring("ss://".Length);
            int fragment = body.IndexOf('#');
            if (fragment >= 0) body = body.Substring(0, fragment);
            int query = body.IndexOf('?');
            if (query >= 0) body = body.Substring(0, query);
            string credentials;
            string endpoint;
            // LastIndexOf splits at the last '@', so an '@' inside the password stays with the
            // credentials.
            int at = body.LastIndexOf('@');
            if (at >= 0)
            {
                credentials = TryDecodeBase64(body.Substring(0, at));
                // User info that is not base64 is the plain percent-encoded "method:password".
                if (credentials == body.Substring(0, at)) credentials = Uri.UnescapeDataString(credentials);
                endpoint = body.Substring(at + 1);
            }
            else
            {
                string decoded = TryDecodeBase64(body);
                int decodedAt = decoded.LastIndexOf('@');
                if (decodedAt < 0) throw new InvalidOperationException("SS-ссылка без адреса сервера.");
                credentials = decoded.Substring(0, decodedAt);
                endpoint = decoded.Substring(decodedAt + 1);
            }
            // Only the first colon splits, so a password may itself contain colons. colon < 1
            // rejects both a missing colon and an empty method.
            int colon = credentials.IndexOf(':');
            if (colon < 1) throw new InvalidOperationException("SS-ссылка без метода шифрования.");
            HostPort target = ParseHostPort(endpoint);
            return Map(
                "type", "shadowsocks",
                "server", ResolveDialHost(target.Host),
                "server_port", target.Port,
                "method", credentials.Substring(0, colon),
                "password", credentials.Substring(colon + 1));
        }

        /// <summary>
        /// Only "tls" and "reality" produce a tls block. SNI comes from sni, serverName or peer,
        /// and otherwise from the original host only if it is a name, since SNI cannot carry an IP
        /// literal. Reality settings are nested inside the tls block.
        /// </summary>
        private static void AppendTls(Dictionary<string, object> outbound, Uri uri, bool defaultEnabled, string originalHost)
        {
            string security = Query(uri, "security");
            if (string.IsNullOrWhiteSpace(security)) security = defaultEnabled ? "tls" : string.Empty;
            if (!security.Equals("tls", StringComparison.OrdinalIgnoreCase) &&
                !security.Equals("reality", StringComparison.OrdinalIgnoreCase)) return;
            var tls = Map("enabled", true);
            string sni = First(Query(uri, "sni", "serverName", "peer"), IsDomainName(originalHost) ? originalHost : string.Empty);
            PutIfPresent(tls, "server_name", sni);
            PutUtls(tls, Query(uri, "fp", "fingerprint"));
            if (Truthy(Query(uri, "allowInsecure", "insecure"))) tls["insecure"] = true;
            if (security.Equals("reality", StringComparison.OrdinalIgnoreCase))
            {
                var reality = Map("enabled", true);
                PutIfPresent(reality, "public_key", Query(uri, "pbk", "publicKey", "public_key"));
                PutIfPresent(reality, "short_id", Query(uri, "sid", "shortId", "short_id"));
                tls["reality"] = reality;
            }
            string alpn = Query(uri, "alpn");
            if (!string.IsNullOrWhiteSpace(alpn))
                tls["alpn"] = alpn.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();
            outbound["tls"] = tls;
        }

        /// <summary>
        /// An absent or "tcp" type (in any case) adds no transport. Types other than ws, grpc and
        /// httpupgrade get a block holding only their type. Callers run AppendTls first so
        /// EnsureGrpcAlpn can find the tls block.
        /// </summary>
        private static void AppendTransport(Dictionary<string, object> outbound, Uri uri)
        {
            string type = Query(uri, "type", "network");
            if (string.IsNullOrWhiteSpace(type) || type.Equals("tcp", StringComparison.OrdinalIgnoreCase)) return;
            type = NormalizeTransport(type);
            var transport = Map("type", type);
            if (type == "ws")
            {
                PutIfPresent(transport, "path", Query(uri, "path"));
                string host = Query(uri, "host");
                if (!string.IsNullOrWhiteSpace(host)) transport["headers"] = Map("Host", host);
            }
            else if (type == "grpc")
            {
                PutIfPresent(transport, "service_name", Query(uri, "serviceName", "service_name"));
                EnsureGrpcAlpn(outbound);
            }
            else if (type == "httpupgrade")
            {
                PutIfPresent(transport, "path", Query(uri, "path"));
                PutIfPresent(transport, "host", Query(uri, "host"));
            }
            outbound["transport"] = transport;
        }

        private static void AppendVmessTransport(Dictionary<string, object> outbound, Dictionary<string, object> vmess)
        {
            // Normalization runs before the tcp check, so an uppercase "TCP" still returns early.
            string type = NormalizeTransport(Text(vmess, "net"));
            if (string.IsNullOrWhiteSpace(type) || type == "tcp") return;
            var transport = Map("type", type);
            if (type == "ws")
            {
                PutIfPresent(transport, "path", Text(vmess, "path"));
                string host = Text(vmess, "host");
                if (!string.IsNullOrWhiteSpace(host)) transport["headers"] = Map("Host", host);
            }
            else if (type == "grpc")
            {
                // For grpc the VMess "path" field takes priority as the service name, with
                // "serviceName" as the fallback.
                PutIfPresent(transport, "service_name", First(Text(vmess, "path"), Text(vmess, "serviceName")));
                EnsureGrpcAlpn(outbound);
            }
            outbound["transport"] = transport;
        }

        /// <summary>
        /// Adds "h2" ALPN only when a tls block exists and the link did not set its own alpn, so an
        /// explicit list is never replaced.
        /// </summary>
        private static void EnsureGrpcAlpn(Dictionary<string, object> outbound)
        {
            object value;
            var tls = outbound.TryGetValue("tls", out value) ? value as Dictionary<string, object> : null;
            if (tls != null && !tls.ContainsKey("alpn")) tls["alpn"] = new object[] { "h2" };
        }

        private static void PutUtls(Dictionary<string, object> tls, string fingerprint)
        {
            if (!string.IsNullOrWhiteSpace(fingerprint))
                tls["utls"] = Map("enabled", true, "fingerprint", fingerprint.Trim());
        }

        /// <summary>
        /// Re-parses the percent-decoded query on every call. Returns the first non-blank value
        /// among the alias names, trimmed, and never null.
        /// </summary>
        private static string Query(Uri uri, params string[] names)
        {
            var values = HttpUtility.ParseQueryString(uri.Query);
            foreach (string name in names)
            {
                string found = values[name];
                if (!string.IsNullOrWhiteSpace(found)) return found.Trim();
            }
            return string.Empty;
        }

        private static string RequireHost(Uri uri)
        {
            if (string.IsNullOrWhiteSpace(uri.Host)) throw new InvalidOperationException("В ссылке нет адреса сервера.");
            return uri.Host;
        }

        private static int RequirePort(Uri uri)
        {
            // Uri.Port is -1 when a link with a scheme that has no default port omits the port,
            // which this check rejects.
            if (uri.Port <= 0) throw new InvalidOperationException("В ссылке нет порта сервера.");
            return uri.Port;
        }

        /// <summary>
        /// Uses only the part of the user info before the first colon and percent-decodes it, so
        /// "abc%40x:ignored" yields "abc@x".
        /// </summary>
        private static string RequireUser(Uri uri, string field)
        {
            string value = uri.UserInfo ?? string.Empty;
            int colon = value.IndexOf(':');
            if (colon >= 0) value = value.Substring(0, colon);
            value = Uri.UnescapeDataString(value);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("В ссылке отсутствует " + field + ".");
            return value;
        }

        /// <summary>
        /// For "[::1]:8388", closing is 4, host is "::1" and the port text starts at index 6,
        /// skipping "]:". Other values split at the last colon, and the port must parse within
        /// 1..65535.
        /// </summary>
        private static HostPort ParseHostPort(string value)
        {
            value = value.Trim();
            string host, portText;
            if (value.StartsWith("["))
            {
                int closing = value.IndexOf(']');
                if (closing < 0 || closing + 2 > value.Length) throw new InvalidOperationException("Некорректный адрес сервера.");
                host = value.Substring(1, closing - 1);
                portText = value.Substring(closing + 2);
            }
            else
            {
                int colon = value.LastIndexOf(':');
                if (colon < 1) throw new InvalidOperationException("В ссылке нет порта сервера.");
                host = value.Substring(0, colon);
                portText = value.Substring(colon + 1);
            }
            int port;
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
                throw new InvalidOperationException("Некорректный порт сервера.");
            return new HostPort { Host = host, Port = port };
        }

        /// <summary>
        /// IP literals are returned unchanged. Names are resolved synchronously through the system
        /// resolver to the first IPv4 address, matching ipv4_only. The name itself is returned when
        /// there is no IPv4 result or resolution throws.
        /// </summary>
        private static string ResolveDialHost(string host)
        {
            if (!IsDomainName(host)) return host;
            try
            {
                var address = Dns.GetHostAddresses(host).FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork);
                return address == null ? host : address.ToString();
            }
            catch
            {
                return host;
            }
        }

        /// <summary>
        /// Anything that does not parse as an IP address counts as a name, including an empty
        /// string.
        /// </summary>
        private static bool IsDomainName(string host)
        {
            IPAddress address;
            return !IPAddress.TryParse(host, out address);
        }

        /// <summary>
        /// Lowercases the value and maps the aliases websocket→ws and h2→http, so both link styles
        /// reach the same branches.
        /// </summary>
        private static string NormalizeTransport(string value)
        {
            value = (value ?? string.Empty).ToLowerInvariant();
            if (value == "websocket") return "ws";
            if (value == "h2") return "http";
            return value;
        }

        private static string Normalize(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.StartsWith("telrivex://", StringComparison.OrdinalIgnoreCase))
                trimmed = Uri.UnescapeDataString(trimmed.Substring("telrivex://".Length));
            if (string.IsNullOrWhiteSpace(trimmed)) throw new InvalidOperationException("Профиль подключения пуст.");
            return trimmed;
        }

        private static void EnsureSupported(string value)
        {
            if (!IsSupported(value)) throw new InvalidOperationException("Формат профиля не поддерживается.");
        }

        private static bool ContainsSupportedScheme(string value)
        {
            // True if any non-empty trimmed line starts with a supported scheme; used to decide
            // whether a subscription body still needs base64 decoding.
            string[] lines = value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Any(line => IsSupported(line.Trim()));
        }

        private static bool IsSupported(string value)
        {
            // The prefix test is case-insensitive because the value is lowercased first; hysteria2
            // and hy2 are both accepted.
            string lower = (value ?? string.Empty).ToLowerInvariant();
            return lower.StartsWith("vless://") || lower.StartsWith("vmess://") || lower.StartsWith("trojan://") ||
                   lower.StartsWith("ss://") || lower.StartsWith("hysteria2://") || lower.StartsWith("hy2://");
        }

        private static string TryDecodeBase64(string value)
        {
            try
            {
                // Maps the URL-safe alphabet onto the standard one and pads to a multiple of four,
                // so a 10-character input gets "==" appended.
                string candidate = (value ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
                while (candidate.Length % 4 != 0) candidate += "=";
                return Encoding.UTF8.GetString(Convert.FromBase64String(candidate));
            }
            catch
            {
                // On any failure the untrimmed original is returned, which lets callers detect
                // "not base64" by comparing with their input.
                return value;
            }
        }

        private static Dictionary<string, object> Map(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            // Arguments alternate key, value; an odd trailing argument is ignored and a repeated
            // key keeps its last value.
            for (int i = 0; i + 1 < pairs.Length; i += 2) result[Convert.ToString(pairs[i])] = pairs[i + 1];
            return result;
        }

        private static void PutIfPresent(Dictionary<string, object> target, string key, string value)
        {
            // Blank values are skipped so optional keys are left out instead of written as empty
            // strings; kept values are trimmed.
            if (!string.IsNullOrWhiteSpace(value)) target[key] = value.Trim();
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            // A missing key, a null value or a null dictionary all give an empty string, so
            // callers only need blank checks.
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : string.Empty;
        }

        private static string First(params string[] values)
        {
            // Returns the first non-blank argument unchanged (not trimmed), or an empty string
            // when all are blank.
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static bool Truthy(string value)
        {
            // Expects a non-null value; its only caller passes Query results, which are never
            // null.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds the host and port that ParseHostPort splits out of a Shadowsocks endpoint.
        /// </summary>
        private sealed class HostPort
        {
            public string Host { get; set; }
            public int Port { get; set; }
        }
    }
}
