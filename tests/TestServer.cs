using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemixOSPlayer.Tests
{
    // A local HTTP server that the program's WebRequests reach as their proxy; answer maps a request's URL to a status and a body.
    // A CONNECT is answered over TLS with the certificate that ./run made for the update server's stand-in, which the program trusts.
    class TestServer : IDisposable
    {
        private static readonly X509Certificate2 certificate = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "build", "network.pfx"));

        public readonly BlockingCollection<Tuple<string, string>> Requests = new BlockingCollection<Tuple<string, string>>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;

        public TestServer(Func<string, Tuple<int, byte[]>> answer)
        {
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client, answer));
                }
            });
        }

        private void Serve(TcpClient client, Func<string, Tuple<int, byte[]>> answer)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                string[] head = ReadHead(stream);
                string url = head[0].Split(' ')[1];
                if (head[0].StartsWith("CONNECT "))
                {
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n"));
                    SslStream tls = new SslStream(stream);
                    tls.AuthenticateAsServer(certificate);
                    stream = tls;
                    head = ReadHead(stream);
                    url = "https://" + url + head[0].Split(' ')[1];
                }
                byte[] body = new byte[0];
                foreach (string header in head)
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        body = new BinaryReader(stream).ReadBytes(int.Parse(header.Substring(15).Trim()));
                    }
                }
                Requests.Add(Tuple.Create(url, Encoding.UTF8.GetString(body)));
                Tuple<int, byte[]> reply = answer(url);
                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Item1 + " " + (HttpStatusCode)reply.Item1 +
                                                      "\r\nContent-Length: " + reply.Item2.Length + "\r\nConnection: close\r\n\r\n"));
                Write(stream, reply.Item2);
            }
        }

        // The request line and headers, read a byte at a time so that nothing after them is taken from the stream.
        private static string[] ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int next;
            while (!head.ToString().EndsWith("\r\n\r\n") && (next = stream.ReadByte()) >= 0)
            {
                head.Append((char)next);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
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
            listener.Stop();
        }
    }
}
