// Stand-in for the PBX: answers what the PeldaTro client asks (provisioning, login, SOAP web service, events,
// file downloads), computed from one JSON data file (pbx.json) that the client's calls change in memory.
// Specification: /work/shared/notes/pbx-protocol.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public class PbxEvent
    {
        public string Id, Name, Object, Data;
    }

    public class Session
    {
        public string Id;
        public string Extension;
        public string Settings;                          // the `setting` JSON of create_session_version
        public HashSet<string> Subscriptions = new HashSet<string>();   // "name|object"
        public List<PbxEvent> Events = new List<PbxEvent>();             // queued, not yet acknowledged
    }

    public partial class PbxServer
    {
        /// <summary>All data (the parsed pbx.json, changed by the client's calls). Lock <see cref="Sync"/> around access.</summary>
        public JObject Data;
        public readonly object Sync = new object();
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        /// <summary>Every SOAP method and HTTP path served, in order ("soap:get_groups", "GET /prov/ma_provisioning.cfg").</summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>How long queue_to_events holds a request without events (pbx.long_poll_seconds, else 20).</summary>
        public int LongPollSeconds = 20;
        /// <summary>How long an online extension's phone rings before it answers a call the PBX places to it (0: never).</summary>
        public int AnswerSeconds = 4;
        public bool Verbose;
        /// <summary>PKCS#12 file and password for the CONNECT tunnel (mobileapp.example); default from WX3_CERT / WX3_CERT_PASSWORD.</summary>
        public string CertificatePath = Environment.GetEnvironmentVariable("WX3_CERT");
        public string CertificatePassword = Environment.GetEnvironmentVariable("WX3_CERT_PASSWORD") ?? "";

        HttpServer http;
        volatile bool stopped;
        int counter = 1000;

        public int Port => http.Port;
        /// <summary>http://127.0.0.1:PORT: handed out as WebServiceBaseURL.</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>Loads the data file and listens on 127.0.0.1:port (0 = any free port). Returns the port.</summary>
        public int Start(int port, string dataPath)
        {
            Data = JObject.Parse(File.ReadAllText(dataPath));
            if (Data["pbx"]?["long_poll_seconds"] != null) LongPollSeconds = (int)Data["pbx"]["long_poll_seconds"];
            foreach (var call in Arr("calls").Where(c => c["started_seconds_ago"] != null))   // calls in progress at the start
                call["start_time"] = Now - (long)call["started_seconds_ago"];
            http = new HttpServer(Handle) { Log = s => { if (Verbose) Console.WriteLine(s); } };
            if (!string.IsNullOrEmpty(CertificatePath))
                http.Certificate = new X509Certificate2(CertificatePath, CertificatePassword, X509KeyStorageFlags.Exportable);
            http.Start(port);
            return Port;
        }

        public void Stop()
        {
            stopped = true;
            http?.Stop();
            lock (Sync) Monitor.PulseAll(Sync);
        }

        void Note(string s)
        {
            lock (Requests) Requests.Add(s);
            if (Verbose) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + s);
        }

        HttpResponse Handle(HttpRequest req)
        {
            string path = req.Path;
            if (path != "/api/ws/ws_sha1.php") Note(req.Method + " " + path + (req.Query != "" ? "?" + req.Query : ""));
            switch (path)
            {
                case "/": return HttpResponse.Text(200, "OK", "text/plain; charset=utf-8", "Stand-in PBX " + (string)Data["pbx"]["name"]);
                case "/prov/ma_provisioning.cfg": return ProvisioningStep1(req);
                case "/prov/step2.php": return ProvisioningStep2(req);
                case "/prov/step3.php": return ProvisioningStep3(req);
                case "/ma/get_info_by_username.php": return GetInfoByUsername(req);
                case "/login.php": return Login(req);
                case "/sso/authorize": return SsoAuthorize(req);
                case "/login_sso.php": return LoginSso(req);
                case "/api/ws/ws_sha1.php": return Soap(req);
                case "/pushapi/handler.php": return PushHandler(req);
            }
            if (req.Method == "GET" || req.Method == "HEAD") return Download(req);
            return HttpResponse.Text(404, "Not Found", "text/plain", "not found");
        }

        // ---- shared helpers -------------------------------------------------------------------------

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public string NextId() => (++counter).ToString();

        JArray Arr(string key) => (JArray)(Data[key] ?? (Data[key] = new JArray()));
        public JObject User(string ext) => Arr("users").Children<JObject>().FirstOrDefault(u => (string)u["extension"] == ext);
        static string S(JToken t, string key) => t?[key] == null ? "" : (string)t[key];
        static bool B(JToken t, string key) => t?[key] != null && t[key].Type == JTokenType.Boolean && (bool)t[key];
        static string Json(JToken t) => t.ToString(Formatting.None);
        static JToken ParseOr(string s, JToken fallback)
        {
            try { return string.IsNullOrWhiteSpace(s) ? fallback : JToken.Parse(s); }
            catch (JsonException) { return fallback; }
        }
        // A parameter that holds a JSON string literal ("\"77\"") or a plain value.
        static string Unquote(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length >= 2 && s[0] == '"') { var t = ParseOr(s, null); if (t?.Type == JTokenType.String) return (string)t; }
            return s;
        }
        // The ids of a JSON array parameter (["a","b"]); null if it is not an array.
        static List<string> IdList(string s)
        {
            var t = ParseOr(s, null) as JArray;
            return t?.Select(x => x.Type == JTokenType.Object ? S(x, "id") : (string)x).ToList();
        }

        bool HasRight(JObject user, string right) => user["rights"] is JArray r && r.Any(x => (string)x == right);

        // ---- events ---------------------------------------------------------------------------------

        /// <summary>Queues an event for every session subscribed to (name, object) and wakes the long polls.</summary>
        public void Emit(string name, string obj, string data = "")
        {
            lock (Sync)
            {
                foreach (var s in Sessions.Values)
                    if (s.Subscriptions.Contains(name + "|" + obj))
                        s.Events.Add(new PbxEvent { Id = "ev-" + NextId(), Name = name, Object = obj, Data = data ?? "" });
                Monitor.PulseAll(Sync);
            }
        }

        static JArray EventsJson(Session s) => new JArray(s.Events.Select(e =>
            new JObject { ["id"] = e.Id, ["name"] = e.Name, ["object"] = e.Object, ["data"] = e.Data }));
    }
}
