/*
 * Signs a user in with Discord and keeps that login across runs. Login opens the authorize page in
 * the browser and runs a small HTTP server on loopback port 53134. The served page sends the URL
 * fragment back to /token, where the handler stores Token and TokenExpires in shared static state.
 * Verify then uses that token against the REST API through Get. It refreshes User and, when the
 * account is a member of the guild, stamps LastVerified and calls Save, which writes the fields
 * encrypted with DPAPI for LoadSaved to restore. LoadAvatar and OfflineGrace read the same static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ixnero
{
    // Login with Discord via OAuth implicit flow on loopback (no client secret),
    // then member/guild check via /users/@me/guilds/{guild}/member.
    public static class Discord
    {
        // endereço do Discord (setting "discord.url"; o padrão é o de verdade)
        static string Base { get { return Settings.Get("discord.url", "https://discord.com").TrimEnd('/'); } }
        static string Api { get { return Base + "/api/v10"; } }

        /// <summary>
        /// Shared static login state: Token is set by LoadSaved or by the Login callback handler
        /// (on a thread-pool thread, under its lock) and sent by Get as a Bearer header; Forget
        /// clears it.
        /// </summary>
        public static string Token;
        /// <summary>
        /// UTC; Verify treats the token as bad once the clock passes this time, without calling the
        /// API.
        /// </summary>
        public static DateTime TokenExpires;
        /// <summary>
        /// UTC time of the last successful membership check; OfflineGrace measures its three days
        /// from here.
        /// </summary>
        public static DateTime LastVerified;
        /// <summary>
        /// Null until LoadSaved or Verify fills it; AvatarUrl dereferences it without a check, so a
        /// user must be loaded first.
        /// </summary>
        public static DiscordUser User;

        static Discord()
        {
            // Setting the TLS 1.2 and 1.3 combination can throw where 1.3 is not available; it
            // then falls back to 1.2 alone, and if that also throws the process default stays.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
        }

        /// <summary>
        /// Login's listeners bind this same port, so the browser redirect reaches this process; the
        /// path only has to start with /callback for the page to be served.
        /// </summary>
        public static string RedirectUri { get { return "http://localhost:" + 53134 + "/callback"; } }

        public static bool LoadSaved()
        {
            try
            {
                if (!File.Exists(Paths.AuthFile)) return false;
                byte[] protectedData = File.ReadAllBytes(Paths.AuthFile);
                // Decrypts with the current Windows user's DPAPI key and the same entropy bytes
                // Save uses; a mismatch throws and lands in the catch, returning false.
                byte[] data = ProtectedData.Unprotect(protectedData, Encoding.UTF8.GetBytes("ixnero-auth"), DataProtectionScope.CurrentUser);
                var ser = new JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                Token = d["t"] as string;
                // Save writes DateTime.Ticks, so both times are rebuilt from raw ticks and marked
                // UTC.
                TokenExpires = new DateTime(Convert.ToInt64(d["e"]), DateTimeKind.Utc);
                LastVerified = new DateTime(Convert.ToInt64(d["v"]), DateTimeKind.Utc);
                User = new DiscordUser
                {
                    Id = d["id"] as string ?? "",
                    Username = d["u"] as string ?? "",
                    GlobalName = d["g"] as string ?? "",
                    Avatar = d["a"] as string ?? "",
                };
                // A file with an empty token counts as no saved login even though User was
                // restored.
                return !string.IsNullOrEmpty(Token);
            }
            catch { return false; }
        }

        public static void Save()
        {
            try
            {
                // With keepLogged off (default on), nothing is written and any earlier file is
                // removed, so the next start finds no saved login.
                if (!Settings.GetBool("keepLogged", true)) { try { File.Delete(Paths.AuthFile); } catch { } return; }
                Directory.CreateDirectory(Paths.User);
                // Short keys match the ones LoadSaved reads; a null User stores empty strings,
                // which LoadSaved restores as a user with empty fields rather than null.
                var d = new Dictionary<string, object>
                {
                    { "t", Token }, { "e", TokenExpires.Ticks }, { "v", LastVerified.Ticks },
                    { "id", User != null ? User.Id : "" }, { "u", User != null ? User.Username : "" },
                    { "g", User != null ? User.GlobalName : "" }, { "a", User != null ? User.Avatar : "" },
                };
                var ser = new JavaScriptSerializer();
                byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(d));
                // CurrentUser scope ties the file to this Windows account; another account cannot
                // decrypt it, and LoadSaved then returns false.
                byte[] p = ProtectedData.Protect(data, Encoding.UTF8.GetBytes("ixnero-auth"), DataProtectionScope.CurrentUser);
                File.WriteAllBytes(Paths.AuthFile, p);
            }
            catch (Exception e) { Log.Write("Auth save: " + e.Message); }
        }

        public static void Forget()
        {
            try { File.Delete(Paths.AuthFile); } catch { }
            // Only the token and user are cleared; TokenExpires and LastVerified keep their
            // values, but OfflineGrace needs a User, so it reports false.
            Token = null; User = null;
        }

        /// <summary>
        /// Served at /callback. The implicit flow returns the token in the URL fragment, which
        /// browsers never send to a server. The script therefore reads location.hash (or the query
        /// string) and passes it to /token. It then shows success or cancellation depending on
        /// whether error= is present.
        /// </summary>
        const string CallbackPage =
"<!doctype html><html lang=pt-br><head><meta charset=utf-8><title>Hippo Optimizer</title>\n" +
"<style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#21171F;font-family:Nunito,Segoe UI,Arial,sans-serif;color:#F8F3F5}\n" +
".c{background:#2B1E29;border:2px solid #463047;border-radius:28px;padding:40px 48px;text-align:center;max-width:420px;box-shadow:0 6px 0 #1a1218}\n" +
"h1{font-size:26px;margin:10px 0 6px;font-weight:800}p{color:#CBB8C9;margin:6px 0}.k{font-size:12px;letter-spacing:3px;color:#F2B5A8;font-weight:800}\n" +
".dot{width:64px;height:64px;border-radius:50%;margin:0 auto 14px;background:#C8A3CD;color:#21171F;box-shadow:0 5px 0 #92729B;display:flex;align-items:center;justify-content:center;font-size:30px;font-weight:900}</style></head>\n" +
"<body><div class=c><div class=dot id=i>&#8987;</div><div class=k>HIPPO OPTIMIZER</div><h1 id=t>Conectando...</h1><p id=m>Segura um segundinho.</p></div>\n" +
"<script>var h=location.hash.substring(1)||location.search.substring(1);\n" +
"fetch('/token?'+h).then(function(){var e=h.indexOf('error=')>=0;document.getElementById('i').innerHTML=e?'&#10005;':'&#10003;';\n" +
"document.getElementById('t').innerText=e?'Autorização cancelada':'Conta conectada!';document.getElementById('m').innerText='Pode fechar esta aba e voltar pro Hippo.';\n" +
"setTimeout(function(){window.close()},1500)}).catch(function(){document.getElementById('t').innerText='Volte pro Hippo';});</script></body></html>";

        // Starts the loopback listener, opens the browser and waits (up to ~10 min) for the
        // token. Returns an error message, or null on success. Cancelled when ct fires.
        public static string Login(CancellationToken ct)
        {
            // Random per-attempt value that Discord echoes back; the /token handler compares it to
            // tell this login's redirect from stray requests.
            string state = Guid.NewGuid().ToString("N");
            // response_type=token selects the implicit flow, and prompt=none asks Discord to skip
            // the consent screen when the app is already authorized.
            string url = Base + "/oauth2/authorize?client_id=YOUR_DISCORD_CLIENT_ID&response_type=token&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
                + "&scope=" + Uri.EscapeDataString("identify guilds.members.read") + "&state=" + state + "&prompt=none";
            // Declared outside the try so the finally block can stop every listener that did
            // start, whichever path returns.
            var listeners = new List<TcpListener>();
            try
            {
                // Listen on IPv4 and IPv6 loopback so "localhost" resolves either way.
                foreach (var ip in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
                {
                    // A bind failure on one address is ignored; login proceeds as long as either
                    // loopback address is listening.
                    try { var l = new TcpListener(ip, 53134); l.Start(); listeners.Add(l); }
                    catch { }
                }
                if (listeners.Count == 0) return "A porta " + 53134 + " está ocupada. Feche outros programas e tente de novo.";
                Shell.Open(url);
                // Hard deadline: about ten minutes of polling before the timeout message.
                DateTime until = DateTime.UtcNow.AddMinutes(10);
                string err = null;
                bool done = false;
                object lockObj = new object();
                while (DateTime.UtcNow < until)
                {
                    // single shared flag: set by the handler under a lock; reading it
                    // unsynchronised could let a stale "cancelled" result survive
                    lock (lockObj) { if (done) break; }
                    if (ct.IsCancellationRequested) return "cancel";
                    // Non-blocking poll of both listeners; checking Pending instead of blocking in
                    // Accept lets the loop notice cancellation, the deadline and done every 60 ms.
                    var ready = listeners.FirstOrDefault(l => { try { return l.Pending(); } catch { return false; } });
                    if (ready == null) { Thread.Sleep(60); continue; }
                    TcpClient client;
                    // client is a fresh local per iteration, so each queued work item owns and
                    // disposes its own connection.
                    try { client = ready.AcceptTcpClient(); } catch { continue; }
                    // handle on its own thread so a stray/slow connection can't
                    // block the real callback
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            using (client)
                            {
                                // Bounds how long ReadRequest can block on a connection that sends
                                // nothing; the read exception is swallowed there, and an empty
                                // request follows.
                                client.ReceiveTimeout = 5000;
                                var stream = client.GetStream();
                                string req = ReadRequest(stream);
                                // Takes the target from the request line, e.g. 'GET /token?x=1
                                // HTTP/1.1' gives '/token?x=1'; an empty request yields '/' and a
                                // 404.
                                string target = req.Split(' ').Skip(1).FirstOrDefault() ?? "/";
                                if (target.StartsWith("/callback"))
                                {
                                    Respond(stream, "200 OK", "text/html; charset=utf-8", CallbackPage);
                                    return; // wait for the token POST
                                }
                                if (!target.StartsWith("/token")) { Respond(stream, "404 Not Found", "text/plain", "not found"); return; }
                                // Only the part after the first '?' is parsed, e.g.
                                // '/token?access_token=abc&state=...&expires_in=604800'.
                                var q = ParseQuery(target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "");
                                string e, t, s, exp;
                                q.TryGetValue("error", out e); q.TryGetValue("access_token", out t);
                                q.TryGetValue("state", out s); q.TryGetValue("expires_in", out exp);
                                // The browser gets 'ok' before the result is checked, so the page
                                // shows its message whatever the handler decides.
                                Respond(stream, "200 OK", "text/plain", "ok");
                                // Requests with a different or missing state are dropped unless
                                // they carry an error, which is accepted without the state match.
                                if (s != state && string.IsNullOrEmpty(e)) return; // not our request
                                lock (lockObj)
                                {
                                    // The first result wins; a later request cannot overwrite the
                                    // outcome once done is set.
                                    if (done) return;
                                    if (!string.IsNullOrEmpty(e)) { err = e == "access_denied" ? "Você cancelou a autorização no Discord." : "O Discord retornou um erro: " + e; }
                                    else if (string.IsNullOrEmpty(t)) { err = "O Discord não enviou o acesso. Tente de novo."; }
                                    else { Token = t; int secs; if (!int.TryParse(exp, out secs)) secs = 604800; TokenExpires = DateTime.UtcNow.AddSeconds(secs - 300); err = null; }
                                    done = true;
                                }
                            }
                        }
                        catch { }
                    });
                }
                lock (lockObj)
                {
                    // Returns the handler's result after a short pause, before finally stops the
                    // listeners; null here means Token was stored.
                    if (done) { Thread.Sleep(150); return err; }
                }
                // Reached when the deadline passed with no result from any request.
                return "Tempo esgotado. Clique em continuar com Discord de novo.";
            }
            catch (Exception e) { return "Erro no login: " + e.Message; }
            finally { foreach (var l in listeners) { try { l.Stop(); } catch { } } }
        }

        static string ReadRequest(NetworkStream s)
        {
            // Reads until the blank line that ends the headers or 64 KiB, whichever comes first. A
            // closed connection (0 bytes) or a read error stops early, and whatever arrived is
            // returned. Request bodies are not read.
            var buf = new byte[8192];
            var sb = new StringBuilder();
            try
            {
                do
                {
                    int n = s.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // ASCII decoding suffices because only the request line is used and query
                    // values arrive percent-encoded.
                    sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                } while (!sb.ToString().Contains("\r\n\r\n") && sb.Length < 65536);
            }
            catch { }
            return sb.ToString();
        }

        static void Respond(NetworkStream s, string status, string type, string body)
        {
            // Content-Length is the UTF-8 byte count, not the character count; the two differ for
            // the accented text in CallbackPage.
            byte[] data = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + data.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            // Write errors are ignored because the browser may already be gone; Connection: close
            // matches the handler disposing the client afterwards.
            try { s.Write(head, 0, head.Length); s.Write(data, 0, data.Length); s.Flush(); } catch { }
        }

        static Dictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>();
            foreach (string part in q.Split('&'))
            {
                int i = part.IndexOf('=');
                // Pieces without '=' or with an empty name are skipped, and the last duplicate
                // wins. '+' becomes a space in values only, before unescaping, so an encoded %2B
                // survives as '+'. E.g. 'a=x+y&b&=z' gives {a: 'x y'}.
                if (i > 0) d[Uri.UnescapeDataString(part.Substring(0, i))] = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' '));
            }
            return d;
        }

        // --- API ---
        static int Get(string path, out string body)
        {
            body = "";
            // At most two requests; the second happens only after a 429 on the first.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(Api + path);
                    // Token is read at call time, so Get uses whatever Login or LoadSaved last
                    // stored.
                    req.Method = "GET"; req.Headers["Authorization"] = "Bearer " + Token; req.UserAgent = "HippoOptimizer/" + Updater.Ver; req.Timeout = 12000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream())) { body = sr.ReadToEnd(); return (int)resp.StatusCode; }
                }
                catch (WebException ex)
                {
                    // No HTTP response at all (name lookup, timeout, refused connection) is
                    // reported as 0, which Verify maps to Offline.
                    var resp = ex.Response as HttpWebResponse; if (resp == null) return 0;
                    int code = (int)resp.StatusCode;
                    // The error body still goes to the out parameter for non-success codes.
                    try { using (var sr = new StreamReader(resp.GetResponseStream())) { body = sr.ReadToEnd(); } } catch { }
                    // Honour Discord rate limits: one quick retry after the advised delay.
                    if (code == 429 && attempt == 0)
                    {
                        double delay = 1.5;
                        try { double ra; if (double.TryParse(resp.Headers["Retry-After"], NumberStyles.Float, CultureInfo.InvariantCulture, out ra)) delay = ra; } catch { }
                        // The delay is clamped to 0.5–5 s: Retry-After 0.2 waits 0.5 s, 12 waits 5
                        // s, and a missing header waits 1.5 s. A second 429 is returned as is and
                        // becomes Error in Verify.
                        Thread.Sleep((int)(Math.Min(5.0, Math.Max(0.5, delay)) * 1000));
                        continue;
                    }
                    return code;
                }
                catch { return 0; }
            }
            return 0;
        }

        public static MemberStatus Verify()
        {
            if (string.IsNullOrEmpty(Token)) return MemberStatus.BadToken;
            // The local expiry check comes first, so an expired token never costs a request.
            if (DateTime.UtcNow > TokenExpires) return MemberStatus.BadToken;
            string body;
            var ser = new JavaScriptSerializer();
            // The identity call comes first, so User is refreshed even if the membership check
            // then fails; only a confirmed member leads to Save.
            int c = Get("/users/@me", out body);
            if (c == 0) return MemberStatus.Offline;
            if (c == 401 || c == 403) return MemberStatus.BadToken;
            if (c != 200) return MemberStatus.Error;
            try
            {
                var d = ser.Deserialize<Dictionary<string, object>>(body);
                var old = User;
                User = new DiscordUser { Id = d["id"] as string ?? "", Username = d["username"] as string ?? "", GlobalName = d.ContainsKey("global_name") ? (d["global_name"] as string ?? "") : "", Avatar = d.ContainsKey("avatar") ? (d["avatar"] as string ?? "") : "" };
                // Reuses the cached picture only when both id and avatar hash are unchanged;
                // otherwise LoadAvatar will download the new one.
                if (old != null && old.Id == User.Id && old.Avatar == User.Avatar) User.AvatarImage = old.AvatarImage; // keep the already-loaded picture
            }
            catch { return MemberStatus.Error; }
            // A 404 from this endpoint means the user is not in the guild; 401 and 403 both mean
            // the token cannot be used.
            c = Get("/users/@me/guilds/YOUR_DISCORD_GUILD_ID/member", out body);
            if (c == 0) return MemberStatus.Offline;
            if (c == 401) return MemberStatus.BadToken;
            if (c == 404) return MemberStatus.NotMember;
            if (c == 403) return MemberStatus.BadToken;
            if (c != 200) return MemberStatus.Error;
            // Only a confirmed member refreshes LastVerified and persists, which restarts the
            // three-day OfflineGrace window.
            LastVerified = DateTime.UtcNow;
            Save();
            return MemberStatus.Member;
        }

        // The profile picture's address (Discord's default one when the user has none).
        public static string AvatarUrl
        {
            get
            {
                // The default avatar index is (id >> 22) % 6; e.g. id 29360128 shifts to 7, giving
                // 1.png. An id that does not parse uses 0.
                return !string.IsNullOrEmpty(User.Avatar)
                    ? "https://cdn.discordapp.com/avatars/" + User.Id + "/" + User.Avatar + ".png?size=128"
                    : "https://cdn.discordapp.com/embed/avatars/" + ((ulong.TryParse(User.Id, out ulong uid) ? uid >> 22 : 0) % 6) + ".png";
            }
        }

        // Download the profile picture once and cache it on the DiscordUser.
        public static void LoadAvatar()
        {
            // Downloads at most once per user object; Verify carries the image over when the
            // avatar is unchanged.
            if (User == null || User.AvatarImage != null) return;
            try
            {
                string url = AvatarUrl;
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers["User-Agent"] = "HippoOptimizer/" + Updater.Ver;
                    byte[] d = wc.DownloadData(url);
                    // Copied into a new Bitmap because an Image from FromStream needs its stream
                    // kept open; the copy lets the stream and the original be disposed. Any
                    // failure leaves AvatarImage null, so a later call retries.
                    using (var ms = new MemoryStream(d)) using (var img = System.Drawing.Image.FromStream(ms)) User.AvatarImage = new System.Drawing.Bitmap(img);
                }
            }
            catch { }
        }

        // Offline grace: local token + membership still considered valid for 3 days.
        public static bool OfflineGrace { get { return LastVerified > DateTime.UtcNow.AddDays(-3) && User != null; } }
    }

}
