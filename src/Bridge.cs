using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Ixnero
{
    public class UserError : Exception
    {
        public string Code;
        public UserError(string msg, string code = null) : base(msg) { Code = code; }
    }

    // Leitura tolerante dos argumentos vindos do painel (números chegam como
    // decimal do JSON, arrays como ArrayList)
    public class Args
    {
        readonly Dictionary<string, object> d;
        public Args(Dictionary<string, object> d) { this.d = d ?? new Dictionary<string, object>(); }
        public object O(string k) { return d.TryGetValue(k, out var v) ? v : null; }
        public bool Has(string k) { return d.ContainsKey(k) && d[k] != null; }
        public string S(string k, string def = "") { var v = O(k); return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture); }
        public int I(string k, int def = 0) { var v = O(k); if (v == null) return def; try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; } }
        public bool B(string k, bool def = false) { var v = O(k); if (v is bool b) return b; if (v == null) return def; var s = Convert.ToString(v, CultureInfo.InvariantCulture); return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
        public List<string> List(string k)
        {
            var r = new List<string>();
            if (!(O(k) is IEnumerable e) || e is string) return r;
            foreach (var x in e) if (x != null) r.Add(Convert.ToString(x, CultureInfo.InvariantCulture));
            return r;
        }
        public Args Sub(string k) { return new Args(O(k) as Dictionary<string, object>); }
    }

    // Ponte entre o JavaScript do painel e os handlers C#: cada comando cai num
    // handler, responde no mesmo id, e eventos vão de volta pelo mesmo canal
    public static class Bridge
    {
        public static Action<string> Send;   // conectado ao WebView2 pelo MainForm
        static readonly Dictionary<string, Func<Args, object>> handlers = new Dictionary<string, Func<Args, object>>(StringComparer.Ordinal);
        public static void On(string cmd, Func<Args, object> fn) { handlers[cmd] = fn; }
        public static bool Has(string cmd) { return handlers.ContainsKey(cmd); }
        public static IEnumerable<string> Commands { get { return handlers.Keys; } }

        // o limite padrão do JavaScriptSerializer é de cerca de 2 MB; aqui sobe para 64 MB
        static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 64 << 20, RecursionLimit = 64 };
        public static string ToJson(object o) { lock (js) return js.Serialize(o); }
        // tolerante: uma falha ao serializar ou enviar não pode derrubar o app
        public static void Emit(string evt, object data)
        {
            var s = Send;
            if (s == null) return;
            try { s(ToJson(new Dictionary<string, object> { { "evt", evt }, { "data", data } })); }
            catch (Exception e) { Log.Write("Bridge.Emit " + evt + ": " + e.Message); }
        }

        public static void Receive(string json)
        {
            Dictionary<string, object> msg;
            try { lock (js) msg = js.Deserialize<Dictionary<string, object>>(json); }
            catch { return; }
            if (msg == null) return;
            object argsO;
            msg.TryGetValue("id", out var idO); msg.TryGetValue("cmd", out var cmdO);
            msg.TryGetValue("args", out argsO);
            var id = Convert.ToString(idO, CultureInfo.InvariantCulture);
            if (!(cmdO is string cmd) || string.IsNullOrEmpty(cmd) || string.IsNullOrEmpty(id)) return;
            Bg.Run(() => Reply(id, Invoke(cmd, new Args(argsO as Dictionary<string, object>))));
        }

        public static Dictionary<string, object> Invoke(string cmd, Args a)
        {
            if (!handlers.TryGetValue(cmd, out var fn))
                return new Dictionary<string, object> { { "ok", false }, { "error", "Comando desconhecido: " + cmd } };
            try { return new Dictionary<string, object> { { "ok", true }, { "data", fn(a) } }; }
            catch (UserError e) { return new Dictionary<string, object> { { "ok", false }, { "error", e.Message }, { "code", e.Code } }; }
            catch (Exception e) { Log.Write("Comando " + cmd + ": " + e); return new Dictionary<string, object> { { "ok", false }, { "error", "Ih, deu uma travadinha aqui (" + e.Message + "). Bora tentar de novo?" } }; }
        }

        static void Reply(string id, Dictionary<string, object> r)
        {
            var s = Send;
            if (s == null) return;
            r["id"] = id;
            try { s(ToJson(r)); }
            catch (Exception e)
            {
                // resposta que o serializador não consegue gerar: sem isto o painel
                // ficaria esperando em silêncio
                Log.Write("Bridge.Reply: " + e.Message);
                try { s(ToJson(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", "Resposta grande demais ou inválida." } })); } catch { }
            }
        }
    }
}
