/*
 * Builds a JSON configuration for an external routing core from a device profile, and starts and
 * stops that core as a Windows child process. Build checks the profile's address and endpoint and
 * keeps the MTU in range. It then assembles DNS servers, a TUN inbound, a WireGuard endpoint
 * tagged "node", routing rules and a loopback control API into nested dictionaries, and serializes
 * them. Smart mode adds process, domain-suffix and local rule-set rules that split traffic between
 * "direct" and "node". CoreProcess puts the core in a job object before its main thread runs, and
 * Stop asks it to exit through a console control event before releasing its handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Allarel {
  internal static class RoutingConfig {
    public static readonly string[] Overseas = {
      "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com",
      "youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com",
      "google.com", "googleapis.com", "gstatic.com"
    };

    public static readonly string[] Domestic = {
      "weixin.qq.com", "wx.qq.com", "wechat.com", "weixin.com",
      "douyin.com", "douyinvod.com", "douyinpic.com", "douyincdn.com",
      "amemv.com", "snssdk.com", "byteimg.com", "bytedance.com", "bytecdn.cn"
    };

    public static readonly string[] DirectProcesses = {
      "WeChat.exe", "Weixin.exe", "WeChatAppEx.exe", "WeChatBrowser.exe",
      "WeChatUtility.exe", "Douyin.exe", "douyin.exe", "\u6296\u97f3.exe"
    };

    /// <summary>
    /// Reads the arguments as alternating key and value, so Obj("a", 1, "b", 2) gives {a: 1, b: 2}.
    /// An odd count throws on pairs[i + 1], a repeated key throws from Dictionary.Add, and a
    /// non-string key throws on the cast.
    /// </summary>
    public static Dictionary<string, object> Obj(params object[] pairs) {
      var result = new Dictionary<string, object>();
      for (var i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i], pairs[i + 1]);
      return result;
    }

    /// <summary>
    /// Returns the serialized config, or throws IOException when the profile's address or endpoint
    /// is malformed.
    /// </summary>
    public static string Build(Dictionary<string, object> profile, bool smart, string folder, int port, string secret) {
      Engine.Config(profile);
      IPAddress address;
      var deviceAddress = Json.Text(profile, "address", "");
      var pieces = deviceAddress.Split('/');
      if (pieces.Length != 2 || pieces[1] != "32" || !IPAddress.TryParse(pieces[0], out address) || address.AddressFamily != AddressFamily.InterNetwork) throw new IOException("节点地址格式无效");
      // Matches either a bracketed IPv6 literal or a name or IPv4 address, then a colon and one to
      // five digits. For "[2001:db8::1]:51820" group 1 holds the host; for "a.b:51820" group 2
      // does.
      var endpointMatch = Regex.Match(Json.Text(profile, "endpoint", ""), @"^(?:\[([0-9a-fA-F:]+)\]|([a-zA-Z0-9.-]+)):(\d{1,5})$");
      // Runs before the Success check. A failed match leaves both groups empty, so host is "", but
      // the check below throws before that value is used.
      var host = endpointMatch.Groups[1].Success ? endpointMatch.Groups[1].Value : endpointMatch.Groups[2].Value;
      int endpointPort;
      // The regex allows "99999", so the numeric range 1 to 65535 is checked here. The host must
      // also parse as an IP or pass the DNS-name check.
      if (!endpointMatch.Success || (!IPAddress.TryParse(host, out _) && Uri.CheckHostName(host) != UriHostNameType.Dns) || !int.TryParse(endpointMatch.Groups[3].Value, out endpointPort) || endpointPort < 1 || endpointPort > 65535) throw new IOException("节点对端格式无效");
      var mtu = Json.Int(profile, "mtu");
      // Any MTU outside 1280 to 1420 falls back to 1280, so a profile MTU of 1500 becomes 1280.
      if (mtu < 1280 || mtu > 1420) mtu = 1280;
      // These three rules apply in both modes. Smart rules are appended after them, and the IPv6
      // reject rule always comes last.
      var rules = new List<object> {
        Obj("action", "sniff"),
        Obj("protocol", "dns", "action", "hijack-dns"),
        Obj("ip_is_private", true, "action", "route", "outbound", "direct")
      };
      var dns = new List<object>();
      // Smart mode sends listed processes, listed domestic suffixes and the cn rule sets direct,
      // and listed overseas suffixes to "node". Its DNS rules send overseas names to "remote" and
      // domestic names to "local".
      if (smart) {
        rules.Add(Obj("process_name", DirectProcesses, "action", "route", "outbound", "direct"));
        rules.Add(Obj("domain_suffix", Overseas, "action", "route", "outbound", "node"));
        rules.Add(Obj("domain_suffix", Domestic, "action", "route", "outbound", "direct"));
        rules.Add(Obj("rule_set", new[] {"cn-domains", "cn-ip"}, "action", "route", "outbound", "direct"));
        dns.Add(Obj("domain_suffix", Overseas, "action", "route", "server", "remote"));
        dns.Add(Obj("domain_suffix", Domestic, "action", "route", "server", "local"));
        dns.Add(Obj("rule_set", "cn-domains", "action", "route", "server", "local"));
      }
      // Works with the ipv4_only strategies below, which keep resolution and routing on IPv4.
      rules.Add(Obj("ip_version", 6, "action", "reject"));
      var route = Obj(
        "auto_detect_interface", true,
        "default_domain_resolver", Obj("server", "remote", "strategy", "ipv4_only"),
        "rules", rules,
        "final", "node");
      // Defines the "cn-domains" and "cn-ip" tags used by the smart rules, read from two .srs
      // files in folder. Without smart mode nothing refers to these tags, so they are left out.
      if (smart) route["rule_set"] = new[] {
        Obj("type", "local", "tag", "cn-domains", "format", "binary", "path", Path.Combine(folder, "geosite-cn.srs")),
        Obj("type", "local", "tag", "cn-ip", "format", "binary", "path", Path.Combine(folder, "geoip-cn.srs"))
      };
      var config = Obj(
        "log", Obj("level", "error", "timestamp", false),
        "dns", Obj("servers", new[] {
          Obj("type", "https", "tag", "local", "server", "223.5.5.5", "tls", Obj("server_name", "dns.alidns.com"), "detour", "direct"),
          Obj("type", "https", "tag", "remote", "server", "1.1.1.1", "tls", Obj("server_name", "cloudflare-dns.com"), "detour", "node")
        }, "rules", dns, "final", "remote", "strategy", "ipv4_only", "reverse_mapping", true),
        "inbounds", new[] { Obj("type", "tun", "tag", "allarel-tun", "interface_name", "AllarelRoute", "address", new[] {"172.29.255.1/30", "fdfe:5355:4441::1/126"}, "mtu", mtu, "auto_route", true, "strict_route", true, "dns_mode", "hijack", "stack", "mixed") },
        "outbounds", new[] { Obj("type", "direct", "tag", "direct") },
        "endpoints", new[] {
          Obj("type", "wireguard", "tag", "node", "system", false, "mtu", mtu,
            "address", new[] {deviceAddress},
            "private_key", Json.Text(profile, "private_key", ""),
            "domain_resolver", Obj("server", "local", "strategy", "ipv4_only"),
            "peers", new[] { Obj("address", host, "port", endpointPort,
              "public_key", Json.Text(profile, "public_key", ""),
              "allowed_ips", new[] { "0.0.0.0/0", "::/0" },
              "persistent_keepalive_interval", 25) })
        },
        "route", route,
        "experimental", Obj("clash_api", Obj(
          "external_controller", "127.0.0.1:" + port,
          "secret", secret,
          "access_control_allow_origin", new[] { "http://allarel.invalid" },
          "access_control_allow_private_network", false)));
      return Json.Codec.Serialize(config);
    }
  }

  /// <summary>
  /// Owns one job handle and one Process for a single core run. Call Start once, then Stop, which
  /// disposes on success.
  /// </summary>
  internal sealed class CoreProcess : IDisposable {
    private IntPtr job;
    private Process process;
    private delegate bool ControlHandler(uint type);
    /// <summary>
    /// Held in a static field so the delegate passed to SetConsoleCtrlHandler stays reachable while
    /// native code holds it.
    /// </summary>
    private static readonly ControlHandler IgnoreControl = _ => true;
  
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string app, StringBuilder cmd, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr env, string dir, ref Startup startup, out ProcessInfo info);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateJobObject(IntPtr attrs, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Extended data, int length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(uint id);
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("kernel32.dll")] private static extern bool SetConsoleCtrlHandler(ControlHandler handler, bool add);
    [DllImport("kernel32.dll")] private static extern bool GenerateConsoleCtrlEvent(uint type, uint group);

    /// <summary>
    /// False before Start, after Dispose, and once the child has exited.
    /// </summary>
    public bool Alive { get { return process != null && !process.HasExited; } }

    /// <summary>
    /// A second Start on the same instance throws InvalidOperationException, even after the child
    /// has exited, until Dispose clears process.
    /// </summary>
    public void Start(string exe, string args) {
      if (process != null) throw new InvalidOperationException();
      job = CreateJobObject(IntPtr.Zero, null);
      if (job == IntPtr.Zero) throw new IOException("无法保护连接进程");
      var limits = new Extended { limits = new Limits { flags = 0x2000 } };
      if (!SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(limits))) throw new IOException("无法设置连接进程保护");
      var info = new Startup { cb = Marshal.SizeOf(typeof(Startup)), flags = 1, show = 0 };
      ProcessInfo created;
      // Quotes the exe path as the first command-line token and uses the exe's folder as the
      // working directory. The Win32 error code goes into the failure message.
      if (!CreateProcess(exe, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero, false, 0x14, IntPtr.Zero, Path.GetDirectoryName(exe), ref info, out created)) throw new IOException("无法启动分流组件（" + Marshal.GetLastWin32Error() + "）");
      try {
        // Assignment happens before the main thread is resumed. If it fails, the child is
        // terminated without having run any code outside the job.
        if (!AssignProcessToJobObject(job, created.process)) { TerminateProcess(created.process, 1); throw new IOException("无法保护连接进程，已停止启动"); }
        this.process = Process.GetProcessById(created.pid);
        // Runs only after the job assignment succeeds and a Process object exists for Alive and
        // Stop to use.
        ResumeThread(created.thread);
      } finally { CloseHandle(created.thread); CloseHandle(created.process); }
    }

    /// <summary>
    /// Does nothing but Dispose if the child is already gone. Otherwise it sends a console control
    /// event and waits before disposing.
    /// </summary>
    public async Task Stop() {
      if (Alive) {
        // If attaching fails, no event is sent and the Alive check below decides the outcome.
        if (AttachConsole((uint)process.Id)) {
          SetConsoleCtrlHandler(IgnoreControl, true);
          // Group 0 targets every process on the attached console, including this one.
          // IgnoreControl is registered first so this process does not act on the event.
          // WaitExited blocks a pool thread for up to 8000 ms.
          try { GenerateConsoleCtrlEvent(1, 0); await Task.Run(WaitExited); }
          finally { SetConsoleCtrlHandler(IgnoreControl, false); FreeConsole(); }
        }
        // Throws without disposing, so the job handle and Process stay held and Stop can be called
        // again.
        if (Alive) throw new IOException("连接组件未正常退出，请重试断开；连接保护仍保留");
      }
      Dispose();
    }

    /// <summary>
    /// Safe to call repeatedly, because each handle is zeroed or nulled after release.
    /// </summary>
    public void Dispose() { if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; } if (process != null) { process.Dispose(); process = null; } }

    private bool WaitExited() => process.WaitForExit(8000);
  

    /// <summary>
    /// These structs are marshaled to kernel32 by layout, so field order and types must stay as
    /// declared. Marshal.SizeOf of Extended is the length passed to SetInformationJobObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Limits { public long processTime, jobTime; public uint flags; public nuint minWorkingSet, maxWorkingSet; public uint active; public nuint affinity; public uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct Io { public ulong readOperations, writeOperations, otherOperations, readBytes, writeBytes, otherBytes; }
    [StructLayout(LayoutKind.Sequential)] private struct Extended { public Limits limits; public Io io; public nuint processMemory, jobMemory, peakProcess, peakJob; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Startup { public int cb; public string reserved, desktop, title; public int x, y, xSize, ySize, xCountChars, yCountChars, fill, flags; public short show, reserved2; public IntPtr reservedPtr, input, output, error; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr process, thread; public int pid, tid; }
  }

}
