// Substituto do login do Discord e do servidor de licenças (stubs/Services), pra o Hippo rodar
// sem esses serviços: um HttpListener em 127.0.0.1 na porta do argumento.
// - /oauth2/authorize entra como o usuário do 2º argumento (padrão "jogador") e volta pro
//   redirect_uri com #access_token=..&expires_in=..&state=.. (o mesmo state);
// - /api/v10/users/@me e /api/v10/users/@me/guilds/{id}/member respondem só pra token emitido aqui;
//   o usuário é membro só dos servidores do 3º argumento (ids separados por vírgula), dos outros 404;
// - /v1/license (a conferência de licença do Cloud) sempre recusa.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Services
{
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();   // token -> usuário
    static readonly JavaScriptSerializer js = new JavaScriptSerializer();
    static string[] guilds = new string[0];   // servidores de que o usuário é membro

    static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 7480;
        string user = args.Length > 1 ? args[1] : "jogador";
        if (args.Length > 2) guilds = args[2].Split(',');
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("Serviços do Hippo (substituto) em http://127.0.0.1:" + port + "/");
        while (true)
        {
            var ctx = l.GetContext();
            try { Handle(ctx, user); }
            catch (Exception e) { Console.WriteLine("erro: " + e.Message); try { ctx.Response.Abort(); } catch { } }
        }
    }

    static void Handle(HttpListenerContext ctx, string user)
    {
        var req = ctx.Request; var res = ctx.Response;
        string path = req.Url.AbsolutePath;
        Console.WriteLine(req.HttpMethod + " " + path);
        if (path == "/oauth2/authorize")
        {
            string redirect = req.QueryString["redirect_uri"], state = req.QueryString["state"];
            if (string.IsNullOrEmpty(redirect)) { Send(res, 400, new { message = "redirect_uri faltando" }); return; }
            string token = NewToken();
            lock (tokens) tokens[token] = user;
            res.Redirect(redirect + "#access_token=" + token + "&token_type=Bearer&expires_in=604800&scope=" + Uri.EscapeDataString(req.QueryString["scope"] ?? "") + "&state=" + Uri.EscapeDataString(state ?? ""));
            res.Close();
            return;
        }
        if (path.StartsWith("/api/v10/users/@me"))
        {
            string auth = req.Headers["Authorization"] ?? "", name;
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            lock (tokens) if (!tokens.TryGetValue(token, out name)) { Send(res, 401, new { message = "401: Unauthorized", code = 0 }); return; }
            if (path == "/api/v10/users/@me") Send(res, 200, new Dictionary<string, object> { { "id", Id(name) }, { "username", name }, { "global_name", name }, { "avatar", null } });
            else if (path.StartsWith("/api/v10/users/@me/guilds/") && path.EndsWith("/member"))
            {
                if (Array.IndexOf(guilds, path.Split('/')[6]) >= 0) Send(res, 200, new Dictionary<string, object> { { "nick", null }, { "roles", new string[0] } });
                else Send(res, 404, new { message = "Unknown Guild", code = 10004 });
            }
            else Send(res, 404, new { message = "404: Not Found" });
            return;
        }
        if (path == "/v1/license" && req.HttpMethod == "POST")
        {
            using (var r = new StreamReader(req.InputStream)) r.ReadToEnd();
            Send(res, 404, new { status = "invalid", reason = "Key não encontrada." });
            return;
        }
        Send(res, 404, new { message = "404: Not Found" });
    }

    static string NewToken()
    {
        var b = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    // um id de Discord estável pro nome (snowflake de 18 dígitos)
    static string Id(string name)
    {
        using (var sha = SHA256.Create())
            return (100000000000000000UL + BitConverter.ToUInt64(sha.ComputeHash(Encoding.UTF8.GetBytes(name)), 0) % 800000000000000000UL).ToString();
    }

    static void Send(HttpListenerResponse res, int status, object body)
    {
        byte[] b = Encoding.UTF8.GetBytes(js.Serialize(body));
        res.StatusCode = status; res.ContentType = "application/json";
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b, 0, b.Length);
        res.Close();
    }
}
