// Stand-in for the product's licence server, which can't be had: it refuses every request. It listens
// on 127.0.0.1 as an HTTP proxy, so the standard http_proxy setting (honoured by HttpClient) points
// LicenseServerClient at it while the client keeps its http://licensing.example/... endpoints. It answers
// every request itself and never forwards anything. Usage: LicenseServer [port] (default 8765).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using BriroLor.LicenseServer;

using var server = new RefusingLicenseServer(args.Length > 0 ? int.Parse(args[0]) : 8765, Console.WriteLine);
Console.WriteLine($"Licence server stand-in: refusing every request on 127.0.0.1:{server.Port} (http_proxy=http://127.0.0.1:{server.Port})");
await server.Completion;

namespace BriroLor.LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        /// <summary>The answer to every request: plain text without "Status: OK", which the client reads as a refusal.</summary>
        public const string Refusal = "Status: REFUSED|The licence server stand-in refuses every request.";

        private readonly TcpListener _listener;
        private readonly Action<string> _log;

        /// <param name="port">Loopback port; 0 picks a free one.</param>
        /// <param name="log">Receives each request's action and target.</param>
        public RefusingLicenseServer(int port, Action<string> log)
        {
            _log = log;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Completion = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Ends when the server is disposed.</summary>
        public Task Completion { get; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return;
                }

                _ = AnswerAsync(client);
            }
        }

        private async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                    // A proxy request line carries the absolute URI: GET http://licensing.example/...?action=... HTTP/1.1
                    var requestLine = await reader.ReadLineAsync() ?? string.Empty;
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }

                    _log(Describe(requestLine));
                    var body = Encoding.UTF8.GetBytes(Refusal);
                    var head = Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head);
                    await stream.WriteAsync(body);
                }
                catch (IOException)
                {
                }
            }
        }

        private static string Describe(string requestLine)
        {
            var parts = requestLine.Split(' ');
            if (parts.Length < 2 || !Uri.TryCreate(new Uri("http://127.0.0.1/"), parts[1], out var target))
            {
                return $"(malformed request) {requestLine}";
            }

            return $"{HttpUtility.ParseQueryString(target.Query)["action"] ?? "(no action)"} {target.Host}{target.AbsolutePath}";
        }

        public void Dispose() => _listener.Stop();
    }
}
