/*
 * Checks the generated routing rules end to end, once with smart mode on and once with it off.
 * Each pass swaps the config's inbounds and outbounds for a local mixed proxy and two stub HTTP
 * servers, then starts the routing executable and waits for its control API. It then requests
 * several hosts and checks which stub's marker comes back. Last, it launches a copy of this
 * assembly named WeChat.exe with --route-probe, and Probe in that child process fetches through
 * the proxy so the process-name rule can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Allarel
{
    internal static class RouteTests
    {
        /// <summary>
        /// Binding port 0 makes the OS pick a free port, which is released right away so the engine
        /// can bind it.
        /// </summary>
        static int Port()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int value = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return value;
        }

        public static void Run(Dictionary<string,object> profile,string folder)
        {
            using(Marker direct=new Marker("DIRECT"))
            using(Marker node=new Marker("NODE"))
            foreach(bool smart in new[] { true, false })
            {
                int inbound=Port(),control=Port();
                // The same secret is sent as the Bearer token when polling the control API below.
                var cfg=Json.Read(RoutingConfig.Build(profile,smart,Engine.Folder,control,"local-rule-test"));
                // The stub outbounds reuse the tags direct and node, so the built rules send
                // traffic to a stub whose reply names the chosen route.
                cfg.Remove("endpoints");
                cfg["inbounds"]=new[]{RoutingConfig.Obj("type","mixed","tag","test-in","listen","127.0.0.1","listen_port",inbound)};
                cfg["outbounds"]=new[]{RoutingConfig.Obj("type","http","tag","direct","server","127.0.0.1","server_port",direct.Port),
                    RoutingConfig.Obj("type","http","tag","node","server","127.0.0.1","server_port",node.Port)};
                string path=Path.Combine(folder,"rules-test.json");
                PrivateFiles.Write(path,Encoding.UTF8.GetBytes(Json.Codec.Serialize(cfg)));
                using(CoreProcess core=new CoreProcess())
                {
                    core.Start(Routing.Executable,"run --disable-color -c \""+path+"\"");
                    try
                    {
                        using(HttpClient loopback=new HttpClient(new HttpClientHandler{ UseProxy=false })
                        {
                          Timeout=TimeSpan.FromSeconds(1)
                        })
                        {
                        bool live=false;
                        loopback.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer","local-rule-test");
                        // Up to 40 tries, each 100 ms apart with a 1 s timeout, give the engine
                        // roughly 4 to 44 seconds to start.
                        for(int i=0;i<40;i++)
                        {
                            try{
                                loopback.GetStringAsync("http://127.0.0.1:"+control+"/connections").GetAwaiter().GetResult();
                                live=true; break;
                            }catch(HttpRequestException){} catch(TaskCanceledException){}
                            Thread.Sleep(100);
                        }
                        if(!live) throw new Exception("route test engine did not start");
                        }
                        using(HttpClient client=new HttpClient(new HttpClientHandler{ UseProxy=true, Proxy=new WebProxy("http://127.0.0.1:"+inbound){ BypassProxyOnLocal=false } })
                        {
                          Timeout=TimeSpan.FromSeconds(5)
                        }){ Expect(client,"http://www.youtube.com/","NODE");Expect(client,"http://api.openai.com/","NODE");Expect(client,"http://www.douyin.com/",smart?"DIRECT":"NODE");Expect(client,"http://www.baidu.com/",smart?"DIRECT":"NODE");Expect(client,"http://192.168.9.1/","DIRECT"); }
                        // Prove process_name rules against the real routing executable.
                        string clone=Path.Combine(folder,"WeChat.exe");
                        // The copy is overwritten on each pass, and its file name gives the child
                        // process the name the rules match on.
                        File.Copy(Assembly.GetExecutingAssembly().Location,clone,true);
                        string actual=Engine.Run(clone,"--route-probe "+inbound).GetAwaiter().GetResult();
                        if(actual!=(smart?"DIRECT":"NODE")) throw new Exception("actual process-name routing failed: "+actual);
                    }
                    finally{ core.Stop().GetAwaiter().GetResult(); }
                }
            }
        }
        /// <summary>
        /// Throws with the target and both values unless the body matches exactly.
        /// </summary>
        static void Expect(HttpClient client,string target,string expected)
        {
            string value=client.GetStringAsync(target).GetAwaiter().GetResult();
            if(value!=expected) throw new Exception("routing mismatch: "+target+" expected "+expected+", got "+value);
        }

        /// <summary>
        /// Returns 1 when the port text is not a number or lies outside 1024 to 65535. Otherwise it
        /// prints the body returned through that proxy and returns 0, and request failures throw.
        /// </summary>
        public static int Probe(string text)
        {
            int port;
            if(!int.TryParse(text,out port)||port<1024||port>65535) return 1;
            using(HttpClient client=new HttpClient(new HttpClientHandler{ UseProxy=true, Proxy=new WebProxy("http://127.0.0.1:"+port){ BypassProxyOnLocal=false } })
            {
              Timeout=TimeSpan.FromSeconds(5)
            })
                Console.WriteLine(client.GetStringAsync("http://www.youtube.com/").GetAwaiter().GetResult());
            return 0;
        }

        /// <summary>
        /// Tiny HTTP proxy stub that answers every request, plain or tunnelled, with its own marker
        /// text as the body.
        /// </summary>
        sealed class Marker:IDisposable
        {
            readonly TcpListener listener;
            readonly string marker;
            bool stopped;
            public readonly int Port;
            public Marker(string value)
            {
                marker=value;
                listener=new TcpListener(IPAddress.Loopback,0);
                listener.Start();
                Port=((IPEndPoint)listener.LocalEndpoint).Port;
                Accept();
            }
            /// <summary>
            /// Handle is not awaited, so connections run side by side. Once Dispose stops the
            /// listener, the pending accept fails and the error is swallowed because stopped is
            /// already set.
            /// </summary>
            async void Accept()
            {
                while(!stopped)
                {
                    try
                    {
                        var client=await listener.AcceptTcpClientAsync();
                        Handle(client);
                    }
                    catch{ if(!stopped) throw; }
                }
            }
            /// <summary>
            /// Reads one byte at a time, so nothing after the blank line is consumed. It stops at
            /// CRLF CRLF, at end of stream or at 8192 bytes.
            /// </summary>
            static async Task<string> Header(Stream stream)
            {
                List<byte> bytes=new List<byte>();
                byte[] one=new byte[1];
                while(bytes.Count<8192)
                {
                    if(await stream.ReadAsync(one,0,1)==0) break;
                    bytes.Add(one[0]);
                    int c=bytes.Count;
                    if(c>=4&&bytes[c-4]==13&&bytes[c-3]==10&&bytes[c-2]==13&&bytes[c-1]==10) break;
                }
                return Encoding.ASCII.GetString(bytes.ToArray());
            }
            async void Handle(TcpClient client)
            {
                try
                {
                    using(client)
                    using(NetworkStream stream=client.GetStream())
                    {
                        client.ReceiveTimeout=3000;
                        string head=await Header(stream);
                        // For a CONNECT tunnel it confirms the tunnel and then reads the plain
                        // request inside it, which works only for http targets.
                        if(head.StartsWith("CONNECT ",StringComparison.Ordinal))
                        {
                            byte[] established=Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                            await stream.WriteAsync(established,0,established.Length);
                            head=await Header(stream);
                        }
                        // Content-Length is the marker length, for example 6 for DIRECT or 4 for
                        // NODE.
                        byte[] body=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: "+marker.Length+"\r\nConnection: close\r\n\r\n"+marker);
                        await stream.WriteAsync(body,0,body.Length);
                    }
                }
                catch{}
            }
            public void Dispose()
            {
                // The flag is set before Stop so the accept failure that Stop causes counts as
                // expected.
                stopped=true;
                listener.Stop();
            }
        }
    }
}
