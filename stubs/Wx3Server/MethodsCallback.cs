// Stand-in for the PBX: callback lists and cases (via bundled_method_request), case actions, list membership.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        // The attachment object the client requires (all 11 keys), from a stored attachment.
        static JObject AttachmentJson(JToken a)
        {
            long.TryParse(S(a, "filesize"), out long size);
            return new JObject
            {
                ["createdat"] = S(a, "createdat"),
                ["description"] = S(a, "description"),
                ["download_filename"] = S(a, "download_filename"),
                ["download_url"] = S(a, "download_url"),
                ["filesize"] = S(a, "filesize"),
                ["filetype"] = S(a, "filetype"),
                ["filetypedescription"] = S(a, "mimetype").StartsWith("audio/") ? "Audio" : "File",
                ["formatted_filesize"] = (size + 1023) / 1024 + " KB",
                ["icon"] = S(a, "mimetype").StartsWith("audio/") ? "audio" : "file",
                ["id"] = (int?)a["id"] ?? 0,
                ["mimetype"] = S(a, "mimetype"),
            };
        }

        JToken ListById(string id) => Arr("callback_lists").FirstOrDefault(l => S(l, "id") == id);
        static bool ListMember(JToken list, string ext) => ((JArray)list?["members"] ?? new JArray()).Any(x => (string)x == ext);

        JObject ListJson(JToken l) => new JObject
        {
            ["id"] = S(l, "id"),
            ["description"] = S(l, "description"),
            ["pbx_index"] = (string)Data["pbx"]["index"]?.FirstOrDefault() ?? "1",
            ["pbx_name"] = S(Data["pbx"], "name"),
            ["open_cases"] = Arr("callback_cases").Count(c => S(c, "cl_list_id") == S(l, "id") && S(c, "status") == "open"),
            ["members"] = new JArray(((JArray)l["members"] ?? new JArray()).Select(x => new JObject { ["id"] = (string)x, ["name"] = NameOf((string)x) })),
        };

        JObject CaseJson(JToken k)
        {
            string id = S(k, "id");
            int i = 0;
            var o = new JObject();
            foreach (var key in new[] { "announced", "case_color", "cl_list_id", "closed_by", "closed_by_type", "closed_epoch", "created_by", "created_by_type",
                                        "status", "detailed_status", "due_epoch", "due_epoch_end", "init_epoch", "main_contact", "reference", "warning_level" })
                o[key] = S(k, key);
            o["id"] = id;
            o["cl_list_desc"] = S(ListById(S(k, "cl_list_id")), "description");
            o["call_tries"] = new JObject { ["total"] = (int?)k["call_tries"] ?? 0 };
            o["owners_a"] = new JArray(((JArray)k["owners"] ?? new JArray()).Select(x => new JObject
            {
                ["id"] = id + "-" + (++i), ["owner_id"] = (string)x, ["name"] = NameOf((string)x), ["case_id"] = id,
            }));
            o["comments_a"] = new JArray(((JArray)k["comments"] ?? new JArray()).Select(x => new JObject
            {
                ["id"] = S(x, "id"), ["case_id"] = id, ["created_epoch"] = S(x, "created_epoch"), ["author_id"] = S(x, "author_id"),
                ["author_name"] = NameOf(S(x, "author_id")), ["title"] = S(x, "title"), ["text"] = S(x, "text"),
            }));
            o["file_attachments_a"] = new JArray(((JArray)k["attachments"] ?? new JArray()).Select(AttachmentJson));
            return o;
        }

        static List<string> Strings(JToken t) =>
            t == null || t.Type == JTokenType.Null ? null : t is JArray a ? a.Select(x => (string)x).ToList() : new List<string> { (string)t };

        // The cases the filter selects (keys status, id, main_contact, owners, reference, standard_date, start_date, end_date, lists;
        // an empty value selects all), newest first.
        IEnumerable<JToken> FilteredCases(JObject f)
        {
            f = f ?? new JObject();
            var statuses = Strings(f["status"]) ?? new List<string>();
            var lists = Strings(f["lists"]) ?? new List<string>();
            var owners = S(f, "owners").Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
            string id = S(f, "id"), number = S(f, "main_contact"), reference = S(f, "reference");
            long Init(JToken k) => long.TryParse(S(k, "init_epoch"), out long e) ? e : 0;
            long Epoch(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();
            long from = long.MinValue, to = long.MaxValue;
            switch (S(f, "standard_date"))
            {
                case "today": from = Epoch(DateTime.Today); break;
                case "yesterday": from = Epoch(DateTime.Today.AddDays(-1)); to = Epoch(DateTime.Today); break;
                case "adjusted":
                    if (DateTime.TryParse(S(f, "start_date"), out DateTime start)) from = Epoch(start);
                    if (DateTime.TryParse(S(f, "end_date"), out DateTime end)) to = Epoch(end.AddMinutes(1));
                    break;
            }
            return Arr("callback_cases").Where(k => (statuses.Count == 0 || statuses.Contains(S(k, "status")))
                && (lists.Count == 0 || lists.Contains(S(k, "cl_list_id")))
                && (owners.Count == 0 || ((JArray)k["owners"] ?? new JArray()).Any(x => owners.Contains((string)x)))
                && (id == "" || S(k, "id") == id)
                && (number == "" || S(k, "main_contact").Contains(number))
                && (reference == "" || S(k, "reference").IndexOf(reference, StringComparison.OrdinalIgnoreCase) >= 0)
                && Init(k) >= from && Init(k) < to)
                .OrderByDescending(Init);
        }

        void AddCallbackMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["get_callback_lists"] = c =>
            {
                lock (Sync)
                {
                    var filter = ParseOr(c.P("filter"), new JObject()) as JObject ?? new JObject();
                    var ids = Strings(filter["ids"]);
                    return Json(new JObject { ["lists"] = new JArray(Arr("callback_lists").Where(l => ids == null || ids.Contains(S(l, "id"))).Select(ListJson)) });
                }
            };

            bundled["get_callback_cases"] = (c, p) =>
            {
                var filter = ParseOr(p.Count > 0 ? (string)p[0] : "", new JObject()) as JObject;
                int limit = int.TryParse(S(filter, "limit"), out int l) ? l : 50;
                return new JObject { ["cases"] = new JArray(FilteredCases(filter).Take(limit).Select(CaseJson)) };
            };

            bundled["get_callback_dashboard"] = (c, p) =>
            {
                long today = new DateTimeOffset(DateTime.Today).ToUnixTimeSeconds();
                var cases = Arr("callback_cases").ToList();
                long Init(JToken k) => long.TryParse(S(k, "init_epoch"), out long e) ? e : 0;
                return new JObject
                {
                    ["stats"] = new JObject
                    {
                        ["total"] = new JObject { ["open"] = cases.Count(k => S(k, "status") == "open") },
                        ["today"] = new JObject { ["total"] = cases.Count(k => Init(k) >= today) },
                        ["yesterday"] = new JObject { ["total"] = cases.Count(k => Init(k) >= today - 86400 && Init(k) < today) },
                        ["my"] = new JObject { ["owner"] = cases.Count(k => S(k, "status") == "open" && ((JArray)k["owners"] ?? new JArray()).Any(x => (string)x == c.Ext)) },
                    },
                };
            };

            // Runs `action` on the case named by the case_id parameter (a JSON string literal) if the user is a member of its list.
            Func<SoapCall, Action<JToken>, object> caseAction = (c, action) =>
            {
                string listId;
                JObject result;
                lock (Sync)
                {
                    var k = Arr("callback_cases").FirstOrDefault(x => S(x, "id") == Unquote(c.P("case_id")));
                    if (k == null) return Error("Unknown case " + Unquote(c.P("case_id")));
                    if (!ListMember(ListById(S(k, "cl_list_id")), c.Ext)) return Error("You are not a member of this callback list");
                    action(k);
                    listId = S(k, "cl_list_id");
                    result = new JObject { ["cases"] = new JArray(CaseJson(k)) };
                }
                Emit("cl_cases_update", listId);
                Emit("cl_update", listId);
                return Json(result);
            };
            JArray Owners(JToken k) => k["owners"] as JArray ?? (JArray)(k["owners"] = new JArray());

            m["take_callback_case"] = c => caseAction(c, k =>
            {
                if (!Owners(k).Any(x => (string)x == c.Ext)) Owners(k).Add(c.Ext);
                k["detailed_status"] = "in_progress";
            });
            m["resign_callback_case"] = c => caseAction(c, k =>
            {
                foreach (var x in Owners(k).Where(x => (string)x == c.Ext).ToList()) x.Remove();
                if (Owners(k).Count == 0) k["detailed_status"] = "open";
            });
            m["close_callback_case"] = c => caseAction(c, k =>
            {
                k["status"] = "closed"; k["detailed_status"] = "closed";
                k["closed_by"] = c.Ext; k["closed_by_type"] = "extension"; k["closed_epoch"] = Now.ToString();
            });
            m["reopen_callback_case"] = c => caseAction(c, k =>
            {
                k["status"] = "open"; k["detailed_status"] = Owners(k).Count > 0 ? "in_progress" : "open";
                k["closed_by"] = ""; k["closed_by_type"] = ""; k["closed_epoch"] = "";
            });
            m["add_callback_case_comment"] = c => caseAction(c, k =>
            {
                var comment = ParseOr(c.P("comment_o"), new JObject()) as JObject ?? new JObject();
                var comments = k["comments"] as JArray ?? (JArray)(k["comments"] = new JArray());
                comments.Add(new JObject { ["id"] = NextId(), ["created_epoch"] = Now.ToString(), ["author_id"] = c.Ext, ["title"] = S(comment, "title"), ["text"] = S(comment, "text") });
            });
            m["callback_case_preload_call"] = c => caseAction(c, k => k["call_tries"] = ((int?)k["call_tries"] ?? 0) + 1);

            m["delete_callback_case"] = c =>
            {
                string id = Unquote(c.P("case_id")), listId;
                lock (Sync)
                {
                    var k = Arr("callback_cases").FirstOrDefault(x => S(x, "id") == id);
                    if (k == null) return Error("Unknown case " + id);
                    if (S(k, "created_by") != c.Ext && !HasRight(c.User, "callback_case_admin")) return Error("Only the creator can delete this case");
                    listId = S(k, "cl_list_id");
                    k.Remove();
                }
                Emit("cl_cases_update", listId);
                Emit("cl_update", listId);
                return Json(new JObject { ["delete_id"] = id });
            };

            m["save_callback_lists_membership"] = c =>
            {
                var wanted = IdList(c.P("lists")) ?? new List<string>();
                var changed = new List<string>();
                List<string> indexes;
                lock (Sync)
                {
                    foreach (var l in Arr("callback_lists"))
                    {
                        var members = l["members"] as JArray ?? (JArray)(l["members"] = new JArray());
                        bool member = members.Any(x => (string)x == c.Ext), want = wanted.Contains(S(l, "id"));
                        if (member == want) continue;
                        if (want) members.Add(c.Ext); else members.Where(x => (string)x == c.Ext).ToList().ForEach(x => x.Remove());
                        changed.Add(S(l, "id"));
                    }
                    indexes = (Data["pbx"]["index"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
                }
                foreach (var id in changed) Emit("cl_update", id);
                foreach (var i in indexes) Emit("pbx_cls_changed", i);
                return Json(new JObject { ["result"] = "ok" });
            };
        }
    }
}
