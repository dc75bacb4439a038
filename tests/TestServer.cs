using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemixOSPlayer.Tests
{
    // A local HTTP server that the program's WebRequests reach as their proxy; answer maps a request's URL to a status and a body.
    class TestServer : IDisposable
    {
        public readonly BlockingCollection<Tuple<string, string>> Requests = new BlockingCollection<Tuple<string, string>>();
        private readonly HttpListener listener = new HttpListener();
        private readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;

        public TestServer(Func<string, Tuple<int, byte[]>> answer)
        {
            int port = FreePort();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    Requests.Add(Tuple.Create(context.Request.RawUrl, body));
                    Tuple<int, byte[]> reply = answer(context.Request.RawUrl);
                    context.Response.StatusCode = reply.Item1;
                    context.Response.OutputStream.Write(reply.Item2, 0, reply.Item2.Length);
                    context.Response.Close();
                }
            });
        }

        public static Tuple<int, byte[]> Reply(int status, string body)
        {
            return Tuple.Create(status, Encoding.UTF8.GetBytes(body));
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = oldProxy;
            listener.Close();
        }
    }
}
