// Stand-in for the PBX: priority lists (whitelists) and the app's push token.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        JObject WhitelistJson(JToken l) => new JObject
        {
            ["id"] = (int?)l["id"] ?? 0,
            ["name"] = S(l, "name"),
            ["active"] = (int?)l["active"] ?? 0,
            ["auto_pbx_priority"] = (int?)l["auto_pbx_priority"] ?? 0,
            ["numbers"] = new JArray(((JArray)l["numbers"] ?? new JArray()).Select(n => new JObject { ["name"] = S(n, "name"), ["prefix"] = S(n, "prefix"), ["number"] = S(n, "number") })),
            ["users"] = new JArray(((JArray)l["users"] ?? new JArray()).Select(u => new JObject { ["name"] = NameOf((string)u), ["extension"] = (string)u })),
        };

        static string Ok(JToken result = null) => Json(new JObject { ["result"] = result ?? "ok" });

        void AddSettingsMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            // Runs `f` on the caller's list named by the list_id parameter.
            Func<SoapCall, Func<JToken, string>, object> onList = (c, f) =>
            {
                lock (Sync)
                {
                    var l = Arr("whitelists").FirstOrDefault(x => S(x, "id") == c.P("list_id") && S(x, "owner") == c.Ext);
                    return l == null ? Error("Unknown list " + c.P("list_id")) : f(l);
                }
            };
            JArray Numbers(JToken l) => l["numbers"] as JArray ?? (JArray)(l["numbers"] = new JArray());
            JArray Users(JToken l) => l["users"] as JArray ?? (JArray)(l["users"] = new JArray());
            JToken FindNumber(JToken l, SoapCall c) => Numbers(l).FirstOrDefault(n =>
                S(n, "prefix").TrimStart('+') == c.P("entry_prefix").TrimStart('+') && S(n, "number") == c.P("entry_number"));

            m["whitelists_get"] = c =>
            {
                string ext = ExtParam(c);
                lock (Sync) return Json(new JObject { ["result"] = new JArray(Arr("whitelists").Where(l => S(l, "owner") == ext).Select(WhitelistJson)) });
            };
            m["whitelist_create"] = c =>
            {
                lock (Sync)
                {
                    if (c.P("list_name") == "") return Error("Name missing");
                    int id = Arr("whitelists").Select(l => (int?)l["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                    Arr("whitelists").Add(new JObject
                    {
                        ["id"] = id, ["owner"] = c.Ext, ["name"] = c.P("list_name"), ["active"] = 0, ["auto_pbx_priority"] = 0, ["numbers"] = new JArray(), ["users"] = new JArray(),
                    });
                    return Json(new JObject { ["list_id"] = id.ToString() });
                }
            };
            m["whitelist_delete"] = c => onList(c, l => { l.Remove(); return Ok(); });
            m["whitelist_rename"] = c => onList(c, l => { l["name"] = c.P("new_name"); return Ok(); });
            m["whitelist_set_activation"] = c => onList(c, l =>
            {
                int on = c.PInt("activation");
                if (on == 1) foreach (var o in Arr("whitelists").Where(x => S(x, "owner") == c.Ext)) o["active"] = 0;
                l["active"] = on;
                return Ok();
            });
            m["whitelist_set_autopbxpriority"] = c => onList(c, l => { l["auto_pbx_priority"] = c.PInt("auto_pbx_prio"); return Ok(); });
            m["whitelist_add_number"] = c => onList(c, l =>
            {
                if (c.P("entry_number") == "") return Error("Number missing");
                if (FindNumber(l, c) != null) return Error("Number already in list");
                Numbers(l).Add(new JObject { ["name"] = c.P("entry_name"), ["prefix"] = c.P("entry_prefix").TrimStart('+'), ["number"] = c.P("entry_number") });
                return Ok();
            });
            m["whitelist_remove_number"] = c => onList(c, l =>
            {
                var n = FindNumber(l, c);
                if (n == null) return Error("Unknown number");
                n.Remove();
                return Ok();
            });
            m["whitelist_rename_number"] = c => onList(c, l =>
            {
                var n = FindNumber(l, c);
                if (n == null) return Error("Unknown number");
                n["name"] = c.P("new_name");
                return Ok();
            });
            m["whitelist_add_extensions"] = c => onList(c, l =>
            {
                int added = 0;
                foreach (var e in IdList(c.P("extensions")) ?? new List<string>())
                    if (User(e) != null && !Users(l).Any(x => (string)x == e)) { Users(l).Add(e); added++; }
                return Ok(added);
            });
            m["whitelist_remove_extension"] = c => onList(c, l =>
            {
                var u = Users(l).FirstOrDefault(x => (string)x == c.P("extension"));
                if (u == null) return Error("Unknown extension");
                u.Remove();
                return Ok();
            });
            m["whitelist_get_extensions"] = c => onList(c, l => Ok(WhitelistJson(l)["users"]));

            m["delete_device_push_token"] = c =>
            {
                lock (Sync)
                {
                    var s = ParseOr(c.P("settings"), new JObject()) as JObject ?? new JObject();
                    if (!PushTokens(c.User).Remove(S(s, "token"))) return Error("Unknown token");
                    return Ok();
                }
            };
            m["update_device_push_token"] = c =>
            {
                lock (Sync)
                {
                    if (ParseOr(c.P("settings"), null) is JObject s) PushTokens(c.User)[S(s, "token")] = s;
                    return "{}";
                }
            };
        }

        // A user's push tokens, one a device, by token
        static JObject PushTokens(JToken user) => user["push_tokens"] as JObject ?? (JObject)(user["push_tokens"] = new JObject());
    }
}
