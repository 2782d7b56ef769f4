// Stand-in for the PBX: contacts (users and phonebook), groups, status, advanced settings, photos, bundled_method_request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        // Methods callable inside bundled_method_request: (caller, positional parameters) → the "result" value.
        readonly Dictionary<string, Func<SoapCall, JArray, JToken>> bundled = new Dictionary<string, Func<SoapCall, JArray, JToken>>();

        static bool Truthy(JToken t) =>
            t != null && (t.Type == JTokenType.Boolean ? (bool)t : new[] { "1", "true", "yes" }.Contains(((string)t ?? "").ToLowerInvariant()));

        // The user's presence as the client's icons know it: available, busy, offline, ringing, forward, away.
        string PresenceOf(JObject u)
        {
            string ext = S(u, "extension");
            if (!B(u, "online")) return "offline";
            if (S(u, "forward_number") != "") return "forward";
            var calls = Arr("calls").Where(c => S(c, "number") == ext || S(c, "other_number") == ext).ToList();
            if (calls.Any(c => S(c, "status") == "Up" || S(c, "status") == "Hold")) return "busy";
            if (calls.Any()) return "ringing";
            return S(u, "status_raw") == "0" || S(u, "status_raw") == "" ? "available" : "away";
        }

        JObject UserContact(JObject u, JObject viewer)
        {
            string ext = S(u, "extension");
            var o = new JObject
            {
                ["id"] = "extension_" + ext,
                ["extension"] = ext,
                ["favorite"] = viewer["favorites"] is JArray f && f.Any(x => (string)x == ext),
                ["name"] = S(u, "name"),
                ["givenname"] = S(u, "givenname"),
                ["surname"] = S(u, "surname"),
                ["notice"] = S(u, "notice"),
                ["status_raw"] = S(u, "status_raw"),
                ["status"] = PresenceOf(u),
                ["status_text"] = S(u, "status_text"),
                ["forward_number"] = S(u, "forward_number"),
                ["last_forward"] = S(u, "last_forward"),
                ["return_time"] = S(u, "return_time"),
                ["return_time_epoch"] = S(u, "return_time_epoch"),
                ["parkedcalls"] = (int?)u["parkedcalls"] ?? 0,
                ["voicemail"] = B(u, "voicemail"),
                ["device_profile"] = S(u, "device_profile"),
                ["settings_profile"] = S(u, "settings_profile") == "" ? "0" : S(u, "settings_profile"),
                ["profile_name"] = S(u, "profile_name"),
                ["photo_filename"] = S(u, "photo_filename"),
                ["groups"] = new JArray(((JArray)u["groups"] ?? new JArray()).Select(g => new JObject { ["id"] = (string)g })),
                ["fields"] = u["fields"] ?? new JArray(),
            };
            return o;
        }

        static JObject PhonebookContact(JToken p) => new JObject
        {
            ["id"] = "phonebook_" + S(p, "id"),
            ["extension"] = "",
            ["favorite"] = false,
            ["name"] = S(p, "name"),
            ["notice"] = S(p, "notice"),
            ["status_raw"] = "", ["status"] = "", ["status_text"] = "",
            ["forward_number"] = "", ["last_forward"] = "", ["return_time"] = "",
            ["parkedcalls"] = 0,
            ["voicemail"] = false,
            ["owner"] = S(p, "owner"),
            ["photo_filename"] = S(p, "photo_filename"),
            ["groups"] = new JArray(),
            ["fields"] = p["fields"] ?? new JArray(),
        };

        JObject UpdateInfo(string kind) =>
            new JObject { ["time"] = Now.ToString(), ["id"] = (Data[kind + "_change_id"] ?? "1").ToString() };

        void Changed(string kind) => Data[kind + "_change_id"] = ((int?)Data[kind + "_change_id"] ?? 1) + 1;

        // A display name for a number or extension: user, then phonebook.
        string NameOf(string number)
        {
            var u = User(number);
            if (u != null) return S(u, "name");
            var p = Arr("phonebook").FirstOrDefault(e => ((JArray)e["fields"] ?? new JArray()).Any(f => S(f, "data") == number));
            return p == null ? "" : S(p, "name");
        }

        void EmitContact(string ext) => Emit("contact_update", "extension_" + ext);

        void AddContactMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["get_groups"] = c =>
            {
                lock (Sync) return Json(new JArray(Arr("groups").OrderBy(g => (int?)g["priority"] ?? 0).Select(g => new JObject
                {
                    ["id"] = S(g, "id"), ["name"] = S(g, "name"), ["priority"] = (int?)g["priority"] ?? 0, ["visible"] = B(g, "visible"),
                })));
            };

            m["get_extension_info"] = c =>
            {
                lock (Sync)
                {
                    var ids = IdList(c.P("contacts"));
                    var contacts = new JObject();
                    foreach (JObject u in Arr("users"))
                    {
                        var contact = UserContact(u, c.User);
                        if (ids == null || ids.Count == 0 || ids.Contains((string)contact["id"])) contacts[(string)contact["id"]] = contact;
                    }
                    return Json(new JObject { ["contacts"] = contacts, ["last_update_info"] = UpdateInfo("users"), ["ext_rights_changed"] = false, ["exts_changed"] = false });
                }
            };

            m["get_phonebook_info"] = c =>
            {
                lock (Sync)
                {
                    var extra = ParseOr(c.P("extra"), new JObject()) as JObject ?? new JObject();
                    bool own = Truthy(extra["get_private_contacts"]);
                    var contacts = new JObject();
                    foreach (var p in Arr("phonebook"))
                        if (S(p, "owner") == "" || (own && S(p, "owner") == c.Ext))
                            contacts["phonebook_" + S(p, "id")] = PhonebookContact(p);
                    return Json(new JObject { ["contacts"] = contacts, ["last_update_info"] = UpdateInfo("phonebook"), ["pb_changed"] = false });
                }
            };

            m["bundled_method_request"] = c =>
            {
                var result = new JObject();
                foreach (var r in ParseOr(c.P("method_requests"), new JArray()) as JArray ?? new JArray())
                {
                    string name = S(r, "method_name");
                    var pars = r["parameters"] as JArray ?? new JArray();
                    lock (Sync)
                        result[name] = bundled.TryGetValue(name, out var f)
                            ? new JObject { ["result"] = f(c, pars) }
                            : new JObject { ["error"] = "Unknown method " + name };
                }
                return Json(result);
            };

            bundled["get_advanced_settings"] = (c, p) =>
            {
                JObject u = User(p.Count > 0 ? (string)p[0] : c.Ext) ?? c.User;
                var a = u["advanced_settings"] as JObject ?? new JObject();
                return new JObject
                {
                    ["mex_devices"] = new JArray(Arr("devices").Where(d => S(d, "extension") == S(u, "extension") && S(d, "type") == "me").Select(d => new JObject
                    {
                        ["id"] = S(d, "id"), ["number"] = S(d, "number"), ["description"] = S(d, "description"), ["mex_active"] = S(d, "id") == S(a, "mex_device"),
                    })),
                    ["follow_pbx_status"] = B(a, "follow_pbx_status"),
                    ["all_mes_directtoext"] = S(a, "all_mes_directtoext") == "" ? "NO" : S(a, "all_mes_directtoext"),
                    ["use_call_info"] = B(a, "use_call_info"),
                    ["outgoing_number"] = S(a, "outgoing_number"),
                };
            };
            bundled["get_outgoing_numbers"] = (c, p) => new JArray(Arr("outgoing_numbers").Select(n => new JObject { ["id"] = S(n, "id"), ["number"] = S(n, "number") }));

            m["set_advanced_settings"] = c =>
            {
                lock (Sync)
                {
                    JObject u = User(c.P("extension"));
                    if (u == null || (u != c.User && !HasRight(c.User, "contactcard_write_others"))) return false;
                    var a = u["advanced_settings"] as JObject ?? (JObject)(u["advanced_settings"] = new JObject());
                    var s = ParseOr(c.P("settings"), new JObject()) as JObject ?? new JObject();
                    foreach (var kv in s)
                    {
                        if (kv.Key == "follow_pbx_status" || kv.Key == "use_call_info") a[kv.Key] = Truthy(kv.Value);
                        else a[kv.Key] = (string)kv.Value;
                    }
                    return true;
                }
            };

            m["set_contact_info"] = c =>
            {
                lock (Sync)
                {
                    string id = c.P("contact_id");
                    JObject u = id.StartsWith("extension_") ? User(id.Substring(10)) : null;
                    if (u == null) return Json(new JObject { ["error"] = "Unknown contact " + id });
                    if (u != c.User && !HasRight(c.User, "contactcard_write_others")) return Json(new JObject { ["error"] = "Not allowed" });
                    string status = c.P("status") == "" ? "0" : c.P("status");
                    string profile = c.P("profile") == "" ? "0" : c.P("profile");
                    u["forward_number"] = c.P("forward");
                    if (c.P("forward") != "") u["last_forward"] = c.P("forward");
                    u["status_raw"] = status;
                    var mapping = Arr("status_mappings").FirstOrDefault(x => S(x, "status_id") == status && S(x, "parsed_profile") == profile);
                    var plain = Arr("statuses").FirstOrDefault(x => S(x, "key") == status);
                    u["status_text"] = status == "0" ? "" : mapping != null ? S(mapping, "status_name") : S(plain, "value");
                    u["settings_profile"] = profile;
                    u["profile_name"] = profile == "0" ? "" : mapping != null ? S(mapping, "mapping_description") : "";
                    string rt = c.P("return_time");   // "yyyy-MM-dd HH:mm" or "unix<epoch>" (the app's return-time chooser)
                    DateTimeOffset? back = rt.StartsWith("unix") && long.TryParse(rt.Substring(4), out long epoch) ? DateTimeOffset.FromUnixTimeSeconds(epoch)
                        : DateTime.TryParseExact(rt, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t) ? new DateTimeOffset(t) : (DateTimeOffset?)null;
                    u["return_time"] = back?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? rt;
                    u["return_time_epoch"] = back?.ToUnixTimeSeconds().ToString() ?? "";
                    u["notice"] = c.P("notice");
                    Changed("users");
                }
                EmitContact(c.P("contact_id").Substring(10));
                return Json(new JObject { ["result"] = "ok" });
            };

            m["get_profile_status_mappings"] = c =>
            {
                lock (Sync) return Json(new JObject { ["profile_status_mappings"] = Data["status_mappings"] ?? new JArray() });
            };

            Func<SoapCall, bool, object> favorite = (c, on) =>
            {
                lock (Sync)
                {
                    string id = c.P("contact_id");
                    if (!id.StartsWith("extension_") || User(id.Substring(10)) == null) return Json(new JObject { ["error"] = "Unknown contact " + id });
                    var favs = c.User["favorites"] as JArray ?? (JArray)(c.User["favorites"] = new JArray());
                    foreach (var x in favs.Where(x => (string)x == id.Substring(10)).ToList()) x.Remove();
                    if (on) favs.Add(id.Substring(10));
                    return id;
                }
            };
            m["favorite_contact"] = c => favorite(c, true);
            m["unfavorite_contact"] = c => favorite(c, false);

            m["set_group_visible"] = c =>
            {
                lock (Sync) { var g = Arr("groups").FirstOrDefault(x => S(x, "id") == c.P("groupid")); if (g != null) g["visible"] = c.PBool("visible"); }
                EmitToAll("groups_update");
                return null;
            };
            m["set_group_priority"] = c =>
            {
                lock (Sync)
                {
                    var g = Arr("groups").FirstOrDefault(x => S(x, "id") == c.P("groupid"));
                    // The group takes the new place; the group that held it takes the old one.
                    var other = Arr("groups").FirstOrDefault(x => x != g && (int?)x["priority"] == c.PInt("priority"));
                    if (g != null && other != null) other["priority"] = g["priority"];
                    if (g != null) g["priority"] = c.PInt("priority");
                }
                EmitToAll("groups_update");
                return null;
            };

            m["download_images"] = c =>
            {
                lock (Sync)
                {
                    var photos = Data["photos"] as JObject ?? new JObject();
                    var names = IdList(c.P("filenames_array")) ?? new List<string>();
                    return Json(new JObject
                    {
                        ["images"] = new JArray(names.Select(n => photos[n] != null
                            ? new JObject { ["name"] = n, ["image_data"] = (string)photos[n] }
                            : new JObject { ["name"] = n, ["error"] = "File not found" })),
                    });
                }
            };

            m["update_photo"] = c =>
            {
                string ext = (string)(ParseOr(c.P("contact_info"), null) as JObject)?["extension"] ?? c.Ext;   // {"extension": "<ext>"}: whose photo
                lock (Sync)
                {
                    JObject u = User(ext);
                    if (u == null) return Json(new JObject { ["error"] = "Unknown extension " + ext });
                    if (u != c.User && !HasRight(c.User, "contactcard_write_others")) return Json(new JObject { ["error"] = "Not allowed" });
                    string name = "photo_" + ext + "_" + NextId() + ".jpg";
                    var photos = Data["photos"] as JObject ?? (JObject)(Data["photos"] = new JObject());
                    photos[name] = c.P("image64");
                    u["photo_filename"] = name;
                }
                EmitContact(ext);
                return "{}";
            };
        }

        // Events whose object is a user's own extension (groups_update, exts_changed, ...) go to every user.
        void EmitToAll(string name, string data = "")
        {
            List<string> exts;
            lock (Sync) exts = Arr("users").Select(u => S(u, "extension")).ToList();
            foreach (var e in exts) Emit(name, e, data);
        }
    }
}
