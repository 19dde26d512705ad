/*
 * Entry point and command dispatch for a Windows tray client, plus a self-test and an uninstaller.
 * Main handles the preview, self-test and route-probe switches before taking a per-session mutex,
 * so those switches also work while another instance is open. Only one interactive instance or
 * uninstaller can hold the mutex at a time. The self-test uses a throwaway temp folder and runs
 * each step in a fixed order. Key creation, encrypted storage, profile saving, config generation,
 * external config checks and the loopback API each feed the next. The uninstaller confirms with
 * the user, checks where it runs from and disconnects matching tunnel services. It then deletes a
 * fixed list of files and schedules what is still locked for removal at reboot.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;

namespace Allarel {
internal static class Program {
    /// <summary>
    /// Windows Forms dialogs and the message loop need a single-threaded apartment on the main
    /// thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Preview runs outside the mutex: it builds the form in its true-flag mode, saves to
            // the given path, disposes it and exits with 0.
            if (args.Length == 2 && args[0] == "--preview") {
                using (MainForm form = new MainForm(true)) form.SavePreview(args[1]);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--selftest") return SelfTest.Run();
            if (args.Length == 2 && args[0] == "--route-probe") return RouteTests.Probe(args[1]);
            // The Local\ prefix scopes the mutex to the current logon session. When created is
            // false another instance already owns it, so this one shows a notice and exits with 0.
            using (Mutex mutex = new Mutex(true, "Local\\AllarelWindows", out bool created)) {
                if (!created) { MessageBox.Show("速达已在运行，请查看系统托盘。", "速达"); return 0; }
                // Uninstall is checked inside the mutex, so it cannot run while an interactive
                // instance is open.
                if (args.Length == 1 && args[0] == "--uninstall") return Maintenance.Uninstall();
                Application.Run(new MainForm(false));
            }
            return 0;
        } catch (Exception failure) {
            // Any command-line run reports the failure on stderr and returns 1. Uninstall also
            // shows a dialog, because it is normally started without a console.
            if (args.Length > 0) {
                Console.Error.WriteLine(failure.GetType().Name + ": " + MainForm.Friendly(failure));
                if (args[0] == "--uninstall") MessageBox.Show(MainForm.Friendly(failure), "速达操作未完成");
                return 1;
            }
            MessageBox.Show(MainForm.Friendly(failure), "速达启动未完成");
            return 1;
        }
    }
}

internal static class SelfTest {
    /// <summary>
    /// A failed check throws a plain Exception. Main's catch then prints it and returns 1, because
    /// --selftest is a command-line run.
    /// </summary>
    private static void Require(bool value, string text) { if (!value) throw new Exception(text); }
    public static int Run() {
        // A fresh GUID-named folder keeps each run from seeing files left by an earlier one.
        string folder = Path.Combine(Path.GetTempPath(), "AllarelTests-" + Guid.NewGuid().ToString("N"));
        try {
            Engine.Verify();
            Dictionary<string, object> pending = Engine.NewKeys().GetAwaiter().GetResult();
            // The private key must differ from the locally derived public key, or key creation
            // produced no usable pair.
            Require(Json.Text(pending, "private_key", "") != Json.Text(pending, "public_key_local", ""), "key derivation failed");

            Store store = new Store(folder);
            store.Data["account"] = new Dictionary<string, object> { { "token", "test-secret-session" }, { "user", new Dictionary<string, object> { { "id", 7 } } } };
            store.Data["pending"] = pending;
            store.Save();
            // The raw saved bytes must not contain the token text, showing the account section is
            // stored encrypted.
            Require(!Encoding.UTF8.GetString(File.ReadAllBytes(store.FileName)).Contains("test-secret-session"), "plaintext session found");
            Store reopened = new Store(folder);
            // A second Store over the same folder must decrypt the token back, proving the save
            // and reload work across instances.
            Require(Json.Text(reopened.Account, "token", "") == "test-secret-session", "DPAPI roundtrip failed");
            Require(Json.Text(Json.Map(reopened.Data, "pending"), "private_key", "") == Json.Text(pending, "private_key", ""), "pending key lost");
            Dictionary<string, object> profile = new Dictionary<string, object> {
                { "account_id", 7 }, { "node_id", 1 }, { "private_key", Json.Text(pending, "private_key", "") },
                { "public_key", "O7/orEwNEdgRTr7hCtWyUiPtKaSO6He0MbNUmZMPNVg=" },
                { "address", "10.77.0.102/32" }, { "endpoint", "203.0.113.25:51820" },
                { "dns", "1.1.1.1" }, { "mtu", 1280 }, { "allowed_ips", "0.0.0.0/0, ::/0" }
            };
            string config = Engine.Config(profile);
            Require(config.Contains("MTU = 1280") && config.Contains("AllowedIPs = 0.0.0.0/0, ::/0"), "configuration generation failed");
            // Saving the same profile twice must leave exactly one profile and remove the pending
            // key, so a retried registration does not create a second device.
            reopened.SaveProfile(profile);
            reopened.SaveProfile(profile);
            Require(reopened.Profiles.Count == 1, "retry duplicated device");
            Require(Json.Map(reopened.Data, "pending") == null, "pending key not cleared");

            Routing.Verify();
            // Both routing modes are built and then checked by the routing executable itself. The
            // JSON is then inspected so that foreign traffic and DNS go through the tunnel, and
            // IPv6 fallback is rejected.
            foreach (bool smart in new[] { true, false }) {
                string path = Path.Combine(folder, smart ? "smart.json" : "global.json");
                string managed = RoutingConfig.Build(profile, smart, Engine.Folder, 19091, "local-test-secret");
                PrivateFiles.Write(path, Encoding.UTF8.GetBytes(managed));
                Engine.Run(Routing.Executable, "check -c \"" + path + "\"", null).GetAwaiter().GetResult();
                Dictionary<string, object> sanity = Json.Read(managed), route = Json.Map(sanity, "route");
                Require(Json.Text(route, "final", "") == "node", "foreign traffic must use node");
                Require(managed.Contains("\"ip_version\":6") && managed.Contains("\"action\":\"reject\""), "IPv6 fallback could leak");
                // Smart mode must include the process and domain-set bypass rules and must not
                // fall back to direct. Global mode must include neither rule.
                Require(smart ? managed.Contains("WeChat.exe") && managed.Contains("cn-domains") && !managed.Contains("\"final\":\"direct\"") : !managed.Contains("WeChat.exe") && !managed.Contains("cn-domains"), "mode bypass mismatch");
                Require(Json.Text(Json.Map(sanity, "dns"), "final", "") == "remote", "foreign DNS must use tunnel");
            }
            // Preserve intent when the application is closed and restarted.
            reopened.Data["routing_mode"] = "global"; reopened.Save();
            // A brand-new Store must read the saved mode back, showing the preference survives a
            // restart.
            Require(Json.Text(new Store(folder).Data, "routing_mode", "") == "global", "mode preference lost");
            Require(reopened.Profiles.Count == 1, "mode changes must not create a second device");
            ProcessTest(folder);
            RouteTests.Run(profile, folder);
            // Hostnames and IPv6 endpoints are safely accepted and cannot be injected.
            foreach (string peerEndpoint in new[] { "vpn.example.com:51820", "[2001:db8::1]:51820" }) {
                profile["endpoint"] = peerEndpoint;
                string endpointPath = Path.Combine(folder, "smart.json");
                PrivateFiles.Write(endpointPath, Encoding.UTF8.GetBytes(RoutingConfig.Build(profile, true, Engine.Folder, 19091, "test")));
                Engine.Run(Routing.Executable, "check -c \"" + endpointPath + "\"", null).GetAwaiter().GetResult();
            }
            // An endpoint with an embedded newline must make Build throw IOException. Any other
            // exception type escapes and fails the self-test.
            profile["endpoint"] = "203.0.113.25:51820\nPostUp = bad";
            bool injectionBlocked = false;
            try { RoutingConfig.Build(profile, true, Engine.Folder, 19091, "secret"); } catch (IOException) { injectionBlocked = true; }
            Require(injectionBlocked, "configuration injection accepted");
            Console.WriteLine("PASS: pinned engines/rules, keys, DPAPI, retry identity, mode persistence, both actual engine config checks, IPv6/DNS safeguards, real domain + process routing via loopback markers, authenticated API, graceful shutdown. No VPN service, TUN adapter or OS route was created.");
            return 0;
        } finally {
            // The directory delete below is not recursive, so it succeeds only when these names
            // were the folder's only entries.
            foreach (string name in new[] { "account.bin", "smart.json", "global.json", "process.json", "rules-test.json", "WeChat.exe" }) {
                string item = Path.Combine(folder, name); if (File.Exists(item)) File.Delete(item);
            }
            if (Directory.Exists(folder)) Directory.Delete(folder);
        }
    }

    private static void ProcessTest(string folder) {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped right
        // away so the routing process can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int apiPort = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        // This minimal config has a single direct outbound and a secret-protected local
        // controller, enough to start the process and reach its API.
        Dictionary<string, object> desired = RoutingConfig.Obj(
            "log", RoutingConfig.Obj("level", "error"),
            "outbounds", new[] { RoutingConfig.Obj("type", "direct", "tag", "direct") },
            "experimental", RoutingConfig.Obj("clash_api", RoutingConfig.Obj("external_controller", "127.0.0.1:" + apiPort, "secret", "test-only-secret")));
        string desiredPath = Path.Combine(folder, "process.json");
        PrivateFiles.Write(desiredPath, Encoding.UTF8.GetBytes(Json.Codec.Serialize(desired)));
        using (CoreProcess process = new CoreProcess()) {
            process.Start(Routing.Executable, "run --disable-color -c \"" + desiredPath + "\"");
            using (HttpClient api = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(1) }) {
                bool ready = false;
                // Up to 40 attempts, each with a 1 s request timeout plus a 100 ms pause, give
                // about 44 s in the worst case. Refused connections and timeouts retry, and an
                // early exit fails at once.
                for (int attempt = 0; attempt < 40; attempt++) {
                    Require(process.Alive, "routing process exited early");
                    try {
                        using (HttpResponseMessage unauthorized = api.GetAsync("http://127.0.0.1:" + apiPort + "/connections").GetAwaiter().GetResult())
                            Require(unauthorized.StatusCode == HttpStatusCode.Unauthorized, "local API must require authentication");
                        ready = true; break;
                    } catch (HttpRequestException) {
                    } catch (TaskCanceledException) { }
                    Thread.Sleep(100);
                }
                Require(ready, "loopback API did not start");
                // Clash API uses its Bearer secret.
                api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "test-only-secret");
                string snapshot = api.GetStringAsync("http://127.0.0.1:" + apiPort + "/connections").GetAwaiter().GetResult();
                // The connections snapshot must contain the traffic totals fields, showing the
                // authenticated request reached the real API.
                Require(snapshot.Contains("downloadTotal") && snapshot.Contains("uploadTotal"), "real traffic API missing");
            }
            // Stop is awaited and the process must then report not alive, confirming a graceful
            // shutdown before disposal.
            process.Stop().GetAwaiter().GetResult();
            Require(!process.Alive, "routing process did not stop");
        }
    }
}

/// <summary>Uninstaller plus cleanup of this installation's per-device services.</summary>
internal static class Maintenance {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string oldName, string newName, int flags);

    public static int Uninstall() {
        // Answering anything but Yes exits with 0 and changes nothing.
        if (MessageBox.Show("卸载速达和速达创建的连接服务？\n\n本机加密保存的账号配置会保留，重新安装时可继续使用。", "卸载速达",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // BaseDirectory ends with a separator, so the comparison below trims it before matching
        // this full path case-insensitively.
        string install = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Allarel"));
        // Uninstall proceeds only when this executable runs from Program Files\Allarel. A copy
        // running from elsewhere would otherwise delete files in a folder it did not come from.
        if (!string.Equals(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), install, StringComparison.OrdinalIgnoreCase))
            throw new IOException("请从系统应用列表中卸载已安装的速达");
        // The walk goes from the install folder up to the drive root and refuses if any level is a
        // reparse point. The deletions then land in the real folder and not in a redirected
        // target.
        for (DirectoryInfo directory = new DirectoryInfo(install); directory != null; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装目录无效");
        Engine.Verify(); // Never run an elevated helper tampered with after installation.
        // Each controller is disposed after inspection. A match triggers a synchronous disconnect
        // before the next service is examined.
        foreach (ServiceController controller in ServiceController.GetServices()) {
            using (controller) {
                // Only services named WireGuardTunnel$Allarel- followed by a positive decimal device
                // number are disconnected. Any other WireGuard tunnel on the machine is left
                // untouched.
                Match match = Regex.Match(controller.ServiceName, @"^WireGuardTunnel\$Allarel-(\d+)$");
                // int.TryParse fails on numbers too large for int, and zero is rejected, so only
                // device numbers from 1 to int.MaxValue are disconnected.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int device) && device > 0) Engine.Disconnect(device).GetAwaiter().GetResult();
            }
        }
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "速达.lnk");
        if (File.Exists(shortcut)) File.Delete(shortcut);
        // Passing false makes a missing uninstall key a no-op and not an error.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Allarel", false);
        // Only these fixed names are deleted, so any other file in the install folder stays. If
        // that happens the folder is never empty and survives the reboot cleanup.
        foreach (string name in new[] { @"engine\wg.exe", @"engine\wireguard.exe", @"engine\sing-box.exe", @"engine\wintun.dll", @"engine\geosite-cn.srs", @"engine\geoip-cn.srs", "allarel.ico", "LICENSE-WireGuard.txt", "LICENSE-Wintun.txt", "LICENSE-sing-box.txt", "GPL-3.0.txt", "第三方组件说明.txt", "sing-box-source-1.14.3.zip", "使用说明.txt" }) {
            string item = Path.Combine(install, name); if (File.Exists(item)) File.Delete(item);
        }
        // The engine subfolder is removed only when the deletions above left it with no entries.
        if (Directory.Exists(Path.Combine(install, "engine")) && !Directory.EnumerateFileSystemEntries(Path.Combine(install, "engine")).Any()) Directory.Delete(Path.Combine(install, "engine"));
        // A running uninstaller executable intentionally remains until Windows releases
        // it after this helper exits; its now-empty folder is removed at the next boot.
        MoveFileEx(Path.Combine(install, "Allarel.exe"), null, 4);
        // Flag 4 is MOVEFILE_DELAY_UNTIL_REBOOT. With a null destination Windows deletes the path
        // at the next restart, and a directory only if it is empty by then.
        MoveFileEx(install, null, 4);
        MessageBox.Show("速达连接已移除。重启 Windows 后将完成程序文件清理。", "速达卸载");
        return 0;
    }
}

/// <summary>
/// Each constant is a fixed 64-character uppercase hexadecimal string, and nothing in this class
/// computes or changes them.
/// </summary>
internal static class VendorHashes {
    public const string Tool = "E1F8CB5C9E30A878FA7EB0B2251BB4EB4946E669063E6FD5E4383CA4BD0DCAF2";
    public const string Service = "04C71FB1A555A6ACE40D3AE9113C90C4829D7CA1D6C903FD20A8D41A0E2BEF94";
    public const string Routing = "5C19BB3F8C12D4E85B3D47FE63123A7624B314B58DD7A8E32F51004F1C4D2FAF";
    public const string Wintun = "E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE";
    public const string Domains = "FD4344FAB66E04769025970F60A6C60318D26862278FB7E3802A6165014E9EB2";
    public const string IPs = "81ADA5CAFD9D831ADC48776F29CDFE55C9713D9287CAEEF9DE925EF30F66CCE4";
}
}
