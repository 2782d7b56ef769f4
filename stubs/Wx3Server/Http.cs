// Stand-in for the PBX: a small HTTP/1.1 server on TcpListener that is also the device's HTTP proxy
// (absolute-URI requests, and CONNECT tunnels ended here with SslStream).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Wx3Server
{
    public class HttpRequest
    {
        public string Method;
        public string Path;                 // without query
        public string Query = "";           // without '?'
        public bool Https;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
        public string BodyText => Encoding.UTF8.GetString(Body);
        public Dictionary<string, string> QueryArgs => ParseForm(Query);
        public Dictionary<string, string> FormArgs => ParseForm(BodyText);

        public Dictionary<string, string> Cookies
        {
            get
            {
                var d = new Dictionary<string, string>();
                foreach (var part in (Header("Cookie") ?? "").Split(';'))
                {
                    int i = part.IndexOf('=');
                    if (i > 0) d[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
                }
                return d;
            }
        }

        // Basic credentials as (user, password), or null.
        public string[] BasicAuth()
        {
            string h = Header("Authorization");
            if (h == null || !h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                string s = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim()));
                int i = s.IndexOf(':');
                return i < 0 ? null : new[] { s.Substring(0, i), s.Substring(i + 1) };
            }
            catch (FormatException) { return null; }
        }

        public static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in (s ?? "").Split('&'))
            {
                if (part == "") continue;
                int i = part.IndexOf('=');
                string k = i < 0 ? part : part.Substring(0, i);
                string v = i < 0 ? "" : part.Substring(i + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string Reason = "OK";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];

        public static HttpResponse Text(int status, string reason, string contentType, string text)
        {
            var r = new HttpResponse { Status = status, Reason = reason, Body = Encoding.UTF8.GetBytes(text ?? "") };
            r.Headers.Add(new KeyValuePair<string, string>("Content-Type", contentType));
            return r;
        }

        public HttpResponse With(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }
    }

    public class HttpServer
    {
        readonly Func<HttpRequest, HttpResponse> handler;
        TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool running;
        public X509Certificate2 Certificate;
        public Action<string> Log;

        public HttpServer(Func<HttpRequest, HttpResponse> handler) { this.handler = handler; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "wx3-accept" }.Start();
        }

        public void Stop()
        {
            running = false;
            try { listener.Stop(); } catch { }
            lock (clients)
            {
                foreach (var c in clients) try { c.Close(); } catch { }
                clients.Clear();
            }
        }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                lock (clients) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "wx3-conn" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                bool https = false;
                while (running)
                {
                    HttpRequest req = ReadRequest(stream, out string target);
                    if (req == null) break;
                    req.Https = https;
                    if (req.Method == "CONNECT")
                    {
                        if (Certificate == null)
                        {
                            Write(stream, HttpResponse.Text(502, "Bad Gateway", "text/plain", "no certificate configured for the CONNECT tunnel"), false);
                            break;
                        }
                        Log?.Invoke("CONNECT " + target);
                        WriteAscii(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(Certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                        stream = ssl;
                        https = true;
                        continue;
                    }
                    bool close = string.Equals(req.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(req.Header("Proxy-Connection"), "close", StringComparison.OrdinalIgnoreCase);
                    HttpResponse resp;
                    try { resp = handler(req); }
                    catch (Exception e)
                    {
                        Log?.Invoke("error: " + e);
                        resp = HttpResponse.Text(500, "Internal Server Error", "text/plain", e.Message);
                    }
                    Write(stream, resp, close);
                    if (close) break;
                }
            }
            catch (Exception e)
            {
                if (running) Log?.Invoke("connection: " + e.Message);
            }
            finally
            {
                lock (clients) clients.Remove(client);
                try { client.Close(); } catch { }
            }
        }

        static HttpRequest ReadRequest(Stream s, out string target)
        {
            target = null;
            string line = ReadLine(s);
            while (line == "") line = ReadLine(s);
            if (line == null) return null;
            int a = line.IndexOf(' '), b = line.LastIndexOf(' ');
            if (a < 0 || b <= a) return null;
            var req = new HttpRequest { Method = line.Substring(0, a).ToUpperInvariant() };
            target = line.Substring(a + 1, b - a - 1).Replace(" ", "%20");
            string h;
            while (!string.IsNullOrEmpty(h = ReadLine(s)))
            {
                int i = h.IndexOf(':');
                if (i > 0) req.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim();
            }
            if (h == null) return null;
            if (req.Method == "CONNECT") return req;

            string pathAndQuery = target;
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                pathAndQuery = new Uri(target).PathAndQuery;
            int q = pathAndQuery.IndexOf('?');
            req.Path = q < 0 ? pathAndQuery : pathAndQuery.Substring(0, q);
            req.Query = q < 0 ? "" : pathAndQuery.Substring(q + 1);

            if (string.Equals(req.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                WriteAscii(s, "HTTP/1.1 100 Continue\r\n\r\n");
            if (int.TryParse(req.Header("Content-Length"), out int len) && len > 0)
            {
                req.Body = new byte[len];
                int read = 0;
                while (read < len)
                {
                    int n = s.Read(req.Body, read, len - read);
                    if (n <= 0) return null;
                    read += n;
                }
            }
            return req;
        }

        // Reads one CRLF-terminated ASCII line; null at end of stream.
        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return sb.Length == 0 ? null : sb.ToString();
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
        }

        static void WriteAscii(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        static void Write(Stream s, HttpResponse r, bool close)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(r.Reason).Append("\r\n");
            foreach (var h in r.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            sb.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            sb.Append("Connection: ").Append(close ? "close" : "keep-alive").Append("\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            var all = new byte[head.Length + r.Body.Length];
            Buffer.BlockCopy(head, 0, all, 0, head.Length);
            Buffer.BlockCopy(r.Body, 0, all, head.Length, r.Body.Length);
            s.Write(all, 0, all.Length);
            s.Flush();
        }
    }
}
