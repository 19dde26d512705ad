/*
 * Runs Allarel.exe with its command-line switches and checks exit codes and output. It covers a
 * window preview image, a self-test expected to fail at the engine integrity check, and a route
 * probe through a local fake HTTP proxy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Allarel.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PreviewWritesThePngOfTheWindow()
        {
            Size window;
            // The form built in preview mode gives the size the PNG must have.
            using (var form = new MainForm(true)) window = form.Size;
            var path = Path.Combine(Path.GetTempPath(), "allarel-preview-" + Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(0, Child.Run("--preview \"" + path + "\"", out _, out _));
            using (var image = Image.FromFile(path)) Assert.Equal(window, image.Size);
            File.Delete(path);
        }

        [Fact]
        public void SelfTestStopsAtThePinnedEngineCheck()
        {
            Assert.Equal(1, Child.Run("--selftest", out _, out var error));
            Assert.StartsWith("IOException: 连接组件完整性校验失败", error);
        }

        [Fact]
        public async Task RouteProbeRefusesBadPortsAndPrintsTheProxyAnswer()
        {
            // Both 80 and a non-numeric value are refused with exit code 1.
            Assert.Equal(1, Child.Run("--route-probe 80", out _, out _));
            Assert.Equal(1, Child.Run("--route-probe proxy", out _, out _));
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var answered = Task.Run(() =>
            {
                using (var client = proxy.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = reader.ReadLine();
                    // Skips the request headers up to the blank line that ends them, and only then
                    // replies.
                    while (reader.ReadLine() != "") { }
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nMARKER");
                    stream.Write(reply, 0, reply.Length);
                    return request;
                }
            });
            // The finally block stops the listener even when an assertion fails.
            try
            {
                Assert.Equal(0, Child.Run("--route-probe " + ((IPEndPoint)proxy.LocalEndpoint).Port, out var output, out _));
                Assert.Equal("MARKER", output.Trim());
                // An absolute URL on the request line shows that the probe spoke to the listener
                // as an HTTP proxy.
                Assert.StartsWith("GET http://www.youtube.com/ ", await answered);
            }
            finally { proxy.Stop(); }
        }
    }
}
