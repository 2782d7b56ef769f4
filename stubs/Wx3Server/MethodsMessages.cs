// Stand-in for the PBX: chat and SMS conversations and messages, voicemail, and the audio file downloads.
// A conversation is {id, a, b, is_sms, created} between parties a and b (for SMS, a is the extension and b the phone number);
// a message is {id, conversation, from, created, sent, delivered, message, error}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        static bool InConversation(JToken conv, string ext) => S(conv, "a") == ext || S(conv, "b") == ext;
        static string OtherPart(JToken conv, string ext) => S(conv, "a") == ext ? S(conv, "b") : S(conv, "a");

        JToken Conversation(string ext, string otherpart, bool sms) =>
            Arr("conversations").FirstOrDefault(x => B(x, "is_sms") == sms && InConversation(x, ext) && OtherPart(x, ext) == otherpart);

        IEnumerable<JToken> MessagesOf(JToken conv) => Arr("messages").Where(x => S(x, "conversation") == S(conv, "id")).OrderBy(x => (long?)x["id"] ?? 0);

        JObject MessageJson(JToken msg, JToken conv, string ext) => new JObject
        {
            ["id"] = (long?)msg["id"] ?? 0,
            ["incoming"] = S(msg, "from") != ext,
            ["is_sms"] = B(conv, "is_sms"),
            ["created"] = (long?)msg["created"] ?? 0,
            ["sent"] = (long?)msg["sent"] ?? 0,
            ["delivered"] = (long?)msg["delivered"] ?? 0,
            ["message"] = S(msg, "message"),
            ["error"] = S(msg, "error"),
            ["otherpart"] = OtherPart(conv, ext),
            ["session_id"] = S(conv, "id"),
        };

        JObject ConversationJson(JToken conv, string ext)
        {
            string other = OtherPart(conv, ext);
            string name = NameOf(other);
            return new JObject
            {
                ["id"] = (long?)conv["id"] ?? 0,
                ["otherpart"] = other,
                ["is_sms"] = B(conv, "is_sms"),
                ["name"] = name == "" ? other : name,
                ["created"] = (long?)conv["created"] ?? 0,
                ["last_messages_a"] = new JArray(MessagesOf(conv).Reverse().Take(1).Select(x => MessageJson(x, conv, ext))),
            };
        }

        // otherpart is a JSON array of recipients (the client sends ["202"] or several) or one plain recipient.
        void SendMessage(SoapCall c, bool sms)
        {
            foreach (string other in IdList(c.P("otherpart")) ?? new List<string> { c.P("otherpart") })
                SendMessage(c, sms, other);
        }

        // A chat to a user without the chat right is stored with an error (shown as failed).
        void SendMessage(SoapCall c, bool sms, string other)
        {
            string text = c.P("text");
            lock (Sync)
            {
                if (other == "" || (!sms && User(other) == null)) return;
                var conv = Conversation(c.Ext, other, sms);
                if (conv == null)
                {
                    long convId = Arr("conversations").Select(x => (long?)x["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                    Arr("conversations").Add(conv = new JObject { ["id"] = convId, ["a"] = c.Ext, ["b"] = other, ["is_sms"] = sms, ["created"] = Now });
                }
                long id = Arr("messages").Select(x => (long?)x["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                bool delivered = sms || B(User(other), "online");
                bool refused = !sms && !HasRight(User(other), "chat");
                Arr("messages").Add(new JObject
                {
                    ["id"] = id, ["conversation"] = conv["id"], ["from"] = c.Ext, ["created"] = Now, ["sent"] = Now,
                    ["delivered"] = delivered && !refused ? Now : 0, ["message"] = text, ["error"] = refused ? "Recipient cannot receive chat" : "",
                });
            }
            string kind = sms ? "SMS:" : "CHAT:";
            Emit("conversation_update", c.Ext, kind + other);
            if (!sms) Emit("conversation_update", other, kind + c.Ext);
        }

        JObject VoicemailJson(JToken v) => new JObject
        {
            ["vm_unique_id"] = S(v, "vm_unique_id"),
            ["duration"] = S(v, "duration"),
            ["caller_num"] = S(v, "caller_num"),
            ["status"] = S(v, "status"),
            ["created"] = (long?)v["created"] ?? 0,
            ["audio_file"] = AttachmentJson(v["audio_file"]),
        };

        void AddMessageMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["get_conversations"] = c =>
            {
                lock (Sync)
                {
                    var f = ParseOr(c.P("filter"), new JObject()) as JObject ?? new JObject();
                    string type = S(f, "type");
                    var parts = Strings(f["otherpart"]);
                    var convs = Arr("conversations").Where(x => InConversation(x, c.Ext)
                        && (type == "" || B(x, "is_sms") == (type == "SMS"))
                        && (parts == null || parts.Contains(OtherPart(x, c.Ext))));
                    return Json(new JObject { ["conversations"] = new JArray(convs.Select(x => ConversationJson(x, c.Ext))), ["new_epoch"] = Now.ToString() });
                }
            };

            m["get_messages"] = c =>
            {
                lock (Sync)
                {
                    var conv = Conversation(c.Ext, c.P("otherpart"), c.PBool("sms"));
                    if (conv == null) return "[]";
                    long.TryParse(c.P("fromid"), out long from);
                    long to = long.TryParse(c.P("toid"), out long t) ? t : long.MaxValue;
                    int limit = c.PInt("limit", 15);
                    var msgs = MessagesOf(conv).Where(x => ((long?)x["id"] ?? 0) > from && ((long?)x["id"] ?? 0) < to).ToList();
                    return Json(new JArray(msgs.Skip(Math.Max(0, msgs.Count - limit)).Select(x => MessageJson(x, conv, c.Ext))));
                }
            };

            m["get_message"] = c =>
            {
                lock (Sync)
                {
                    var ids = IdList(c.P("messageid")) ?? new List<string> { c.P("messageid") };
                    return Json(new JArray(Arr("messages").Where(x => ids.Contains(S(x, "id"))).Select(x =>
                    {
                        var conv = Arr("conversations").FirstOrDefault(v => S(v, "id") == S(x, "conversation"));
                        return conv != null && InConversation(conv, c.Ext) ? MessageJson(x, conv, c.Ext) : null;
                    }).Where(x => x != null)));
                }
            };

            m["send_chat"] = c => { SendMessage(c, false); return null; };
            m["send_sms"] = c => { SendMessage(c, true); return null; };

            m["get_voicemail_messages"] = c =>
            {
                lock (Sync)
                    return Json(new JArray(Arr("voicemails").Where(v => S(v, "extension") == c.Ext).OrderByDescending(v => (long?)v["created"] ?? 0)
                        .Skip(c.PInt("start")).Take(c.PInt("limit", 30)).Select(VoicemailJson)));
            };

            m["set_voicemail_message_status"] = c =>
            {
                lock (Sync)
                {
                    var v = Arr("voicemails").FirstOrDefault(x => S(x, "vm_unique_id") == c.P("vm_unique_id") && S(x, "extension") == c.Ext);
                    if (v == null) return Error("Unknown voicemail " + c.P("vm_unique_id"));
                    if (c.P("status") == "todelete") v.Remove(); else v["status"] = c.P("status");
                }
                Emit("voicemail_update", c.Ext);
                return Json(new JObject { ["result"] = "ok" });
            };
        }

        // GET <download_url> of a voicemail (its owner) or a callback case attachment (any user), Basic m<ext>:<password>.
        HttpResponse Download(HttpRequest req)
        {
            string[] cred = req.BasicAuth();
            JToken file;
            lock (Sync)
            {
                JObject user = cred != null && cred[0].StartsWith("m") ? User(cred[0].Substring(1)) : null;
                if (user == null || S(user, "password") != cred[1]) return Unauthorized("wx3api");
                file = Arr("voicemails").Where(v => S(v, "extension") == S(user, "extension")).Select(v => v["audio_file"])
                    .Concat(Arr("callback_cases").SelectMany(k => (JArray)k["attachments"] ?? new JArray()))
                    .FirstOrDefault(a => S(a, "download_url") == req.Path);
            }
            if (file == null) return HttpResponse.Text(404, "Not Found", "text/plain", "not found");
            long.TryParse(S(file, "filesize"), out long size);
            byte[] bytes = Wav(Math.Max(44, size));
            var resp = new HttpResponse { Body = bytes }.With("Content-Type", S(file, "mimetype")).With("Accept-Ranges", "bytes");
            string range = req.Header("Range");
            if (range != null && range.StartsWith("bytes="))
            {
                string[] r = range.Substring(6).Split('-');
                // A suffix range such as bytes=-500 is read here as bytes 0 to 500, while HTTP
                // defines it as the last 500 bytes of the file.
                long from = long.TryParse(r[0], out long a) ? a : 0;
                long to = r.Length > 1 && long.TryParse(r[1], out long b) ? Math.Min(b, bytes.Length - 1) : bytes.Length - 1;
                if (from < bytes.Length && from <= to)
                {
                    resp.Status = 206; resp.Reason = "Partial Content";
                    resp.Body = bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                    resp.With("Content-Range", "bytes " + from + "-" + to + "/" + bytes.Length);
                }
            }
            if (req.Method == "HEAD") resp.Body = new byte[0];
            return resp;
        }

        // A silent 8 kHz 16-bit mono WAV file of the given total size.
        static byte[] Wav(long totalSize)
        {
            int data = (int)(totalSize - 44) & ~1;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
            return ms.ToArray();
        }
    }
}
