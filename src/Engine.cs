/*
 * Drives the bundled wg.exe and wireguard.exe tools to make device keys, build a tunnel
 * configuration text from a profile dictionary, and tear down or bring up a per-account tunnel.
 * Run is the only path by which either tool is invoked, and it turns a timeout or a non-zero exit
 * into an IOException. Verify checks both executables by SHA-256 hash and signing certificate.
 * Connect always calls Disconnect first, which stops Routing, removes the account's tunnel service
 * if one exists and deletes its config file. If Routing.Connect then fails, Routing.Stop is
 * attempted before the error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Allarel
{
    internal static class Engine
    {
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        public static readonly string Tool = Path.Combine(Folder, "wg.exe");
        public static readonly string ServiceExe = Path.Combine(Folder, "wireguard.exe");
        /// <summary>
        /// Account 7 gives "Allarel-7"; the service name "WireGuardTunnel$Allarel-7" is derived from the
        /// same text.
        /// </summary>
        public static string TunnelName(int account) { return "Allarel-" + account.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Starts the tool with all three streams redirected and the working directory set to the
        /// tool's own folder, and returns standard output trimmed.
        /// </summary>
        public static async Task<string> Run(string file, string args, string input = null)
        {
            var info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.WorkingDirectory = Path.GetDirectoryName(file);
            using (var p = Process.Start(info))
            {
                if (p == null) throw new IOException("无法启动连接组件");
                if (input != null) { await p.StandardInput.WriteAsync(input); }
                // Closing stdin signals end of input, so a tool that reads its input to the end
                // does not block.
                p.StandardInput.Close();
                // Both pipes are drained concurrently before waiting, so a child that fills a pipe
                // buffer cannot stall WaitForExit.
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();
                // WaitForExit blocks, so it runs on a pool thread with a 25000 ms limit. On
                // timeout, the kill is best-effort and an IOException follows.
                var finished = await Task.Run(() => p.WaitForExit(25000));
                if (!finished) { try { p.Kill(); } catch { } throw new IOException("连接组件响应超时"); }
                // Stderr is awaited only to finish draining it, and its text is discarded.
                string output = await outTask; await errTask;
                if (p.ExitCode != 0) throw new IOException("连接组件未完成操作（" + p.ExitCode + "），请检查网络或重试");
                return output.Trim();
            }
        }
        public static void Verify()
        {
            foreach (var file in new[] { Tool, ServiceExe })
            {
                if (!File.Exists(file)) throw new IOException("连接组件缺失，请重新安装速达");
                using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create())
                {
                    // BitConverter yields dash-separated uppercase pairs, so "AB-01" becomes
                    // "AB01". The comparison is case-sensitive, so the expected values must use
                    // the same form.
                    var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    var expected = file == Tool ? VendorHashes.Tool : VendorHashes.Service;
                    if (hash != expected) throw new IOException("连接组件完整性校验失败，请重新安装");
                }
                // Reads the certificate from the file's Authenticode signature, and its Subject
                // must contain the organisation text.
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                if (!signer.Subject.Contains("O=WireGuard LLC")) throw new IOException("连接组件签名不匹配");
            }
        }
        public static async Task<Dictionary<string, object>> NewKeys()
        {
            var privateKey = await Run(Tool, "genkey");
            // The private key plus a newline goes to "pubkey" on stdin.
            var publicKey = await Run(Tool, "pubkey", privateKey + "\n");
            // Each key must decode to 32 bytes. Text that is not valid base64 throws
            // FormatException rather than IOException.
            if (Convert.FromBase64String(privateKey).Length != 32 || Convert.FromBase64String(publicKey).Length != 32) throw new IOException("设备密钥生成失败");
            return new Dictionary<string, object> { { "private_key", privateKey }, { "public_key_local", publicKey } };
        }

        public static string Config(Dictionary<string, object> profile)
        {
            foreach (var key in new[] { "private_key", "public_key" })
                if (Convert.FromBase64String(Json.Text(profile, key, "")).Length != 32) throw new IOException("设备密钥格式无效");
            var address = Json.Text(profile, "address", "");
            var endpoint = Json.Text(profile, "endpoint", "");
            var dns = Json.Text(profile, "dns", "");
            var routes = Json.Text(profile, "allowed_ips", "");
            // A CR or LF would start a new line in the INI-style text and add settings, so such
            // values are rejected. Values over 300 characters are rejected too.
            foreach (var value in new[] { address, endpoint, dns, routes })
                if (value.Contains("\n") || value.Contains("\r") || value.Length > 300) throw new IOException("节点配置格式无效");
            // Only address and endpoint are required, so DNS and AllowedIPs may be written empty.
            if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(endpoint)) throw new IOException("节点配置不完整");
            return "[Interface]\nPrivateKey = " + Json.Text(profile, "private_key", "") + "\nAddress = " + address +
                   "\nDNS = " + dns + "\nMTU = " + Json.Int(profile, "mtu") + "\n[Peer]\nPublicKey = " +
                   Json.Text(profile, "public_key", "") + "\nEndpoint = " + endpoint + "\nAllowedIPs = " +
                   routes + "\nPersistentKeepalive = 25\n";
        }

        /// <summary>
        /// Returns true if Routing reports running; otherwise it checks the tunnel service. A
        /// missing service throws InvalidOperationException, which counts as not running.
        /// </summary>
        public static bool Running(int user)
        {
            if (Routing.Running(user)) return true;
            try
            {
                using (var s = new ServiceController("WireGuardTunnel$" + TunnelName(user)))
                    return s.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException) { return false; }
        }
        public static string ConfigPath(int user)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Allarel", "tunnels", TunnelName(user) + ".conf");
        }
        public static async Task Disconnect(int user)
        {
            await Routing.Stop();
            var name = TunnelName(user);
            bool exists = false;
            // Reading Status forces the service lookup, and it throws when no such service exists,
            // leaving exists false.
            try { using (var s = new ServiceController("WireGuardTunnel$" + name)) { var status = s.Status; exists = true; } }
            catch (InvalidOperationException) { }
            if (exists) await Run(ServiceExe, "/uninstalltunnelservice " + name);
            var path = ConfigPath(user);
            if (File.Exists(path)) File.Delete(path);
        }

        public static async Task Connect(Dictionary<string, object> profile, string mode)
        {
            // Account ids below 1 are rejected before anything is torn down.
            int user = Json.Int(profile, "account_id");
            if (user < 1) throw new IOException("账号信息无效");
            await Disconnect(user);
            Exception error = null;
            try
            {
                await Routing.Connect(profile, mode);
            }
            catch (Exception e) { error = e; }
            if (error != null)
            {
                // Any failure from Stop is swallowed so that the original connect error is the one
                // rethrown.
                try { await Routing.Stop(); } catch { }
                throw error;
            }
        }
    }
}
