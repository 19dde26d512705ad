/*
 * Integration tests that run the backend executable under Mono once per test class and drive it
 * over HTTP through Api. BackendFixture picks a free loopback port, starts the server, waits for
 * its first output line and puts the base URL in ALLAREL_API before any test runs. It kills the
 * process when the class is done. Each test signs up its own random account, so tests share no
 * users or tokens and can run in any order against the one server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Allarel.Tests
{
    /// <summary>Starts the backend stand-in as the README does and points the client at it.</summary>
    public sealed class BackendFixture : IDisposable
    {
        readonly Process server;
        public BackendFixture()
        {
            var port = Child.FreePort();
            server = Child.Start("Backend.exe", port.ToString());
            // Blocks until the server writes its first line of output, so no request is sent
            // before the server is up.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("ALLAREL_API", "http://127.0.0.1:" + port + "/api");
        }
        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    public class BackendTests : IClassFixture<BackendFixture>
    {
        static Dictionary<string, object> Credentials(string name, string password)
        {
            return new Dictionary<string, object> { { "username", name }, { "password", password } };
        }
        static async Task<string> SignUp(Api api)
        {
            // Eight hex digits of a fresh Guid give a new username on each call, because format N
            // has no dashes. Registration therefore never meets an existing account.
            var name = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return Json.Text(await api.Request("client/register", null, Credentials(name, "secret")), "token");
        }

        [Fact]
        public async Task SignUpThenSignIn()
        {
            using (var api = new Api())
            {
                var name = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var created = await api.Request("client/register", null, Credentials(name, "secret"));
                var signedIn = await api.Request("client/login", null, Credentials(name, "secret"));
                Assert.Equal(name, Json.Text(Json.Map(signedIn, "user"), "username"));
                // Register and login return the same account id but different tokens, which shows
                // that each sign-in issues a new session token.
                Assert.Equal(Json.Int(Json.Map(created, "user"), "id"), Json.Int(Json.Map(signedIn, "user"), "id"));
                Assert.NotEqual(Json.Text(created, "token"), Json.Text(signedIn, "token"));
                var refused = await Assert.ThrowsAsync<ApiException>(() => api.Request("client/login", null, Credentials(name, "wrong")));
                Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
                // The 401 must also map to the fixed sign-in failure text that MainForm shows.
                Assert.Equal("用户名或密码错误", MainForm.Friendly(refused));
            }
        }

        [Fact]
        public async Task NodeListNeedsTheAccountToken()
        {
            using (var api = new Api())
            {
                var nodes = Json.List(await api.Request("client/nodes", await SignUp(api), null), "nodes").Select(d => new NodeItem { Data = d }).ToList();
                // Each NodeItem renders its name and availability, and the third node is the one
                // expected to be unavailable.
                Assert.Equal(new[] { "香港 01  ·  可连接", "日本 01  ·  可连接", "新加坡 01  ·  暂不可用" }, nodes.Select(n => n.ToString()));
                Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => api.Request("client/nodes", "not-a-token", null))).Status);
            }
        }

        [Fact]
        public async Task SignOutRevokesTheToken()
        {
            using (var api = new Api())
            {
                var token = await SignUp(api);
                await api.Request("client/logout", token, new Dictionary<string, object>());
                // The token that worked before logout must now be refused with 401.
                Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => api.Request("client/nodes", token, null))).Status);
            }
        }

        [Fact]
        public async Task ConnectingTwiceWithTheSameKeyMakesOneDevice()
        {
            using (var api = new Api())
            {
                var token = await SignUp(api);
                var keys = await Engine.NewKeys();
                var request = new Dictionary<string, object> { { "node_id", 1 }, { "public_key", Json.Text(keys, "public_key_local") }, { "name", "Windows 电脑" } };
                // The identical request, with the same public key, is sent twice. The backend has
                // to reuse the device rather than add one, so the token and address must match.
                var first = await api.Request("client/connect", token, request);
                var again = await api.Request("client/connect", token, request);
                Assert.Equal(Json.Text(first, "token"), Json.Text(again, "token"));
                Assert.Equal(Json.Text(first, "address"), Json.Text(again, "address"));
                // The device endpoint is called with the device token returned by connect, not the
                // account token.
                Assert.Equal("active", Json.Text(await api.Request("device", Json.Text(again, "token"), null), "state"));
            }
        }
    }
}
