// Stand-in for the PBX: provisioning (three steps), get_info_by_username.php, login.php, login_sso.php.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Wx3Server
{
    public partial class PbxServer
    {
        /// <summary>Idents handed out by login.php / login_sso.php (ident → extension); accepted as provisioning passwords.</summary>
        public readonly Dictionary<string, string> Idents = new Dictionary<string, string>();
        readonly Dictionary<string, string> provCredentials = new Dictionary<string, string>();   // step-3 user → password
        readonly Dictionary<string, string> ssoNonces = new Dictionary<string, string>();          // nonce login.php issued → login

        string ProvHost => S(Data["pbx"], "host") == "" ? "mobileapp.example" : S(Data["pbx"], "host");

        static HttpResponse Xml(string body, int status = 200, string reason = "OK") =>
            HttpResponse.Text(status, reason, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<MAProvisioning>" + body + "</MAProvisioning>\n");

        static string El(string name, string value) => "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";

        HttpResponse ProvisioningStep1(HttpRequest req) =>
            Xml(El("RedirectURL", "http://" + ProvHost + "/prov/step2.php") + El("SendCredentials", "true")
                + El("SendUID", "true") + El("SendVersion", "true") + El("SendDeviceType", "true"));

        HttpResponse ProvisioningStep2(HttpRequest req)
        {
            var q = req.QueryArgs;
            q.TryGetValue("username", out string ext);
            q.TryGetValue("password", out string pw);
            lock (Sync)
            {
                JObject user = User(ext ?? "");
                if (user == null) return Xml(El("Error", "Unknown extension " + ext));
                bool ok = !string.IsNullOrEmpty(pw)
                    && (pw == S(user, "password") || (Idents.TryGetValue(pw, out string identExt) && identExt == ext));
                if (!ok) return Xml(El("Error", "Bad data"));
                string provUser = "prov" + ext;
                if (!provCredentials.ContainsKey(provUser)) provCredentials[provUser] = Guid.NewGuid().ToString("N").Substring(0, 12);
                return Xml(El("RedirectURL", "http://" + ProvHost + "/prov/step3.php") + El("HttpUsername", provUser)
                    + El("HttpPassword", provCredentials[provUser]) + El("SendCredentials", "false")
                    + El("SendVersion", "false") + El("SendDeviceType", "false"));
            }
        }

        HttpResponse ProvisioningStep3(HttpRequest req)
        {
            string[] cred = req.BasicAuth();
            lock (Sync)
            {
                if (cred == null || !provCredentials.TryGetValue(cred[0], out string pw) || pw != cred[1])
                    return Unauthorized("provisioning");
                JObject user = User(cred[0].Substring(4));
                return Xml(El("WebServiceBaseURL", BaseUrl) + El("HttpUsername", "m" + S(user, "extension")) + El("HttpPassword", S(user, "password")));
            }
        }

        static HttpResponse Unauthorized(string realm) =>
            HttpResponse.Text(401, "Unauthorized", "text/plain", "authorization required").With("WWW-Authenticate", "Basic realm=\"" + realm + "\"");

        JObject UserByLogin(string login) =>
            Arr("users").Children<JObject>().FirstOrDefault(u => string.Equals(S(u, "login"), login, StringComparison.OrdinalIgnoreCase) && login != "");

        HttpResponse GetInfoByUsername(HttpRequest req)
        {
            req.QueryArgs.TryGetValue("username", out string login);
            lock (Sync)
            {
                JObject user = UserByLogin(login ?? "");
                var o = user == null
                    ? new JObject { ["status"] = "NOT_FOUND" }
                    : new JObject { ["extension"] = S(user, "extension"), ["url"] = ProvHost, ["status"] = "FOUND", ["type"] = S(user, "login_type") == "" ? "STANDARD" : S(user, "login_type") };
                return HttpResponse.Text(200, "OK", "application/json", Json(o));
            }
        }

        string NewIdent(string ext)
        {
            string g = Guid.NewGuid().ToString("N");
            string ident = g.Substring(0, 8) + "-" + g.Substring(8, 8);
            Idents[ident] = ext;
            return ident;
        }

        // login.php: get_ident (extension + password → ident) or the SSO start (sets the nonce cookie, redirects to the identity provider).
        HttpResponse Login(HttpRequest req)
        {
            var f = req.FormArgs;
            lock (Sync)
            {
                if (f.ContainsKey("get_ident"))
                {
                    f.TryGetValue("username", out string ext);
                    f.TryGetValue("password", out string pw);
                    JObject user = User(ext ?? "");
                    if (user == null || pw != S(user, "password")) return HttpResponse.Text(200, "OK", "text/plain", "Bad data");
                    return HttpResponse.Text(200, "OK", "text/plain", NewIdent(ext));
                }
                if (f.TryGetValue("attempt_sso", out string sso) && sso == "yes")
                {
                    f.TryGetValue("username", out string login);
                    JObject user = UserByLogin(login ?? "");
                    if (user == null || S(user, "login_type") != "MICROSOFT")
                        return HttpResponse.Text(200, "OK", "text/html", "<html><body>Unknown SSO user</body></html>");
                    string nonce = Guid.NewGuid().ToString("N");
                    ssoNonces[nonce] = login;
                    return HttpResponse.Text(302, "Found", "text/html", "")
                        .With("Set-Cookie", "nonce=" + nonce + "; Path=/; Secure")
                        .With("Location", "https://" + ProvHost + "/sso/authorize?username=" + Uri.EscapeDataString(login) + "&nonce=" + nonce);
                }
            }
            return HttpResponse.Text(200, "OK", "text/html", "<html><body><form method=\"post\" action=\"/login.php\"><input name=\"username\"/><input name=\"password\" type=\"password\"/></form></body></html>");
        }

        /// <summary>The id token the identity provider stand-in issues: header.payload. (base64url JSON, unsigned).</summary>
        public static string MakeIdToken(string username, string nonce)
        {
            string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var payload = new JObject { ["iss"] = "stand-in-idp", ["preferred_username"] = username, ["nonce"] = nonce, ["iat"] = Now };
            // The token is unsigned (alg "none", empty signature part), while Microsoft's identity
            // platform signs the id tokens it issues. LoginSso here only base64-decodes the
            // payload and never checks a signature.
            return B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(Json(payload)) + ".";
        }

        // The identity provider's page: hands the id token to the app's web view script interface.
        HttpResponse SsoAuthorize(HttpRequest req)
        {
            var q = req.QueryArgs;
            q.TryGetValue("username", out string login);
            q.TryGetValue("nonce", out string nonce);
            string token = MakeIdToken(login ?? "", nonce ?? "");
            return HttpResponse.Text(200, "OK", "text/html; charset=utf-8",
                "<html><body><pre id=\"id_token\">" + token + "</pre><script>window.jsTokenInterface.sendToken('" + token + "');</script></body></html>");
        }

        // login_sso.php: id token + nonce cookie → ident. The token's nonce claim must equal the cookie and be a nonce
        // login.php issued for the token's user (each is used once).
        HttpResponse LoginSso(HttpRequest req)
        {
            req.FormArgs.TryGetValue("id_token", out string token);
            req.Cookies.TryGetValue("nonce", out string cookieNonce);
            JObject claims = null;
            try
            {
                string p = (token ?? "").Split('.')[1].Replace('-', '+').Replace('_', '/');
                p += new string('=', (4 - p.Length % 4) % 4);
                claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p)));
            }
            catch (Exception) { }
            if (claims == null) return HttpResponse.Text(400, "Bad Request", "text/plain", "invalid id_token");
            if (string.IsNullOrEmpty(cookieNonce) || S(claims, "nonce") != cookieNonce)
                return HttpResponse.Text(403, "Forbidden", "text/plain", "nonce mismatch");
            lock (Sync)
            {
                string login = new[] { "preferred_username", "upn", "email" }.Select(k => S(claims, k)).FirstOrDefault(v => v != "") ?? "";
                if (!ssoNonces.TryGetValue(cookieNonce, out string issuedFor) || !string.Equals(issuedFor, login, StringComparison.OrdinalIgnoreCase))
                    return HttpResponse.Text(403, "Forbidden", "text/plain", "nonce mismatch");
                ssoNonces.Remove(cookieNonce);
                JObject user = UserByLogin(login);
                if (user == null || S(user, "login_type") != "MICROSOFT") return HttpResponse.Text(403, "Forbidden", "text/plain", "unknown user");
                return HttpResponse.Text(200, "OK", "text/plain", NewIdent(S(user, "extension")));
            }
        }
    }
}
