// Stand-in for the PBX: the SOAP 1.1 RPC/encoded endpoint /api/ws/ws_sha1.php (namespace urn:ws), Basic auth
// m<extension>:<password>, and the session methods (create_session_version, subscribe, unsubscribe, queue_to_events).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    /// <summary>One SOAP call: the authenticated user and the parameters by name (missing or nil = "").</summary>
    public class SoapCall
    {
        public string Method;
        public JObject User;
        public string Ext;
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public string P(string name) => Params.TryGetValue(name, out var v) ? v : "";
        public bool PBool(string name) => P(name).Trim() == "true" || P(name).Trim() == "1";
        public int PInt(string name, int def = 0) => int.TryParse(P(name).Trim(), out int i) ? i : def;
    }

    public class SoapFault : Exception
    {
        public SoapFault(string message) : base(message) { }
    }

    public partial class PbxServer
    {
        const string SoapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
        const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

        // Method name → handler. A handler returns a string (xsd:string), a bool (xsd:boolean) or null (void method).
        Dictionary<string, Func<SoapCall, object>> methods;
        readonly object methodsLock = new object();

        // Built once, by the first request (two clients may start together)
        Dictionary<string, Func<SoapCall, object>> Methods()
        {
            lock (methodsLock) return methods ?? (methods = BuildMethods());
        }

        Dictionary<string, Func<SoapCall, object>> BuildMethods()
        {
            var m = new Dictionary<string, Func<SoapCall, object>>
            {
                ["create_session_version"] = CreateSession,
                ["subscribe"] = c => Subscribe(c, true),
                ["unsubscribe"] = c => Subscribe(c, false),
                ["queue_to_events"] = QueueToEvents,
            };
            AddContactMethods(m);
            AddCallMethods(m);
            AddQueueMethods(m);
            AddDeviceMethods(m);
            AddCallbackMethods(m);
            AddMessageMethods(m);
            AddSettingsMethods(m);
            return m;
        }

        HttpResponse Soap(HttpRequest req)
        {
            if (req.Method != "POST") return HttpResponse.Text(405, "Method Not Allowed", "text/plain", "POST SOAP envelopes here");
            string[] cred = req.BasicAuth();
            JObject user;
            lock (Sync)
            {
                user = cred != null && cred[0].StartsWith("m") ? User(cred[0].Substring(1)) : null;
                if (user == null || S(user, "password") != cred[1]) user = null;
            }
            if (user == null) { Note("soap:401"); return Unauthorized("wx3api"); }

            var call = new SoapCall { User = user, Ext = S(user, "extension") };
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(req.BodyText);
                XmlElement body = doc.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body" && e.NamespaceURI == SoapEnv);
                XmlElement method = body?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                if (method == null) return Fault("Client", "No method in SOAP body");
                call.Method = method.LocalName;
                foreach (XmlElement p in method.ChildNodes.OfType<XmlElement>())
                    call.Params[p.LocalName] = p.GetAttribute("nil", XsiNs) == "true" ? "" : p.InnerText;
            }
            catch (XmlException e) { return Fault("Client", "Invalid XML: " + e.Message); }

            Note("soap:" + call.Method);
            if (!Methods().TryGetValue(call.Method, out var handler)) return Fault("Client", "Unknown method " + call.Method);
            object result;
            try { result = handler(call); }
            catch (SoapFault f) { return Fault("Server", f.Message); }

            string inner = result == null ? ""
                : result is bool b ? "<return xsi:type=\"xsd:boolean\">" + (b ? "true" : "false") + "</return>"
                : "<return xsi:type=\"xsd:string\">" + SecurityElement.Escape((string)result) + "</return>";
            return Envelope("<ns1:" + call.Method + "Response>" + inner + "</ns1:" + call.Method + "Response>", 200, "OK");
        }

        static HttpResponse Envelope(string body, int status, string reason) =>
            HttpResponse.Text(status, reason, "text/xml; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\""
                + " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\""
                + " xmlns:ns1=\"urn:ws\" SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body>"
                + body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>");

        static HttpResponse Fault(string code, string text) =>
            Envelope("<SOAP-ENV:Fault><faultcode>SOAP-ENV:" + code + "</faultcode><faultstring>" + SecurityElement.Escape(text) + "</faultstring></SOAP-ENV:Fault>",
                500, "Internal Server Error");

        // ---- session methods ------------------------------------------------------------------------

        object CreateSession(SoapCall c)
        {
            lock (Sync)
            {
                var s = new Session { Id = "sess-" + NextId(), Extension = c.Ext, Settings = c.P("setting") };
                Sessions[s.Id] = s;
                var setting = ParseOr(c.P("setting"), new JObject()) as JObject;
                if (setting?["device_token_setting"] is JObject token) PushTokens(c.User)[S(token, "token")] = token;
                var pbx = (JObject)Data["pbx"];
                var o = new JObject
                {
                    ["id"] = s.Id,
                    ["pbx_index_a"] = pbx["index"] ?? new JArray(),
                    ["pbxversion"] = S(pbx, "version"),
                    ["server_time"] = Now,
                    ["statuses"] = Data["statuses"] ?? new JArray(),
                    ["profile_status_mappings"] = Data["status_mappings"] ?? new JArray(),
                    ["pbx_parameters"] = new JObject { ["hideallextensions"] = S(pbx, "hideallextensions") == "" ? "false" : S(pbx, "hideallextensions") },
                    ["user_rights"] = c.User["rights"] ?? new JArray(),
                    ["has_voicemail"] = B(c.User, "has_voicemail"),
                };
                return Json(o);
            }
        }

        Session SessionOf(string id)
        {
            if (id == null || !Sessions.TryGetValue(id, out var s)) throw new SoapFault("Missing parameter: id");
            return s;
        }

        object Subscribe(SoapCall c, bool add)
        {
            lock (Sync)
            {
                Session s = SessionOf(c.P("id"));
                var list = ParseOr(add ? c.P("subscriptions") : c.P("unsubscriptions"), new JArray()) as JArray ?? new JArray();
                foreach (var item in list)
                {
                    string key = S(item, "name") + "|" + S(item, "object");
                    if (add) s.Subscriptions.Add(key); else s.Subscriptions.Remove(key);
                }
            }
            return null;
        }

        // Long poll: acknowledges handled_events, then answers the queued events, or "empty" after the wait.
        object QueueToEvents(SoapCall c)
        {
            var arg = ParseOr(c.P("id"), null) as JObject;
            int wait = arg?["timeout"] != null ? (int)arg["timeout"] : LongPollSeconds;
            DateTime until = DateTime.UtcNow.AddSeconds(wait);
            lock (Sync)
            {
                Session s = SessionOf(S(arg, "id"));
                if (arg["handled_events"] is JArray handled)
                {
                    var ids = new HashSet<string>(handled.Select(x => (string)x));
                    s.Events.RemoveAll(e => ids.Contains(e.Id));
                }
                while (s.Events.Count == 0 && !stopped)
                {
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Sessions.ContainsKey(s.Id)) break;
                    Monitor.Wait(Sync, left);
                }
                return s.Events.Count == 0 ? "empty" : Json(EventsJson(s));
            }
        }
    }
}
