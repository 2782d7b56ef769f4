// Stand-in for the PBX: devices, device profiles (global and custom), profile-to-queue mappings, the softphone account
// (get_webrtc_device) and its push registration (/pushapi/handler.php).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        static readonly string[] PrivateDeviceKeys = { "extension", "mobile", "secret" };

        static JObject DeviceJson(JToken d)
        {
            var o = (JObject)d.DeepClone();
            foreach (var k in PrivateDeviceKeys) o.Remove(k);
            return o;
        }

        JObject Profiles() => Data["profiles"] as JObject ?? (JObject)(Data["profiles"] = new JObject { ["global"] = new JArray(), ["custom"] = new JArray() });
        JArray GlobalProfiles => Profiles()["global"] as JArray ?? (JArray)(Profiles()["global"] = new JArray());
        JArray CustomProfiles => Profiles()["custom"] as JArray ?? (JArray)(Profiles()["custom"] = new JArray());

        JObject ProfilesJson(string ext, List<string> ids) => new JObject
        {
            ["global"] = new JArray(GlobalProfiles.Where(p => ids == null || ids.Contains(S(p, "id"))).Select(p => p.DeepClone())),
            ["custom"] = new JArray(CustomProfiles.Where(p => S(p, "extension") == ext && (ids == null || ids.Contains(S(p, "id")))).Select(p => p.DeepClone())),
        };

        static JObject DataResult(string id) => new JObject { ["data"] = id };
        static string Error(string text) => Json(new JObject { ["error"] = text });

        string ExtParam(SoapCall c) => c.P("extension") == "" ? c.Ext : c.P("extension");

        void AddDeviceMethods(Dictionary<string, Func<SoapCall, object>> m)
        {
            m["get_devices"] = c =>
            {
                lock (Sync)
                {
                    string ext = ExtParam(c);
                    var opt = ParseOr(c.P("options"), new JObject()) as JObject ?? new JObject();
                    var keys = (opt["devices"] as JArray)?.Select(x => (string)x).ToList();
                    var devices = Arr("devices").Where(d => S(d, "extension") == ext && (c.P("type") == "" || S(d, "type") == c.P("type"))
                        && (keys == null || keys.Contains(S(d, "type") + "_" + S(d, "id"))));
                    var o = new JObject { ["devices"] = new JArray(devices.Select(DeviceJson)) };
                    if (c.PBool("include_profiles")) o["profiles"] = ProfilesJson(ext, null);
                    return Json(o);
                }
            };

            m["get_device_profiles"] = c =>
            {
                lock (Sync)
                {
                    var opt = ParseOr(c.P("options"), new JObject()) as JObject ?? new JObject();
                    var p = opt["profiles"];
                    var ids = p == null ? null : p is JArray a ? a.Select(x => (string)x).ToList() : new List<string> { (string)p };
                    return Json(new JObject { ["profiles"] = ProfilesJson(ExtParam(c), ids) });
                }
            };

            m["activate_device_profile"] = c =>
            {
                string ext = ExtParam(c), id = c.P("device_profile_id");
                lock (Sync)
                {
                    JObject u = User(ext);
                    if (u == null || (u != c.User && !HasRight(c.User, "contactcard_write_others"))) return Error("Not allowed");
                    if (!GlobalProfiles.Concat(CustomProfiles.Where(p => S(p, "extension") == ext)).Any(p => S(p, "id") == id)) return Error("Unknown profile " + id);
                    u["device_profile"] = id;
                }
                EmitContact(ext);
                return Json(DataResult(id));
            };

            m["create_device_profile"] = c =>
            {
                string ext = ExtParam(c), id;
                lock (Sync)
                {
                    var p = ParseOr(c.P("device_profile"), new JObject()) as JObject ?? new JObject();
                    if (S(p, "name") == "") return Error("Name missing");
                    id = (GlobalProfiles.Concat(CustomProfiles).Select(x => int.TryParse(S(x, "id"), out int i) ? i : 0).DefaultIfEmpty(0).Max() + 1).ToString();
                    CustomProfiles.Add(new JObject
                    {
                        ["id"] = id, ["name"] = S(p, "name"), ["extension"] = ext,
                        ["global_profile_fallback"] = S(GlobalProfiles.FirstOrDefault(), "id"),
                        ["settings"] = new JArray(Arr("devices").Where(d => S(d, "extension") == ext).Select(d => new JObject
                        {
                            ["device_type"] = S(d, "type_in_profiles") == "" ? S(d, "type") : S(d, "type_in_profiles"),
                            ["device_id"] = S(d, "id"), ["delay"] = "0", ["receive_calls"] = "1",
                        })),
                    });
                }
                Emit("device_profiles_changed", ext);
                return Json(DataResult(id));
            };

            m["save_device_profile"] = c =>
            {
                string ext = ExtParam(c), id;
                lock (Sync)
                {
                    var p = ParseOr(c.P("device_profile"), new JObject()) as JObject ?? new JObject();
                    id = S(p, "id");
                    var profile = CustomProfiles.FirstOrDefault(x => S(x, "id") == id && S(x, "extension") == ext);
                    if (profile == null) return Error("Unknown profile " + id);
                    if (S(p, "name") != "") profile["name"] = S(p, "name");
                    var settings = profile["settings"] as JArray ?? (JArray)(profile["settings"] = new JArray());
                    foreach (var s in ParseOr(c.P("device_settings"), new JArray()) as JArray ?? new JArray())
                    {
                        var device = Arr("devices").FirstOrDefault(d => S(d, "extension") == ext && S(d, "id") == S(s, "id") && S(d, "type") == S(s, "type"));
                        string dtype = device == null || S(device, "type_in_profiles") == "" ? S(s, "type") : S(device, "type_in_profiles");
                        var entry = settings.FirstOrDefault(x => S(x, "device_id") == S(s, "id") && S(x, "device_type") == dtype);
                        if (entry == null) settings.Add(entry = new JObject { ["device_type"] = dtype, ["device_id"] = S(s, "id") });
                        if (s["delay"] != null) entry["delay"] = S(s, "delay");
                        if (s["receive_calls"] != null) entry["receive_calls"] = S(s, "receive_calls");
                    }
                }
                Emit("device_profile_update", id);
                Emit("device_profiles_changed", ext);
                return Json(DataResult(id));
            };

            m["delete_device_profile"] = c =>
            {
                string ext = ExtParam(c), id = c.P("device_profile_id");
                lock (Sync)
                {
                    var profile = CustomProfiles.FirstOrDefault(x => S(x, "id") == id && S(x, "extension") == ext);
                    if (profile == null) return Error("Unknown profile " + id);
                    profile.Remove();
                    JObject u = User(ext);
                    if (S(u, "device_profile") == id) u["device_profile"] = S(profile, "global_profile_fallback");
                }
                EmitContact(ext);
                Emit("device_profiles_changed", ext);
                return Json(DataResult(id));
            };

            m["get_device_profiles_for_queues"] = c =>
            {
                lock (Sync) return Json(new JObject { ["device_profiles_for_queues"] = Data["profile_queue_mappings"]?[c.Ext] ?? new JObject() });
            };

            m["update_device_profiles_for_queues"] = c =>
            {
                lock (Sync)
                {
                    var all = Data["profile_queue_mappings"] as JObject ?? (JObject)(Data["profile_queue_mappings"] = new JObject());
                    var mine = !c.PBool("cleanup") && all[c.Ext] is JObject o ? o : new JObject();
                    foreach (var kv in ParseOr(c.P("mappings"), new JObject()) as JObject ?? new JObject())
                    {
                        if (S(kv.Value, "profileid") == "") mine.Remove(kv.Key);
                        else mine[kv.Key] = new JObject { ["profileid"] = S(kv.Value, "profileid") };
                    }
                    all[c.Ext] = mine;
                    return Json(new JObject { ["result"] = "ok" });
                }
            };

            // The app's own SIP account: the extension's devices marked "mobile".
            m["get_webrtc_device"] = c =>
            {
                lock (Sync)
                {
                    var pbx = Data["pbx"];
                    return Json(new JArray(Arr("devices").Where(d => S(d, "extension") == ExtParam(c) && B(d, "mobile")).Select(d => new JObject
                    {
                        ["realm"] = S(pbx, "sip_realm"), ["bindport"] = S(pbx, "sip_port"), ["tlsbindport"] = S(pbx, "sip_tls_port"),
                        ["websocket_port"] = S(pbx, "websocket_port"), ["websocketsecure_port"] = S(pbx, "websocketsecure_port"),
                        ["name"] = S(d, "name"), ["secret"] = S(d, "secret"), ["description"] = S(d, "description"),
                        ["dialto_disabled"] = "no", ["has_video"] = "0", ["has_intercom"] = "0", ["is_ns"] = "no", ["rtp_encryption"] = "no",
                    })));
                }
            };
        }

        // POST action=register|unregister, token, platform, uuid, sip_user, sip_domain, sip_password, variant (Wx3PushHandler).
        HttpResponse PushHandler(HttpRequest req)
        {
            var f = req.FormArgs;
            string Get(string k) => f.TryGetValue(k, out string v) ? v : "";
            lock (Sync)
            {
                var device = Arr("devices").FirstOrDefault(d => B(d, "mobile") && S(d, "name") == Get("sip_user") && S(d, "secret") == Get("sip_password"));
                if (device == null) return HttpResponse.Text(403, "Forbidden", "application/json", Error("Unknown SIP account"));
                var regs = Arr("push_registrations");
                foreach (var r in regs.Where(r => S(r, "sip_user") == Get("sip_user") && S(r, "uuid") == Get("uuid")).ToList()) r.Remove();
                if (Get("action") == "register")
                    regs.Add(new JObject { ["sip_user"] = Get("sip_user"), ["uuid"] = Get("uuid"), ["token"] = Get("token"), ["platform"] = Get("platform"), ["variant"] = Get("variant") });
                else if (Get("action") != "unregister")
                    return HttpResponse.Text(400, "Bad Request", "application/json", Error("Unknown action"));
                return HttpResponse.Text(200, "OK", "application/json", Json(new JObject { ["result"] = "ok" }));
            }
        }
    }
}
