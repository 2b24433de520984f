/*
 * Runs HttpHelper.Send against a local HttpListener and against a closed port to show how results
 * are reported. A reply of any status counts as sent and comes back with its status and body. A
 * request that gets no answer returns false, with status 0, no body and a non-empty error text.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AdbClient;
using Xunit;

namespace CleanShieldTV.Tests
{
    public class HttpHelperTests
    {
        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is then released for the test
        /// to use.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task SendReturnsTheServersStatusAndBody()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/licence/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            string header = null;
            Task server = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                header = context.Request.Headers["X-Check"];
                context.Response.StatusCode = 404;
                byte[] body = Encoding.UTF8.GetBytes("not here");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            // A 404 still returns true: only a request without an answer counts as failed.
            bool sent = HttpHelper.Send("GET", url, "X-Check", "yes", null, null, 5, false, out int status, out string responseBody, out string error);
            // The bounded wait makes a server that never received the request fail the test after
            // five seconds rather than hang it.
            await server.WaitAsync(TimeSpan.FromSeconds(5));

            Assert.True(sent, error);
            Assert.Equal(404, status);
            Assert.Equal("not here", responseBody);
            Assert.Equal("yes", header);
        }

        [Fact]
        public void SendToAClosedPortFailsWithAnError()
        {
            bool sent = HttpHelper.Send("GET", "http://127.0.0.1:" + FreePort() + "/", null, null, null, null, 5, false, out int status, out string body, out string error);

            Assert.False(sent);
            Assert.Equal(0, status);
            Assert.Null(body);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
