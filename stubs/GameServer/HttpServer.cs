// Stand-in for the game's server (not the real one): a small HTTP/1.1 reader on a TcpListener, enough for
// JSON requests with a Content-Length (the game's HttpClient) and curl. Keep-alive connections are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ElteRel.GameServer
{
    public sealed class HttpServer
    {
        const int MaxHeader = 16 * 1024;
        const int MaxBody = 256 * 1024;

        readonly TcpListener listener;
        readonly Api api;

        public HttpServer(TcpListener listener, Api api)
        {
            this.listener = listener;
            this.api = api;
        }

        public void Start() => _ = AcceptLoop();

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    var buffer = new List<byte>();
                    var chunk = new byte[8192];
                    while (true)
                    {
                        // Header: everything up to the blank line.
                        int end;
                        while ((end = HeaderEnd(buffer)) < 0)
                        {
                            if (buffer.Count > MaxHeader) { await Write(stream, 431, Api.Error("Request header too large."), close: true); return; }
                            int n = await stream.ReadAsync(chunk, 0, chunk.Length);
                            if (n <= 0) return;
                            for (int i = 0; i < n; i++) buffer.Add(chunk[i]);
                        }
                        string head = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray());
                        buffer.RemoveRange(0, end + 4);
                        string[] lines = head.Split("\r\n");
                        string[] first = lines[0].Split(' ');
                        if (first.Length < 3) { await Write(stream, 400, Api.Error("Bad request line."), close: true); return; }
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 1; i < lines.Length; i++)
                        {
                            int colon = lines[i].IndexOf(':');
                            if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                        }
                        bool close = first[2] == "HTTP/1.0" || (headers.TryGetValue("Connection", out string c) && c.Equals("close", StringComparison.OrdinalIgnoreCase));

                        // Body: exactly Content-Length bytes (the game never sends chunked bodies).
                        int length = 0;
                        if (headers.TryGetValue("Transfer-Encoding", out _)) { await Write(stream, 411, Api.Error("Send a Content-Length."), close: true); return; }
                        if (headers.TryGetValue("Content-Length", out string cl) && (!int.TryParse(cl, out length) || length < 0 || length > MaxBody))
                        { await Write(stream, 413, Api.Error("Body too large."), close: true); return; }
                        if (length > buffer.Count && headers.TryGetValue("Expect", out string expect)
                            && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[] go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                            await stream.WriteAsync(go, 0, go.Length);
                        }
                        while (buffer.Count < length)
                        {
                            int n = await stream.ReadAsync(chunk, 0, chunk.Length);
                            if (n <= 0) return;
                            for (int i = 0; i < n; i++) buffer.Add(chunk[i]);
                        }
                        string body = Encoding.UTF8.GetString(buffer.GetRange(0, length).ToArray());
                        buffer.RemoveRange(0, length);

                        string path = first[1];
                        int query = path.IndexOf('?');
                        if (query >= 0) path = path.Substring(0, query);
                        headers.TryGetValue("Authorization", out string auth);
                        string token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";

                        (int status, string json) = api.Handle(first[0], path, token, body);
                        await Write(stream, status, json, close);
                        if (close) return;
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        static int HeaderEnd(List<byte> buffer)
        {
            for (int i = 0; i + 3 < buffer.Count; i++)
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
            return -1;
        }

        static async Task Write(NetworkStream stream, int status, string json, bool close)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            string head = "HTTP/1.1 " + status + " " + Reason(status) + "\r\n"
                        + "Content-Type: application/json; charset=utf-8\r\n"
                        + "Content-Length: " + body.Length + "\r\n"
                        + "Connection: " + (close ? "close" : "keep-alive") + "\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        static string Reason(int status) => status switch
        {
            200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
            405 => "Method Not Allowed", 409 => "Conflict", 411 => "Length Required", 413 => "Payload Too Large",
            431 => "Request Header Fields Too Large", 500 => "Internal Server Error", _ => "Status",
        };
    }
}
