/*
 * Feeds profile links and subscription URLs to SingBoxConfigFactory.BuildConfigAsync and parses
 * the returned JSON. Proxy also checks the clash_api block for controller port 9090 and secret
 * s3cret, then returns the first outbound, which must be tagged proxy. The tests cover each link
 * kind, base64 vmess and ss links, refusal messages, and subscriptions served by a local
 * HttpListener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TelriVex.Windows;
using Xunit;

namespace TelriVex.Tests
{
    public class SingBoxConfigFactoryTests
    {
        /// <summary>
        /// This is standard base64 with padding, over UTF-8 bytes.
        /// </summary>
        private static string Base64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }

        private static async Task<Dictionary<string, object>> Proxy(string profile)
        {
            string json = await new SingBoxConfigFactory().BuildConfigAsync(profile, 9090, "s3cret");
            var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var clash = (Dictionary<string, object>)((Dictionary<string, object>)config["experimental"])["clash_api"];
            Assert.Equal("127.0.0.1:9090", clash["external_controller"]);
            Assert.Equal("s3cret", clash["secret"]);
            var outbound = (Dictionary<string, object>)((IList)config["outbounds"])[0];
            Assert.Equal("proxy", outbound["tag"]);
            return outbound;
        }

        /// <summary>
        /// hy2 must become type hysteria2. The telrivex link wraps a percent-encoded trojan link,
        /// which must be unwrapped to port 7443.
        /// </summary>
        [Theory]
        [InlineData("vless://11111111-2222-3333-4444-555555555555@127.0.0.1:443?security=reality&sni=example.org&pbk=key&type=grpc&serviceName=g#nl", "vless", 443)]
        [InlineData("trojan://pass@127.0.0.1:8443?sni=example.org&type=ws&path=%2Fws", "trojan", 8443)]
        [InlineData("hy2://pass@127.0.0.1:5443?obfs=salamander&obfs-password=x", "hysteria2", 5443)]
        [InlineData("telrivex://trojan%3A%2F%2Fpass%40127.0.0.1%3A7443", "trojan", 7443)]
        public async Task EachLinkKindBecomesTheProxyOutbound(string link, string type, int port)
        {
            var outbound = await Proxy(link);
            Assert.Equal(type, outbound["type"]);
            Assert.Equal("127.0.0.1", outbound["server"]);
            Assert.Equal(port, outbound["server_port"]);
        }

        [Fact]
        public async Task EncodedVmessAndShadowsocksLinksAreDecoded()
        {
            var vmess = await Proxy("vmess://" + Base64("{\"add\":\"127.0.0.1\",\"port\":\"10086\",\"id\":\"uuid-1\",\"aid\":\"2\",\"net\":\"ws\",\"tls\":\"tls\"}"));
            Assert.Equal("vmess", vmess["type"]);
            Assert.Equal(10086, vmess["server_port"]);
            // vmess gives port and aid as JSON strings, and the outbound must carry them as
            // numbers.
            Assert.Equal(2, vmess["alter_id"]);

            var plain = await Proxy("ss://" + Base64("aes-256-gcm:pw") + "@127.0.0.1:8388#de");
            // The two ss forms: only method:password base64-encoded with the address in clear, or
            // the whole method:password@host:port encoded.
            var whole = await Proxy("ss://" + Base64("chacha20-ietf-poly1305:pw2@127.0.0.1:8389"));
            Assert.Equal("aes-256-gcm", plain["method"]);
            Assert.Equal("pw", plain["password"]);
            Assert.Equal(8389, whole["server_port"]);
            Assert.Equal("chacha20-ietf-poly1305", whole["method"]);
        }

        [Theory]
        [InlineData("  ", "Профиль подключения пуст.")]
        [InlineData("ftp://127.0.0.1/file", "Формат профиля не поддерживается.")]
        [InlineData("vless://127.0.0.1:443", "В ссылке отсутствует UUID.")]
        [InlineData("ss://" + "YWVzLTI1Ni1nY206cHc=", "SS-ссылка без адреса сервера.")]
        [InlineData("vmess://" + "eyJpZCI6IngifQ==", "VMess-ссылка без адреса сервера.")]
        public async Task BrokenProfilesAreRefusedWithTheirReason(string profile, string message)
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SingBoxConfigFactory().BuildConfigAsync(profile, 9090, "s"));
            // Each case must fail with exactly its own message, not a generic one.
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public async Task SubscriptionUrlYieldsItsFirstSupportedProfile()
        {
            int port = TestHost.FreePort();
            // The bodies are served one per request, in order. The first is a base64 list whose
            // comment and http lines must be skipped, giving trojan on 2443 before the later vless
            // line. The second is a plain vless line. The third has no profile.
            var bodies = new Queue<string>(new[]
            {
                Base64("# comment\nhttp://not-a-profile\ntrojan://pw@127.0.0.1:2443#fi\nvless://u@127.0.0.1:1#x"),
                "vless://u@127.0.0.1:3443#nl",
                "nothing here"
            });
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task server = Task.Run(delegate
                {
                    // The loop stops once the queue is empty, so awaiting the server task returns
                    // only after all three requests were answered.
                    while (bodies.Count > 0)
                    {
                        var context = listener.GetContext();
                        byte[] bytes = Encoding.UTF8.GetBytes(bodies.Dequeue());
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
                string url = "http://127.0.0.1:" + port + "/sub/abc";
                // The same URL gives a different result each call because each Proxy call fetches
                // the next queued body.
                Assert.Equal(2443, (await Proxy(url))["server_port"]);
                Assert.Equal("vless", (await Proxy(url))["type"]);
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Proxy(url));
                Assert.Equal("В подписке не найден поддерживаемый профиль 3X-UI.", error.Message);
                await server;
            }
        }
    }
}
