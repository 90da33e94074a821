using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Ixnero
{
    public enum CloudStatus { Active, Invalid, Expired, Revoked, Relogin, Offline, Error }

    public class CloudCheck
    {
        public CloudStatus Status;
        public bool Ok;
        public string Reason = string.Empty;
        public DateTime? Expires, GraceUntil;
        public bool FromCache;
    }

    /// <summary>Licença: key HIPPO- pergunta ao servidor de licenças (setting "cloud.url"); key IXNERO-
    /// confere a assinatura offline (License.Check). A última resposta fica guardada (protegida por usuário).</summary>
    public static class Cloud
    {
        public static string PlanName;
        const int GraceDays = 3;
        static string CacheFile { get { return Path.Combine(Paths.User, "licenca.cache"); } }

        public static CloudCheck Cached(string key)
        {
            if (!License.IsHippo(key)) return Offline(key);
            try
            {
                if (!File.Exists(CacheFile)) return null;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), Encoding.UTF8.GetBytes("ixnero-cloud"), DataProtectionScope.CurrentUser);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                if ((d["k"] as string) != License.KeyId(key) || (d["h"] as string) != Hwid.Get()) return null;
                PlanName = d["p"] as string;
                var c = new CloudCheck { Status = (CloudStatus)Convert.ToInt32(d["s"]), Reason = d["r"] as string ?? string.Empty, FromCache = true };
                long e = Convert.ToInt64(d["e"]), g = Convert.ToInt64(d["g"]);
                if (e > 0) c.Expires = new DateTime(e, DateTimeKind.Utc);
                if (g > 0) c.GraceUntil = new DateTime(g, DateTimeKind.Utc);
                c.Ok = c.Status == CloudStatus.Active && c.GraceUntil.HasValue && DateTime.UtcNow < c.GraceUntil.Value
                       && (!c.Expires.HasValue || DateTime.UtcNow < c.Expires.Value);
                return c;
            }
            catch { return null; }
        }

        static CloudCheck Offline(string key)
        {
            LicenseInfo li = License.Check(key);
            var c = new CloudCheck { Ok = li.Valid, Expires = li.Expires, Reason = li.Error ?? string.Empty };
            c.Status = li.Valid ? CloudStatus.Active : li.Expires.HasValue && DateTime.UtcNow > li.Expires.Value ? CloudStatus.Expired : CloudStatus.Invalid;
            return c;
        }

        /// <summary>Confere a key. withDiscord manda junto a conta do Discord conectada; activate vincula a key a este PC.</summary>
        public static CloudCheck Check(string key, bool withDiscord, bool activate)
        {
            if (!License.IsHippo(key)) return Offline(key);
            string hippo = License.NormalizeHippo(key);
            if (hippo.Length == 0) return new CloudCheck { Status = CloudStatus.Invalid, Reason = "Key em formato inválido. Copie e cole a key completa." };
            if (withDiscord && string.IsNullOrEmpty(Discord.Token)) return new CloudCheck { Status = CloudStatus.Relogin, Reason = "Entre com o Discord pra conferir a licença." };
            string url = Settings.Get("cloud.url", string.Empty).TrimEnd('/');
            if (url.Length == 0) return new CloudCheck { Status = CloudStatus.Error, Reason = "Servidor de licenças não configurado." };
            var js = new JavaScriptSerializer();
            string body = js.Serialize(new Dictionary<string, object> {
                { "key", hippo }, { "hwid", Hwid.Get() }, { "action", activate ? "activate" : "check" }, { "version", Updater.Ver },
                { "discord", withDiscord && Discord.User != null ? Discord.User.Id : null } });
            int code; string resp;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url + "/v1/license");
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 12000; req.UserAgent = "HippoOptimizer/" + Updater.Ver;
                if (withDiscord) req.Headers["Authorization"] = "Bearer " + Discord.Token;
                byte[] b = Encoding.UTF8.GetBytes(body);
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var r = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(r.GetResponseStream())) { code = (int)r.StatusCode; resp = sr.ReadToEnd(); }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse hr)
            {
                code = (int)hr.StatusCode;
                try { using (var sr = new StreamReader(hr.GetResponseStream())) resp = sr.ReadToEnd(); } catch { resp = string.Empty; }
            }
            catch (Exception ex) { return new CloudCheck { Status = CloudStatus.Offline, Reason = "Sem conexão com o servidor de licenças (" + ex.Message + ")." }; }

            Dictionary<string, object> d = null;
            try { d = js.Deserialize<Dictionary<string, object>>(resp); } catch { }
            object o;
            string reason = d != null && d.TryGetValue("reason", out o) ? o as string : null;
            if (code == 401) return new CloudCheck { Status = CloudStatus.Relogin, Reason = reason ?? "Entre com o Discord de novo." };
            if (code >= 500 || d == null) return new CloudCheck { Status = CloudStatus.Error, Reason = reason ?? "O servidor de licenças respondeu " + code + "." };
            string st = d.TryGetValue("status", out o) ? (o as string ?? string.Empty).ToLowerInvariant() : string.Empty;
            var c = new CloudCheck { Reason = reason ?? string.Empty };
            c.Status = code == 404 ? CloudStatus.Invalid : st == "active" && code == 200 ? CloudStatus.Active : st == "expired" ? CloudStatus.Expired : st == "revoked" ? CloudStatus.Revoked : CloudStatus.Invalid;
            if (d.TryGetValue("expires", out o) && o != null) c.Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(Convert.ToDouble(o, CultureInfo.InvariantCulture));
            c.Ok = c.Status == CloudStatus.Active && (!c.Expires.HasValue || DateTime.UtcNow < c.Expires.Value);
            if (c.Ok) c.GraceUntil = DateTime.UtcNow.AddDays(GraceDays);
            PlanName = d.TryGetValue("plan", out o) ? o as string : null;
            Save(key, c);
            return c;
        }

        static void Save(string key, CloudCheck c)
        {
            try
            {
                Directory.CreateDirectory(Paths.User);
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "k", License.KeyId(key) }, { "h", Hwid.Get() }, { "s", (int)c.Status }, { "r", c.Reason }, { "p", PlanName },
                    { "e", c.Expires.HasValue ? c.Expires.Value.Ticks : 0L }, { "g", c.GraceUntil.HasValue ? c.GraceUntil.Value.Ticks : 0L } });
                File.WriteAllBytes(CacheFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Encoding.UTF8.GetBytes("ixnero-cloud"), DataProtectionScope.CurrentUser));
            }
            catch (Exception e) { Log.Write("Licença cache: " + e.Message); }
        }
    }
}
