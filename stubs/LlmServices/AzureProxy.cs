// Stand-in for the Azure OpenAI resource https://kea.openai.azure.com, which the Azure endpoint's
// validation requires (https and *.azure.com): an HTTPS proxy on 127.0.0.1 that tunnels CONNECT
// to any *.azure.com host into TLS with its own certificate (kea.openai.azure.com.pfx, CN
// kea.openai.azure.com) and hands each request on to the server's /azure path. Other hosts are
// refused, as they cannot be reached here.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace LlmServices
{
    public class AzureProxy : IDisposable
    {
        static readonly string[] Unforwarded = { "Host", "Content-Length", "Connection", "Expect" };
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly HttpClient client = new HttpClient();
        readonly string target;

        public X509Certificate2 Certificate { get; }
        /// <summary>The proxy's address, for https_proxy.</summary>
        public string Url { get; }

        /// <param name="target">The URL that stands for the resource, e.g. the server's Url + "/azure".</param>
        public AzureProxy(string target)
        {
            this.target = target;
            using (var pfx = typeof(AzureProxy).Assembly.GetManifestResourceStream("LlmServices.kea.openai.azure.com.pfx"))
            using (var bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                Certificate = new X509Certificate2(bytes.ToArray(), "");
            }
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    var tcp = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Tunnel(tcp));
                }
            });
        }

        public void Dispose() => listener.Stop();

        void Tunnel(TcpClient tcp)
        {
            using (tcp)
            {
                var stream = tcp.GetStream();
                var host = ReadHead(stream).Split(' ').ElementAtOrDefault(1) ?? "";
                if (!host.EndsWith(".azure.com:443"))
                {
                    Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                    return;
                }
                Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (var tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(Certificate);
                    for (var head = ReadHead(tls); head.Length > 0; head = ReadHead(tls))
                        Forward(tls, head.Split(new[] { "\r\n" }, StringSplitOptions.None));
                }
            }
        }

        void Forward(Stream tls, string[] head)
        {
            var line = head[0].Split(' ');
            var headers = head.Skip(1).Select(h => h.Split(new[] { ':' }, 2)).ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for (int read = 0, n = 1; read < body.Length && n > 0; read += n)
                n = tls.Read(body, read, body.Length - read);
            var request = new HttpRequestMessage(new HttpMethod(line[0]), target + line[1]) { Content = new ByteArrayContent(body) };
            foreach (var h in headers.Where(h => !Unforwarded.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            var response = client.SendAsync(request).Result;
            var bytes = response.Content.ReadAsByteArrayAsync().Result;
            Write(tls, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\nContent-Type: {response.Content.Headers.ContentType}\r\nContent-Length: {bytes.Length}\r\n\r\n");
            tls.Write(bytes, 0, bytes.Length);
        }

        /// <summary>The request line and headers up to the blank line, empty when the stream ends.</summary>
        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                head.Append((char)b);
            return head.ToString().Trim();
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
