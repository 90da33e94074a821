/*
 * Routes JSON commands from the panel to registered handlers and sends replies and events back
 * through the single Send delegate. Receive parses a message and checks its id and cmd, Invoke
 * wraps the handler result in an ok/error envelope, and Reply tags that envelope with the same id.
 * Args reads the loosely typed arguments. The other classes here talk to the panel through Emit:
 * Toast filters by settings, Modal keeps extra-button actions by generated id, Lic publishes
 * license views and Job pushes progress snapshots. Job allows one run at a time through a shared
 * counter, and each started run ends with a final snapshot and a refresh event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ixnero
{
    /// <summary>
    /// An error meant for the user: Invoke returns its message and Code in the reply without
    /// logging it, and Job uses its message as the summary.
    /// </summary>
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
        /// <summary>
        /// A null dictionary becomes an empty one, so every reader below can look up keys without a
        /// null check.
        /// </summary>
        public Args(Dictionary<string, object> d) { this.d = d ?? new Dictionary<string, object>(); }
        public object O(string k) { return d.TryGetValue(k, out var v) ? v : null; }
        /// <summary>
        /// Unlike O, a key that is present with a null value counts as absent here.
        /// </summary>
        public bool Has(string k) { return d.ContainsKey(k) && d[k] != null; }
        /// <summary>
        /// Invariant culture keeps decimals formatted with a dot on any locale, so 1.5 becomes
        /// "1.5".
        /// </summary>
        public string S(string k, string def = "") { var v = O(k); return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Decimals round to even, so 2.5 gives 2 and 3.5 gives 4. Text that is not a number, or a
        /// value outside int range, throws inside the try and returns def.
        /// </summary>
        public int I(string k, int def = 0) { var v = O(k); if (v == null) return def; try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; } }
        /// <summary>
        /// Accepts a real bool, or any value whose invariant text is "1" or "true" in any case.
        /// Anything else present, such as "yes" or 2, gives false rather than def.
        /// </summary>
        public bool B(string k, bool def = false) { var v = O(k); if (v is bool b) return b; if (v == null) return def; var s = Convert.ToString(v, CultureInfo.InvariantCulture); return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
        public List<string> List(string k)
        {
            var r = new List<string>();
            // A string is enumerable as chars, so it is excluded explicitly. A missing or non-list
            // value gives an empty list.
            if (!(O(k) is IEnumerable e) || e is string) return r;
            // Null elements are dropped, so the result can be shorter than the source array.
            foreach (var x in e) if (x != null) r.Add(Convert.ToString(x, CultureInfo.InvariantCulture));
            return r;
        }
        /// <summary>
        /// A missing or non-object value yields an empty Args, so nested reads can chain without
        /// null checks.
        /// </summary>
        public Args Sub(string k) { return new Args(O(k) as Dictionary<string, object>); }
    }

    // Ponte entre o JavaScript do painel e os handlers C#: cada comando cai num
    // handler, responde no mesmo id, e eventos vão de volta pelo mesmo canal
    public static class Bridge
    {
        /// <summary>
        /// Null until connected; each sender copies it to a local once and skips sending while it
        /// is null.
        /// </summary>
        public static Action<string> Send;   // conectado ao WebView2 pelo MainWindow
        static readonly Dictionary<string, Func<Args, object>> handlers = new Dictionary<string, Func<Args, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Registering the same command again replaces the earlier handler; names are matched
        /// ordinally and case-sensitively.
        /// </summary>
        public static void On(string cmd, Func<Args, object> fn) { handlers[cmd] = fn; }
        public static bool Has(string cmd) { return handlers.ContainsKey(cmd); }
        public static IEnumerable<string> Commands { get { return handlers.Keys; } }

        // o limite padrão do JavaScriptSerializer é de cerca de 2 MB; aqui sobe para 64 MB
        static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 64 << 20, RecursionLimit = 64 };
        /// <summary>
        /// One serializer instance is shared, so serialization here and deserialization in Receive
        /// both lock on it.
        /// </summary>
        public static string ToJson(object o) { lock (js) return js.Serialize(o); }
        // tolerante: uma falha ao serializar ou enviar não pode derrubar o app
        public static void Emit(string evt, object data)
        {
            var s = Send;
            if (s == null) return;
            try { s(ToJson(new Dictionary<string, object> { { "evt", evt }, { "data", data } })); }
            catch (Exception e) { Log.Write("Bridge.Emit " + evt + ": " + e.Message); }
        }

        /// <summary>
        /// A message that fails to parse, lacks a non-empty string cmd or yields an empty id is
        /// dropped with no reply. A numeric id works because it is converted to text.
        /// </summary>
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
            // Invoke and Reply run together inside the action given to Bg.Run, which keeps each
            // result paired with its own id.
            Bg.Run(() => Reply(id, Invoke(cmd, new Args(argsO as Dictionary<string, object>))));
        }

        /// <summary>
        /// Always returns an envelope with ok. An unknown command, a UserError or any other
        /// exception becomes ok=false, and only the last case is logged with its full trace.
        /// </summary>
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
            // The panel matches the answer to its request by this id.
            r["id"] = id;
            try { s(ToJson(r)); }
            catch (Exception e)
            {
                // resposta que o serializador não consegue gerar: sem isto o painel
                // ficaria esperando em silêncio
                Log.Write("Bridge.Reply: " + e.Message);
                // If even the short error envelope cannot be sent, the failure is swallowed.
                try { s(ToJson(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", "Resposta grande demais ou inválida." } })); } catch { }
            }
        }
    }

    public static class Act
    {
        /// <summary>
        /// Turning a tweak on is refused when Commands.Allowed rejects it; turning it off is never
        /// refused.
        /// </summary>
        public static void ToggleTweak(Tweak t)
        {
            if (t == null || t.Busy) return;
            bool wantOn = t.State != TweakState.Applied;
            if (wantOn && !Commands.Allowed(t))
            {
                Toast.Show("Ajuste PRO", t.Name + " faz parte do Hippo PRO.", "info");
                Bridge.Emit("upsell", t.Name);
                return;
            }
            // Busy is checked and set under a lock on the tweak, so of two quick clicks only one
            // starts a task.
            lock (t) { if (t.Busy) return; t.Busy = true; }   // dois cliques antes da tarefa começar: só um passa
            Bg.Run(() =>
            {
                bool ok;
                try { ok = wantOn ? t.Apply() : t.Revert(); }
                finally { t.Busy = false; }
                if (!ok && t.LastError != null) Toast.Show("Não deu pra " + (wantOn ? "aplicar" : "reverter"), t.LastError, "err");
                else Toast.Show(wantOn ? "Ativado: " + t.Name : "Revertido: " + t.Name, t.Reboot ? "Reinicie o PC pra entrar em vigor." : "Já está valendo.", wantOn ? "ok" : "info");
                Ui.InvalidateAll();
            });
        }
    }

    public static class Lic
    {
        static readonly object L = new object();
        public static CloudCheck State;
        public static DateTime LastCheck = DateTime.MinValue;
        public static string Key { get { return License.Stored(); } }
        /// <summary>
        /// Needs both an Ok state and a stored key, so removing the key turns Pro off even while
        /// State still reads Ok.
        /// </summary>
        public static bool Pro { get { var s = State; return s != null && s.Ok && !string.IsNullOrEmpty(Key); } }

        public static void Boot()
        {
            var k = Key;
            // With no key, State stays null and View reports "none".
            if (string.IsNullOrEmpty(k)) return;
            // abre já com o cache; só depois pergunta pra nuvem (não trava o boot)
            try { State = Cloud.Cached(k); } catch { }
            Bg.Run(() => Recheck());
        }

        public static CloudCheck Recheck()
        {
            string k = Key;
            if (string.IsNullOrEmpty(k)) { State = null; return null; }
            // Without a user, the current State is returned unchanged and no check is made.
            if (Discord.User == null) return State; // sem usuário no app não dá pra recheckar
            CloudCheck c;
            // The lock serializes concurrent cloud checks.
            lock (L) { c = Cloud.Check(k, true, false); }
            LastCheck = DateTime.UtcNow;
            // An Offline result keeps an Ok state while its grace period lasts. For example, with
            // GraceUntil three days ahead, Pro survives a network outage; once the grace time
            // passes, the Offline result replaces State.
            if (c.Status == CloudStatus.Offline && State != null && State.Ok && State.GraceUntil.HasValue && DateTime.UtcNow < State.GraceUntil.Value)
                return State;
            // Error and Relogin keep the old State but still emit a view, so the panel is told
            // about the attempt.
            if (c.Status == CloudStatus.Error || c.Status == CloudStatus.Relogin)
            { Bridge.Emit("license", View()); return State; }
            // Pro is captured before State is replaced, so the toast fires only on a change from
            // Pro to not Pro, and only for Expired or Revoked.
            bool was = Pro;
            State = c;
            Bridge.Emit("license", View());
            if (was && !Pro)
            {
                if (c.Status == CloudStatus.Expired || c.Status == CloudStatus.Revoked)
                    Toast.Show(c.Status == CloudStatus.Expired ? "Seu passe venceu" : "Assinatura desativada", (c.Reason ?? string.Empty) + " O Hippo continua no modo grátis.", "warn");
            }
            return c;
        }

        public static Dictionary<string, object> View()
        {
            var c = State; var k = Key;
            // The status is "none" with no key and "checking" while State is null; otherwise it is
            // the enum name in lower case, so CloudStatus.Expired gives "expired".
            string status = string.IsNullOrEmpty(k) ? "none" : c == null ? "checking" : c.Status.ToString().ToLowerInvariant();
            // plan is the cloud plan name, or "monthly" when that is empty, for keys that
            // License.IsHippo accepts. With no key it is "free", and any other key gives "keygen".
            // lifetime means an Ok state with no expiry.
            return new Dictionary<string, object> {
                { "pro", Pro }, { "status", status },
                { "reason", c != null ? c.Reason : string.Empty },
                { "expires", c != null && c.Expires.HasValue ? (object)J.ToMs(c.Expires.Value) : null },
                { "lifetime", c != null && c.Ok && c.Expires == null },
                { "plan", License.IsHippo(k) ? (string.IsNullOrEmpty(Cloud.PlanName) ? "monthly" : Cloud.PlanName) : (string.IsNullOrEmpty(k) ? "free" : "keygen") },
                { "key", License.Masked(k) },
                { "offline", c != null && c.FromCache }
            };
        }
    }

    public static class Ui
    {
        public static void Post(Action a)
        {
            // The action goes to the window's thread only while its handle exists and it is not
            // disposed. With no usable window, or if BeginInvoke throws, it runs on the calling
            // thread and any error is logged.
            var m = MainWindow.Instance;
            if (m != null && m.IsHandleCreated && !m.IsDisposed)
            {
                try { m.BeginInvoke(a); return; } catch { }
            }
            try { a(); } catch (Exception e) { Log.Write("Ui.Post: " + e.Message); }
        }
        public static void InvalidateAll() { Bridge.Emit("refresh", null); }
    }

    public static class Toast
    {
        /// <summary>
        /// The filters run in order: the master switch, then silence during a game session for
        /// everything except errors, then the per-category switches.
        /// </summary>
        public static void Show(string title, string msg, string kind = "ok")
        {
            // se ele desligou "Dicas e avisos do Hippo", quieto. Finalização de Boost/Modo Foco passa
            // por cá também, então esse interruptor é o "tudo isso", sim.
            try
            {
                if (!Settings.GetBool("notify.master", true)) return;
                bool err = kind == "err";
                if (!err && Settings.GetBool("notify.silentgame", false) && GameSession.Current != null) return;
                // Game messages are recognized by a case-insensitive title prefix. A title such as
                // "Boost concluído" counts as a game message and obeys only notify.game.
                bool game = (title ?? string.Empty).StartsWith("Boost", StringComparison.OrdinalIgnoreCase)
                         || (title ?? string.Empty).StartsWith("Partida", StringComparison.OrdinalIgnoreCase)
                         || (title ?? string.Empty).StartsWith("Modo Foco", StringComparison.OrdinalIgnoreCase);
                if (game && !Settings.GetBool("notify.game", true)) return;
                // Kinds other than info, ok, warn and err pass every category filter.
                if (!game && kind == "info" && !Settings.GetBool("notify.tips", true)) return;
                if (!game && kind == "ok" && !Settings.GetBool("notify.done", true)) return;
                if (!game && (kind == "warn" || err) && !Settings.GetBool("notify.warn", true)) return;
            }
            catch { }
            // If reading the settings throws, the filtering stops and the toast is still sent.
            Bridge.Emit("toast", new Dictionary<string, object>
            {
                { "title", title ?? string.Empty }, { "msg", msg ?? string.Empty }, { "kind", kind ?? "ok" }
            });
        }
    }

    public class InfoModal
    {
        public string TitleText = string.Empty;
        public string Icon = "info";   // info | ok | warn | err
        public string Msg = string.Empty;
        public string Extra;           // botão extra (ex.: "Copiar diagnóstico")
        public Action ExtraAction;
    }

    public static class Modal
    {
        static readonly Dictionary<string, Action> actions = new Dictionary<string, Action>();
        static readonly object L = new object();

        /// <summary>
        /// An id is generated only when there is an extra action, so extraId is null for modals
        /// without one.
        /// </summary>
        public static void Show(InfoModal m)
        {
            string id = null;
            if (m.ExtraAction != null)
            {
                id = Guid.NewGuid().ToString("N");
                lock (L) { actions[id] = m.ExtraAction; }
            }
            Bridge.Emit("info", new Dictionary<string, object>
            {
                { "title", m.TitleText }, { "icon", m.Icon }, { "msg", m.Msg }, { "extra", m.Extra }, { "extraId", id }
            });
        }

        /// <summary>
        /// The action is removed under the lock before it runs, so each id runs at most once. A
        /// null, unknown or already used id returns false.
        /// </summary>
        public static bool RunExtra(string id)
        {
            Action a; lock (L) { if (id == null || !actions.TryGetValue(id, out a)) return false; actions.Remove(id); }
            Bg.Run(a);
            return true;
        }
    }
    public class Job
    {
        /// <summary>
        /// Twelve hex characters taken from a fresh GUID.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string Kind;
        public string Title;
        public string Summary = string.Empty;
        public string Mood = "work";
        public string Badge;
        public volatile bool Done;
        public volatile bool Reboot;
        // notas de acompanhamento
        public List<string> Notes = new List<string>();
        public Dictionary<string, object> Extra = new Dictionary<string, object>();
        public readonly List<Step> Steps = new List<Step>();
        /// <summary>
        /// A negative value means the running step reports no fraction of its own.
        /// </summary>
        public double SubProgress = -1;
        /// <summary>
        /// Holds 0 when idle and 1 while a job runs; it is changed only through Interlocked.
        /// </summary>
        static int running;
        public static Job Current;

        public Job(string kind, string title) { Kind = kind; Title = title; }

        public Step Add(string name, string icon)
        {
            var s = new Step { Name = name, Icon = icon };
            Steps.Add(s);
            return s;
        }

        public static bool Busy { get { return running != 0; } }

        public static object Start(Job j, Action<Job> work)
        {
            // The compare-exchange from 0 to 1 lets only one Start win. A second call while a job
            // runs throws a UserError with code "busy".
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
                throw new UserError("Segura aí: o Hippo ainda está terminando a tarefa anterior.", "busy");
            Current = j;
            j.Push();
            var th = new Thread(() =>
            {
                try
                {
                    work(j);
                }
                catch (UserError ue) { j.Mood = "error"; j.Summary = ue.Message; }
                catch (Exception e)
                {
                    j.Mood = "error"; j.Summary = "Ih, deu uma travadinha: " + e.Message; Log.Write("Job " + j.Kind + ": " + e);
                }
                finally
                {
                    // etapa que ficou no meio = erro
                    foreach (var s in j.Steps) if (s.State == 1) s.State = 4;
                    // A mood still at "work" means the work never set one: any failed step gives
                    // "warn", otherwise "done".
                    if (j.Mood == "work") j.Mood = j.Steps.Any(s => s.State == 4) ? "warn" : "done";
                    j.Done = true;
                    // The flag is released before the final push and refresh, so anything reacting
                    // to them already sees Busy as false.
                    Interlocked.Exchange(ref running, 0);
                    j.Push();
                    Ui.InvalidateAll();
                }
            })
            { IsBackground = true, Name = "job-" + j.Kind };
            th.Start();
            // Returns as soon as the thread starts; progress then arrives through "job" events.
            return new Dictionary<string, object> { { "jobId", j.Id } };
        }

        /// <summary>
        /// The act may set the step's State itself, for example to 4, and that value is kept. Run
        /// returns true only when the step ends at 2, and an exception marks it 4 with the message
        /// as its detail.
        /// </summary>
        public bool Run(Step st, Func<string> act)
        {
            if (st == null) return false;
            st.State = 1;
            SubProgress = -1;
            Push();
            try
            {
                st.Detail = act() ?? string.Empty;
                if (st.State == 1) st.State = 2;
            }
            catch (UserError ue) { st.Detail = ue.Message; st.State = 4; }
            catch (Exception e) { st.Detail = "não deu: " + e.Message; st.State = 4; Log.Write("Etapa '" + st.Name + "': " + e.Message); }
            Push();
            return st.State == 2;
        }

        DateTime lastPush;
        public void Progress(Step st, double p, string detail)
        {
            SubProgress = p;
            if (detail != null && st != null) st.Detail = detail;
            // lastPush starts at DateTime.MinValue, so the first call always pushes. A call that
            // is throttled still stores the new values, and the next push carries them.
            if ((DateTime.UtcNow - lastPush).TotalMilliseconds < 120) return; // throttle
            Push();
        }

        public void Push()
        {
            lastPush = DateTime.UtcNow;
            Bridge.Emit("job", Snapshot());
        }

        public Dictionary<string, object> Snapshot()
        {
            int finished = Steps.Count(s => s.State >= 2);
            // Steps in state 2 or 4 count as finished. With 4 steps, 1 finished and a SubProgress
            // of 0.5, progress is (1+0.5)/4 = 0.375. With no SubProgress and a step running, it is
            // (1+0.4)/4 = 0.35. The value is capped at 0.99 until Done.
            double p = Steps.Count == 0 ? (Done ? 1 : 0) : (finished + (SubProgress >= 0 ? SubProgress : (Steps.Any(s => s.State == 1) ? 0.4 : 0))) / Steps.Count;
            return new Dictionary<string, object>
            {
                { "id", Id }, { "kind", Kind }, { "title", Title }, { "summary", Summary }, { "mood", Mood },
                { "badge", Badge }, { "done", Done }, { "reboot", Reboot },
                { "progress", Done ? 1.0 : Math.Min(0.99, p) },
                { "notes", Notes },
                { "extra", Extra },
                { "steps", Steps.Select(s => new Dictionary<string, object> { { "name", s.Name }, { "icon", s.Icon }, { "state", s.State }, { "detail", s.Detail } }).ToList() }
            };
        }

        public class Step
        {
            public string Name, Icon;
            /// <summary>
            /// State is volatile because the job thread writes it while Snapshot reads it.
            /// </summary>
            public volatile int State; // 0 pendente, 1 rodando, 2 ok, 4 erro
            public volatile string Detail = string.Empty;
        }
    }
}
