using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Allarel
{
    internal static class Routing
    {
        /// <summary>
        /// Resolved once from Engine.Folder, so it is the same binary that Verify hashes and
        /// Connect runs.
        /// </summary>
        public static readonly string Executable = Path.Combine(Engine.Folder, "sing-box.exe");
        /// <summary>
        /// Shared by Connect, Stats, Running and Stop: owner is the account the active child was
        /// started for, port and secret address and authorize its local API, and configPath is the
        /// file Stop deletes.
        /// </summary>
        private static CoreProcess child;
        private static int owner, port;
        private static string secret, configPath;
        public static string Mode { get; private set; }
        public static string Token { get; private set; }
        /// <summary>
        /// True only while a child exists, it was started for this account id, and its process is
        /// still alive.
        /// </summary>
        public static bool Running(int user)
        {
            return child != null && owner == user && child.Alive;
        }
        public static void Verify()
        {
            // Each entry pairs a file in Engine.Folder with its expected hash; the computed
            // SHA-256 is turned into uppercase hex with the dashes removed before comparing, and
            // any mismatch throws.
            foreach (string[] item in new[] {
                new[] {"sing-box.exe",VendorHashes.Routing},
                new[] {"wintun.dll",VendorHashes.Wintun},
                new[] {"geosite-cn.srs",VendorHashes.Domains},
                new[] {"geoip-cn.srs",VendorHashes.IPs}})
            {
                string file = Path.Combine(Engine.Folder, item[0]);
                using (FileStream stream = File.OpenRead(file))
                using (SHA256 hash = SHA256.Create())
                    if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") != item[1])
                        throw new IOException("分流组件完整性校验失败，请重新安装");
            }
        }
        public static async Task Connect(Dictionary<string, object> profile, string mode)
        {
            // Stopping first tears down any earlier child and config, so at most one instance runs
            // at a time.
            await Stop(); Verify();
            int account = Json.Int(profile, "account_id");
            if (account < 1) throw new IOException("账号无效");
            owner = account;
            // Any mode other than "global", including null, becomes "smart".
            Mode = mode == "global" ? "global" : "smart";
            Token = Json.Text(profile, "token");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free loopback port, which is read back and then
            // released for the child to use.
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // 32 random bytes encode to a 44-character Base64 string, used as the bearer secret
            // that Stats sends.
            secret = Convert.ToBase64String(bytes);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allarel", "routing");
            PrivateFiles.SecureDirectory(folder); configPath = Path.Combine(folder, "active.json");
            PrivateFiles.Write(configPath, Encoding.UTF8.GetBytes(
                RoutingConfig.Build(profile, Mode == "smart", Engine.Folder, port, secret)));
            // The config is validated with the check command before the long-running process is
            // launched.
            await Engine.Run(Executable, "check -c \"" + configPath + "\"");
            child = new CoreProcess();
            child.Start(Executable, "run --disable-color -c \"" + configPath + "\"");
            bool ready = false;
            // Polls up to 30 times at 200 ms intervals, about 6 seconds plus request time, and
            // ends early if the child exits.
            for (int index = 0; index < 30 && child.Alive; index++)
            {
                try { await Stats(); ready = true; break; } catch { }
                await Task.Delay(200);
            }
            if (!ready) { await Stop(); throw new IOException("分流组件启动未完成，请检查是否有其他 VPN 正在连接"); }
        }
        public static async Task<Dictionary<string, object>> Stats()
        {
            // UseProxy is off so the loopback request is never routed through a system proxy.
            using (var handler = new HttpClientHandler { UseProxy = false })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) })
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", secret);
                string text = await client.GetStringAsync("http://127.0.0.1:" + port + "/connections");
                return Json.Read(text);
            }
        }
        public static async Task Stop()
        {
            if (child != null) { await child.Stop(); child = null; }
            if (configPath != null && File.Exists(configPath)) File.Delete(configPath);
            // Clearing owner makes Running false for every account.
            configPath = null; owner = 0; Token = null;
        }
    }
}
