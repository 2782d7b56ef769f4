// Stand-in for the PBX: queues (info, log in/out, pause/unpause, members not logged on).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        JObject QueueInfo(JToken q) => new JObject
        {
            ["id"] = S(q, "id"),
            ["name"] = S(q, "name"),
            ["extension"] = S(q, "extension"),
            ["callsInQueue"] = Arr("calls").Count(c => S(c, "queue") == S(q, "id")),
            ["members"] = new JArray(((JArray)q["members"] ?? new JArray()).Select(mb => new JObject { ["id"] = "extension_" + S(mb, "extension"), ["paused"] = B(mb, "paused") })),
        };

        // Applies `change` to the member `ext` of the queues (all queues when queueId is null); returns the queues changed.
        List<string> ChangeMembership(SoapCall c, string queueId, string ext, Action<JToken, JArray, JToken> change)
        {
            var changed = new List<string>();
            if (ext != c.Ext && !HasRight(c.User, "queues_update_members")) return changed;
            if (User(ext) == null) return changed;
            foreach (var q in Arr("queues").Where(x => queueId == null || S(x, "id") == queueId))
            {
                var members = q["members"] as JArray ?? (JArray)(q["members"] = new JArray());
                change(q, members, MemberOf(q, ext));
                changed.Add(S(q, "id"));
            }
            return changed;
        }

        void EmitQueues(IEnumerable<string> ids, string ext)
        {
            foreach (var id in ids) Emit("queue_update", id);
            lock (Sync) if (User(ext) != null) EmitContact(ext);
        }

        void AddQueueMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["get_queues_info"] = c =>
            {
                lock (Sync)
                {
                    var ids = IdList(c.P("queues")) ?? new List<string>();
                    var queues = Arr("queues").Where(q => ids.Contains(S(q, "id"))).ToList();
                    if (queues.Count == 0) queues = Arr("queues").ToList();
                    return Json(new JObject
                    {
                        ["queues"] = new JArray(queues.Select(QueueInfo)),
                        ["last_update_info"] = UpdateInfo("queues"),
                        ["ext_rights_changed"] = false,
                        ["queues_changed"] = false,
                    });
                }
            };

            Func<SoapCall, string, string, string> doLogin = (c, queueId, ext) =>
            {
                var changed = ChangeMembership(c, queueId, ext, (q, members, mb) => { if (mb == null) members.Add(new JObject { ["extension"] = ext, ["paused"] = false }); });
                EmitQueues(changed, ext);
                return queueId ?? Json(new JArray(changed));
            };
            Func<SoapCall, string, string, string> doLogout = (c, queueId, ext) =>
            {
                var changed = ChangeMembership(c, queueId, ext, (q, members, mb) => mb?.Remove());
                EmitQueues(changed, ext);
                return queueId ?? Json(new JArray(changed));
            };
            Func<SoapCall, bool, object> pause = (c, paused) =>
            {
                bool all = c.PBool("all");
                string ext = c.P("extension") == "" ? c.Ext : c.P("extension");
                var changed = ChangeMembership(c, all ? null : c.P("queue_id"), ext, (q, members, mb) => { if (mb != null) mb["paused"] = paused; });
                EmitQueues(changed, ext);
                return all ? "all" : c.P("queue_id");
            };

            m["login_to_queue"] = c => { lock (Sync) return doLogin(c, c.P("queue_id"), c.P("extension")); };
            m["logout_from_queue"] = c => { lock (Sync) return doLogout(c, c.P("queue_id"), c.P("extension")); };
            m["login_to_all_queues"] = c => { lock (Sync) return doLogin(c, null, c.P("extension")); };
            m["logout_from_all_queues"] = c => { lock (Sync) return doLogout(c, null, c.P("extension")); };
            m["pause_in_queue"] = c => { lock (Sync) return pause(c, true); };
            m["unpause_in_queue"] = c => { lock (Sync) return pause(c, false); };

            m["get_notloggedon_users"] = c =>
            {
                lock (Sync)
                {
                    var q = QueueById(c.P("queue_id"));
                    return Json(new JArray(Arr("users").Select(u => S(u, "extension")).Where(e => q != null && MemberOf(q, e) == null)));
                }
            };
        }
    }
}
