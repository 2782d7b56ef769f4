// Stand-in for the PBX: active calls (list, info, hangup, hold, pickup, transfer, bridge, click-to-dial) and the call log.
// A call is {id, number, name, other, other_number, caller, status (Ringing/Up/Hold), mehold, start_time (the data file gives started_seconds_ago), queue}:
// `number` and `other_number` are its two parties; a call waiting in a queue has `queue` set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        JToken CallById(string id) => Arr("calls").FirstOrDefault(c => S(c, "id") == id);
        JToken QueueById(string id) => Arr("queues").FirstOrDefault(q => S(q, "id") == id);
        JToken MemberOf(JToken queue, string ext) => ((JArray)queue?["members"] ?? new JArray()).FirstOrDefault(m => S(m, "extension") == ext);
        static bool IsParty(JToken call, string ext) => S(call, "number") == ext || S(call, "other_number") == ext;

        bool CallVisibleTo(JToken call, string ext) =>
            IsParty(call, ext) || (S(call, "queue") != "" && MemberOf(QueueById(S(call, "queue")), ext) != null);

        JObject CallInfo(JToken call, string ext)
        {
            string queue = S(call, "queue");
            var member = queue == "" ? null : MemberOf(QueueById(queue), ext);
            return new JObject
            {
                ["id"] = S(call, "id"),
                ["cid1"] = S(call, "caller"),
                ["cid2"] = S(call, "caller") == S(call, "number") ? S(call, "other_number") : S(call, "number"),
                ["owner"] = IsParty(call, ext),
                ["validcall"] = true,
                ["spyable"] = false,
                ["hasowner"] = queue == "",
                ["queue"] = queue,
                ["queue_status"] = queue == "" ? "" : member == null ? "Offline" : B(member, "paused") ? "Paused" : "Online",
                ["number"] = S(call, "number"),
                ["name"] = S(call, "name"),
                ["other"] = S(call, "other"),
                ["other_number"] = S(call, "other_number"),
                ["status"] = S(call, "status"),
                ["mehold"] = B(call, "mehold"),
                ["start_time"] = (long?)call["start_time"] ?? 0,
                ["pqueue"] = B(call, "pqueue"),
                ["webrtc_callid"] = S(call, "webrtc_callid"),   // the NS_id of the softphone's SIP call, when the call rings it
            };
        }

        static JObject InvalidCall(string id) => new JObject
        {
            ["id"] = id, ["cid1"] = "", ["cid2"] = "", ["owner"] = false, ["validcall"] = false, ["spyable"] = false, ["hasowner"] = false,
            ["queue"] = "", ["queue_status"] = "", ["number"] = "", ["name"] = "", ["other"] = "", ["other_number"] = "",
            ["status"] = "", ["mehold"] = false, ["start_time"] = 0, ["pqueue"] = false,
        };

        // Sets the party `ext` of a call to `number`.
        void ReplaceParty(JToken call, string ext, string number)
        {
            string side = S(call, "number") == ext ? "number" : "other_number";
            call[side] = number;
            call[side == "number" ? "name" : "other"] = NameOf(number);
        }

        // Emits call_update plus the contact/queue events a call change implies.
        void EmitCallChange(JToken call, string eventName = "call_update", IEnumerable<string> extraExts = null)
        {
            var exts = new HashSet<string> { S(call, "number"), S(call, "other_number") };
            if (extraExts != null) exts.UnionWith(extraExts);
            Emit(eventName, S(call, "id"));
            foreach (var e in exts) lock (Sync) if (User(e) != null) EmitContact(e);
            if (S(call, "queue") != "") Emit("queue_update", S(call, "queue"));
        }

        void LogCall(JToken call)
        {
            bool answered = S(call, "status") == "Up" || S(call, "status") == "Hold";
            long start = (long?)call["start_time"] ?? Now;
            string duration = answered ? Math.Max(0, Now - start).ToString() : "0";
            var entries = new List<(string ext, string state, string otherName, string otherNumber)>();
            if (S(call, "queue") != "")
            {
                foreach (var m in (JArray)QueueById(S(call, "queue"))?["members"] ?? new JArray())
                    entries.Add((S(m, "extension"), "queue_call_missed", S(call, "name"), S(call, "number")));
            }
            else
            {
                foreach (var side in new[] { ("number", "other", "other_number"), ("other_number", "name", "number") })
                {
                    string ext = S(call, side.Item1);
                    if (User(ext) == null) continue;
                    bool incoming = S(call, "caller") != ext;
                    string state = incoming ? (answered ? "incoming" : "incoming_missed") : (answered ? "outgoing" : "outgoing_unanswered");
                    entries.Add((ext, state, S(call, side.Item2), S(call, side.Item3)));
                }
            }
            foreach (var e in entries)
            {
                Arr("calllog").Insert(0, new JObject
                {
                    ["callid"] = "cl-" + NextId(), ["extension"] = e.ext, ["state"] = e.state, ["init_epoch"] = start, ["duration"] = duration,
                    ["other_party_name"] = e.otherName, ["other_party_number"] = e.otherNumber,
                    ["answered_by_name"] = answered ? NameOf(e.ext) : "", ["answered_by_number"] = answered ? e.ext : "",
                });
            }
            foreach (var e in entries.Select(x => x.ext).Distinct()) Emit("calllog_update", e);
        }

        // Creates a call from `ext` to `number`, ringing; call_start goes to both parties' extensions.
        // As in a queue call, `number` is the far party (the client finds its attended call by the dialled number there).
        JObject NewCall(string ext, string number)
        {
            string id;
            do id = "call-" + NextId(); while (CallById(id) != null);   // not one of the data file's calls
            var call = new JObject
            {
                ["id"] = id, ["number"] = number, ["name"] = NameOf(number), ["other"] = NameOf(ext), ["other_number"] = ext,
                ["caller"] = ext, ["status"] = "Ringing", ["mehold"] = false, ["start_time"] = Now, ["queue"] = "", ["pqueue"] = false,
            };
            Arr("calls").Add(call);
            Emit("call_start", ext, (string)call["id"]);
            if (User(number) != null) Emit("call_start", number, (string)call["id"]);
            EmitCallChange(call);
            if (AnswerSeconds > 0 && (bool?)User(number)?["online"] == true)   // the online extension's phone answers
                Task.Delay(AnswerSeconds * 1000).ContinueWith(t =>
                {
                    lock (Sync)
                    {
                        if (CallById(id) != call || S(call, "status") != "Ringing") return;
                        call["status"] = "Up";
                        call["start_time"] = Now;
                        EmitCallChange(call);
                    }
                });
            return call;
        }

        void AddCallMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["list_calls"] = c =>
            {
                lock (Sync) return Json(new JArray(Arr("calls").Where(x => CallVisibleTo(x, c.Ext)).Select(x => S(x, "id"))));
            };

            m["get_calls_info"] = c =>
            {
                lock (Sync)
                    return Json(new JArray((IdList(c.P("calls")) ?? new List<string>()).Select(id =>
                    {
                        var call = CallById(id);
                        return call != null && CallVisibleTo(call, c.Ext) ? CallInfo(call, c.Ext) : InvalidCall(id);
                    })));
            };

            m["call_hangup"] = c =>
            {
                lock (Sync)
                {
                    var call = CallById(c.P("call_id"));
                    if (call == null || !CallVisibleTo(call, c.Ext)) return null;
                    LogCall(call);
                    call.Remove();
                    EmitCallChange(call, "call_terminated");
                }
                return null;
            };

            m["call_hold"] = c =>
            {
                lock (Sync)
                {
                    var call = CallById(c.P("call_id"));
                    if (call == null || !IsParty(call, c.Ext)) return null;
                    call["status"] = "Hold";
                    call["mehold"] = true;
                    EmitCallChange(call);
                }
                return null;
            };

            m["call_pickup"] = c =>
            {
                lock (Sync)
                {
                    var call = CallById(c.P("call_id"));
                    if (call == null || !CallVisibleTo(call, c.Ext)) return null;
                    string queue = S(call, "queue");
                    if (queue != "")
                    {
                        call["other"] = S(c.User, "name");
                        call["other_number"] = c.Ext;
                        call["queue"] = "";
                        call["start_time"] = Now;
                    }
                    else if (S(call, "status") == "Ringing") call["start_time"] = Now;
                    call["status"] = "Up";
                    call["mehold"] = false;
                    EmitCallChange(call);
                    if (queue != "") Emit("queue_update", queue);
                }
                return null;
            };

            m["call_transfer"] = c =>
            {
                lock (Sync)
                {
                    var call = CallById(c.P("call_id"));
                    string dest = c.P("destination");
                    if (call == null || !IsParty(call, c.Ext) || dest == "") return Json(new JObject { ["error"] = "Cannot transfer" });
                    EmitCallChange(call, "call_terminated");
                    ReplaceParty(call, c.Ext, dest);
                    call["status"] = "Ringing";
                    call["mehold"] = false;
                    if (User(dest) != null) Emit("call_start", dest, S(call, "id"));
                    EmitCallChange(call, "call_update", new[] { c.Ext });
                    return Json(new JObject { ["result"] = "ok" });
                }
            };

            m["call_bridge"] = c =>
            {
                lock (Sync)
                {
                    var a = CallById(c.P("call1_id"));
                    var b = CallById(c.P("call2_id"));
                    if (a == null || b == null || a == b || !IsParty(a, c.Ext) || !IsParty(b, c.Ext)) return Json(new JObject { ["error"] = "Cannot bridge" });
                    string other = S(b, "number") == c.Ext ? S(b, "other_number") : S(b, "number");
                    b.Remove();
                    EmitCallChange(b, "call_terminated");
                    EmitCallChange(a, "call_terminated");
                    ReplaceParty(a, c.Ext, other);
                    a["status"] = "Up";
                    a["mehold"] = false;
                    EmitCallChange(a, "call_update", new[] { c.Ext });
                    return Json(new JObject { ["result"] = "ok" });
                }
            };

            m["preload_call"] = c =>
            {
                lock (Sync)
                {
                    var p = ParseOr(c.P("string"), new JObject()) as JObject ?? new JObject();
                    string number = S(p, "number");
                    if (number == "") return Json(new JObject { ["error"] = "No number", ["preloaded_ok"] = "false", ["pbxnumber"] = "false" });
                    NewCall(c.Ext, number);
                    // the phone dials in: "you call PBX" (DISA command) or "PBX calls you" without redirect
                    bool phoneDialsIn = Truthy(p["preloaddisacommand"]) || Truthy(p["noredirect"]);
                    return Json(new JObject { ["error"] = "false", ["preloaded_ok"] = "true", ["pbxnumber"] = phoneDialsIn ? S(Data["pbx"], "preload_number") : "false" });
                }
            };

            m["load_dtmf_number"] = c =>
            {
                lock (Sync) return Json(new JValue(S(Data["pbx"], "dtmf_number")));
            };

            m["get_call_log"] = c =>
            {
                lock (Sync)
                {
                    string ext = c.P("extension") == "" ? c.Ext : c.P("extension");
                    var logs = Arr("calllog").Where(e => S(e, "extension") == ext).OrderByDescending(e => (long?)e["init_epoch"] ?? 0).Take(100)
                        .Select(e => new JObject
                        {
                            ["callid"] = S(e, "callid"), ["state"] = S(e, "state"), ["init_epoch"] = (long?)e["init_epoch"] ?? 0, ["duration"] = S(e, "duration"),
                            ["other_party_name"] = S(e, "other_party_name"), ["other_party_number"] = S(e, "other_party_number"),
                            ["answered_by_name"] = S(e, "answered_by_name"), ["answered_by_number"] = S(e, "answered_by_number"),
                        });
                    return Json(new JObject { ["calllogs"] = new JArray(logs), ["last_epoch"] = Now.ToString(), ["ext_rights_changed"] = false });
                }
            };

            m["get_detail_call_log"] = c =>
            {
                lock (Sync)
                {
                    var e = Arr("calllog").FirstOrDefault(x => S(x, "callid") == c.P("callid"));
                    if (e == null) return "[]";
                    long init = (long?)e["init_epoch"] ?? 0;
                    int.TryParse(S(e, "duration"), out int duration);
                    bool outgoing = S(e, "state").StartsWith("outgoing");
                    bool answered = S(e, "answered_by_number") != "";
                    string to = answered ? S(e, "answered_by_number") : S(e, "extension");
                    return Json(new JArray(new JObject
                    {
                        ["from"] = outgoing ? S(e, "extension") : S(e, "other_party_number"),
                        ["to"] = outgoing ? S(e, "other_party_number") : to,
                        ["duration"] = S(e, "duration"),
                        ["init"] = init,
                        ["connect"] = answered ? init : 0,
                        ["end"] = init + duration,
                    }));
                }
            };
        }
    }
}
