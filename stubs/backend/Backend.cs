// Stand-in for the client's backend (https://vpn.example/api/), which can't be had here: a small
// HttpListener server on 127.0.0.1 written from the client's calls alone. Accounts, sessions and
// devices live in memory; the nodes come from nodes.json beside it. No tunnel exists behind it, so
// a device never reports a handshake. Start: mono Backend.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Allarel.Backend
{
    internal static class Server
    {
        sealed class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, string message) : base(message) { Status = status; }
        }
        sealed class Device { public int Account; public string PublicKey, Token, Address; public Dictionary<string, object> Node; public DateTime Made; }

        static readonly JavaScriptSerializer Codec = new JavaScriptSerializer();
        static readonly Dictionary<string, Dictionary<string, object>> users = new Dictionary<string, Dictionary<string, object>>();
        static readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        static readonly Dictionary<string, Dictionary<string, object>> sessions = new Dictionary<string, Dictionary<string, object>>();
        static readonly List<Device> devices = new List<Device>();
        static List<Dictionary<string, object>> nodes;

        static void Main(string[] args)
        {
            nodes = Codec.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nodes.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/api/");
            listener.Start();
            Console.WriteLine("listening on " + listener.Prefixes.First());
            while (true) Answer(listener.GetContext());
        }

        static void Answer(HttpListenerContext context)
        {
            int status = 200;
            object reply;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var header = context.Request.Headers["Authorization"] ?? "";
                reply = Handle(context.Request.Url.AbsolutePath.Substring("/api/".Length),
                    header.StartsWith("Bearer ") ? header.Substring(7) : "",
                    text.Trim() == "" ? new Dictionary<string, object>() : Codec.Deserialize<Dictionary<string, object>>(text));
            }
            catch (Refusal refusal) { status = refusal.Status; reply = new Dictionary<string, object> { { "message", refusal.Message } }; }
            catch (Exception bad) when (bad is ArgumentException || bad is InvalidOperationException) { status = 400; reply = new Dictionary<string, object> { { "message", "请求格式无效" } }; }
            var bytes = Encoding.UTF8.GetBytes(Codec.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Text(Dictionary<string, object> map, string key) { object value; return map.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : ""; }
        static int Int(Dictionary<string, object> map, string key) { int value; return int.TryParse(Text(map, key), out value) ? value : 0; }
        static string NewToken()
        {
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        static Dictionary<string, object> Session(Dictionary<string, object> user)
        {
            var token = NewToken();
            sessions[token] = user;
            return new Dictionary<string, object> { { "token", token }, { "user", user } };
        }
        static Dictionary<string, object> Account(string token)
        {
            Dictionary<string, object> user;
            if (!sessions.TryGetValue(token, out user)) throw new Refusal(401, "登录已失效，请重新登录");
            return user;
        }

        static object Handle(string path, string token, Dictionary<string, object> body)
        {
            switch (path)
            {
                case "client/register":
                    {
                        string name = Text(body, "username"), password = Text(body, "password");
                        if (name == "" || password == "") throw new Refusal(400, "用户名和密码不能为空");
                        if (users.ContainsKey(name)) throw new Refusal(409, "该用户名已被注册");
                        users[name] = new Dictionary<string, object> { { "id", users.Count + 1 }, { "username", name } };
                        passwords[name] = password;
                        return Session(users[name]);
                    }
                case "client/login":
                    {
                        string name = Text(body, "username"), password;
                        if (!passwords.TryGetValue(name, out password) || password != Text(body, "password")) throw new Refusal(401, "用户名或密码错误");
                        return Session(users[name]);
                    }
                case "client/logout":
                    Account(token);
                    sessions.Remove(token);
                    return new Dictionary<string, object>();
                case "client/nodes":
                    Account(token);
                    return new Dictionary<string, object> { { "nodes", nodes.Select(n => new Dictionary<string, object> { { "id", n["id"] }, { "name", n["name"] }, { "online", n["online"] } }).ToList() } };
                case "client/connect":
                    {
                        int account = (int)Account(token)["id"];
                        var node = nodes.FirstOrDefault(n => Int(n, "id") == Int(body, "node_id"));
                        if (node == null) throw new Refusal(404, "节点不存在");
                        if (!(bool)node["online"]) throw new Refusal(409, "该节点暂不可用");
                        var key = Text(body, "public_key");
                        byte[] bytes;
                        try { bytes = Convert.FromBase64String(key); } catch (FormatException) { bytes = null; }
                        if (bytes == null || bytes.Length != 32) throw new Refusal(400, "设备公钥格式无效");
                        // The same account and public key is the same device, so a retry makes no
                        // second one.
                        var device = devices.FirstOrDefault(d => d.Account == account && d.PublicKey == key);
                        if (device == null)
                        {
                            device = new Device { Account = account, PublicKey = key, Token = NewToken(), Address = "10.77.0." + (devices.Count + 2) + "/32", Node = node, Made = DateTime.UtcNow };
                            devices.Add(device);
                        }
                        return new Dictionary<string, object> {
                            { "token", device.Token }, { "address", device.Address }, { "endpoint", device.Node["endpoint"] }, { "dns", device.Node["dns"] },
                            { "mtu", device.Node["mtu"] }, { "allowed_ips", device.Node["allowed_ips"] }, { "public_key", device.Node["public_key"] } };
                    }
                case "device":
                    {
                        var device = devices.FirstOrDefault(d => d.Token == token);
                        if (device == null) throw new Refusal(401, "设备授权无效");
                        // The node takes up a new device about two seconds after it was made.
                        return new Dictionary<string, object> { { "state", "active" }, { "provisioned", (DateTime.UtcNow - device.Made).TotalSeconds >= 2 }, { "handshake", 0 } };
                    }
                default:
                    throw new Refusal(404, "接口不存在");
            }
        }
    }
}
