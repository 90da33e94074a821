/*
 * Keeps a list of automations, each either an interval job or a plain on/off toggle, plus a
 * periodic scheduler, an activity history and a store of tweaks to re-check. On/off state comes
 * from a definition's own getter/setter delegates or from Settings keys of the form "auto.<id>".
 * Tick is called repeatedly and acts at most once per 20 seconds. It notices when a game closes,
 * then hands due interval jobs to RunOne. RunOne stamps the job's ".last" time and records its
 * summary through Add, which keeps the newest 40 entries in memory and mirrors them to a
 * tab-separated file under a lock. Guard keeps tweak ids in a text file, and Reapply turns back on
 * the ones whose state has reverted.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Ixnero
{
    /// <summary>
    /// Plain definition record. Tick schedules a definition only when Interval is true and Run is
    /// set; the others are toggles whose effect lives elsewhere.
    /// </summary>
    public class AutoDef
    {
        public string Id;
        public string Name;
        public string Icon;
        public bool Interval;              // roda sozinho a cada X minutos
        /// <summary>
        /// Every and SetEvery accept only these minute values; Default is used whenever the stored
        /// value is missing or not in this list.
        /// </summary>
        public int[] Options;              // opções de intervalo (minutos)
        public int Default;
        public bool Pro;
        public string Desc;
        /// <summary>
        /// When set, IsOn reads this instead of the "auto.&lt;id&gt;" setting, and the generic
        /// SetOn then skips writing that setting.
        /// </summary>
        public Func<bool> GetOn;           // custom getter (ex: toggles já existentes do Boost)
        public Action<bool> SetOn;         // custom setter
        /// <summary>
        /// A thrown exception also counts as a result: RunOne turns its message into the summary.
        /// </summary>
        public Func<string> Run;           // faz a coisa; retorna o resumo (ou null = nada pra fazer)
        /// <summary>
        /// A Heavy job that comes due while a game is detected stays due, so it runs on the first
        /// tick after the game is gone.
        /// </summary>
        public bool Heavy;                 // não roda com jogo aberto (o jogo some com foco do Windows e as telas não terminam)
    }

    public static class Automations
    {
        public static readonly List<AutoDef> All = new List<AutoDef>();

        /// <summary>
        /// Returns the first definition with exactly this Id, or null when there is none.
        /// </summary>
        public static AutoDef Find(string id) { return All.FirstOrDefault(a => a.Id == id); }

        public static bool IsOn(AutoDef a)
        {
            if (a.GetOn != null) return a.GetOn();
            return Settings.GetBool("auto." + a.Id, false);
        }

        /// <summary>
        /// The custom setter runs first. The setting is written only when there is no custom
        /// getter, so a definition with a setter but no getter (timer) gets both.
        /// </summary>
        public static void SetOn(AutoDef a, bool on)
        {
            if (a.SetOn != null) a.SetOn(on);
            if (a.GetOn == null) Settings.SetBool("auto." + a.Id, on);
            // The stamp is seeded only when none exists, so the first run waits a full interval:
            // ram with its default 30, switched on at 10:00, first runs on the first tick after
            // 10:30. Re-enabling keeps an old stamp, so an overdue job runs on the next tick.
            if (on && a.Interval && Last(a) == DateTime.MinValue)
                Settings.Set("auto." + a.Id + ".last", DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Log.Write("Automação " + a.Id + ": " + (on ? "ligada" : "desligada"));
        }

        public static int Every(AutoDef a)
        {
            int v;
            // A stored value counts only if it parses and is listed in Options: a stored "45" for
            // ram falls back to 30, and null Options always give Default.
            if (int.TryParse(Settings.Get("auto." + a.Id + ".min", ""), out v) && a.Options != null && a.Options.Contains(v)) return v;
            return a.Default;
        }
        public static void SetEvery(AutoDef a, int min)
        {
            // Rejecting values outside Options means Every never has to discard a value saved
            // through this path.
            if (a.Options == null || !a.Options.Contains(min)) throw new UserError("Intervalo inválido.", null);
            Settings.Set("auto." + a.Id + ".min", min.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static DateTime Last(AutoDef a)
        {
            long t;
            // Ticks are stored with the invariant culture; a value that is missing, unparseable or
            // not positive reads as MinValue, meaning never run.
            if (long.TryParse(Settings.Get("auto." + a.Id + ".last", ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out t) && t > 0)
                return new DateTime(t, DateTimeKind.Utc);
            return DateTime.MinValue;
        }

        public static DateTime Next(AutoDef a)
        {
            DateTime l = Last(a);
            // With no stamp the base is the current time, so Next is always ahead of the now that
            // Tick captured and the job is never due there until SetOn or RunOne writes a stamp.
            return (l == DateTime.MinValue ? DateTime.UtcNow : l).AddMinutes(Every(a));
        }

        /// <summary>Liga o que faz sentido numa máquina nova. Não mexe no que já está ligado.</summary>
        public static int EnableRecommended()
        {
            // Ids with no matching definition are skipped by the null check below.
            string[] boa = { "ram", "temp", "guard", "after_game", "ram_low", "timer", "game_boost", "game_focus" };
            foreach (string id in boa)
            {
                // Skips anything already on, and Pro-only definitions while Lic.Pro is false.
                var a = Find(id); if (a == null || IsOn(a) || (a.Pro && !Lic.Pro)) continue;
                // A failing setter is swallowed so the remaining ids still get enabled.
                try { SetOn(a, true); } catch { }
            }
            // Counts every active automation, not only the ones switched on here.
            return ActiveCount;
        }

        /// <summary>
        /// Calls IsOn for each definition, so custom getters are consulted as well.
        /// </summary>
        public static int ActiveCount { get { return All.Count(IsOn); } }

        // ----- agendador (roda junto com o Booster, a cada 20s) -----
        static DateTime lastTick = DateTime.MinValue;
        /// <summary>
        /// lastGame holds the game seen on the previous tick while after_game is on. The volatile
        /// running flag makes Tick return early while a previous pass has not finished.
        /// </summary>
        static DateTime lastGameCheck = DateTime.MinValue;
        static string lastGame; static volatile bool running;

        /// <summary>
        /// Only the timer toggle needs reapplying at startup; the other toggles' effects are read
        /// on demand.
        /// </summary>
        public static void Boot()
        {
            // reaplica o que deixa ligado de um boot pro outro (timer é o exemplo)
            try { if (Settings.GetBool("auto.timer", false)) Booster.SetTimer(true); } catch { }
        }

        public static void Tick()
        {
            DateTime now = DateTime.UtcNow;
            // lastTick moves only when a pass actually starts, so calls in between are no-ops and
            // do not push the window forward.
            if ((now - lastTick).TotalSeconds < 20 || running) return;
            lastTick = now; running = true;
            try
            {
                bool afterGame = Settings.GetBool("auto.after_game", false);
                bool heavyOn = All.Any(a => a.Interval && a.Heavy && IsOn(a));
                string game = null;
                // The running game is queried only when something here needs it. The ram job's
                // state is its "auto.ram" setting, because it has no custom getter.
                if (afterGame || heavyOn || Settings.GetBool("auto.ram", false)) game = Booster.RunningGame();
                if (afterGame)
                {
                    // A game on the last tick and none now means it just closed: previous "x", now
                    // null, so standby memory is purged and the event is logged under the
                    // after_game title.
                    if (lastGame != null && game == null)
                    {
                        long freed = Booster.PurgeStandby();
                        Add("Limpar RAM quando o jogo fechar", lastGame + " fechou · " + Fmt.Size(freed) + " liberados");
                    }
                    lastGame = game;
                }
                foreach (var a in All.Where(x => x.Interval && x.Run != null && IsOn(x)))
                {
                    // Not due yet; Next is recomputed each tick from the stored stamp and the
                    // current interval choice.
                    if (now < Next(a)) continue;
                    if (a.Heavy && game != null) continue; // deixa a hora pra depois do jogo fechar
                    // Called with manual false, so a null summary leaves no history entry.
                    RunOne(a, false);
                }
            }
            finally { running = false; }
        }

        /// <summary>Roda agora. Manual = True: devolve o resumo (ou aviso de que não tinha nada pra fazer).</summary>
        public static string RunOne(AutoDef a, bool manual)
        {
            string msg;
            try
            {
                // The stamp is written after Run returns, even with a null result, so a run that
                // found nothing to do still waits a full interval.
                msg = a.Run();
                Settings.Set("auto." + a.Id + ".last", DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Manual runs always get a message to show; automatic runs with nothing to report
                // stay silent.
                if (msg == null) msg = manual ? "nada pra fazer agora" : null;
                if (msg != null) Add(a.Name, msg);
            }
            catch (Exception ex)
            {
                msg = "não deu: " + ex.Message;
                // Stamping on failure too means a failing job waits a full interval instead of
                // retrying on every tick.
                Settings.Set("auto." + a.Id + ".last", DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Add(a.Name, msg);
            }
            return msg;
        }

        // ----- registro de atividade -----
        static readonly object L = new object();
        /// <summary>
        /// Newest first; each entry holds local time, title and summary, in that order.
        /// </summary>
        static readonly List<string[]> log = new List<string[]>(); // {quando, título, resumo}
        static string LogFile { get { return System.IO.Path.Combine(Paths.Data, "automacoes.log"); } }

        static void Add(string title, string msg)
        {
            lock (L)
            {
                log.Insert(0, new string[] { DateTime.Now.ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture), title, msg });
                while (log.Count > 40) log.RemoveAt(log.Count - 1);
                try
                {
                    System.IO.Directory.CreateDirectory(Paths.Data);
                    // The whole file is rewritten on each call. Tabs inside fields become spaces
                    // and null becomes empty, so LoadLog's split yields exactly three parts.
                    System.IO.File.WriteAllLines(LogFile, log.Select(l => string.Join("\t", l.Select(x => (x ?? "").Replace("\t", " ")))).ToArray(), System.Text.Encoding.UTF8);
                }
                catch { }
            }
            // Written outside the lock so the general log call does not hold up History readers.
            Log.Write("Automação: " + title + " -> " + msg);
        }

        /// <summary>
        /// Called only from the static constructor; lines that do not split into exactly three
        /// fields are skipped, and file order (newest first) is kept.
        /// </summary>
        static void LoadLog()
        {
            try
            {
                if (!System.IO.File.Exists(LogFile)) return;
                foreach (string raw in System.IO.File.ReadAllLines(LogFile, System.Text.Encoding.UTF8).Take(40))
                {
                    string[] p = raw.Split('\t'); if (p.Length == 3) log.Add(p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a copy of the list taken under the lock, so callers can enumerate it while Add
        /// keeps inserting.
        /// </summary>
        public static List<string[]> History() { lock (L) return log.ToList(); }

        // ----- definições -----
        static Automations()
        {
            All.Add(new AutoDef
            {
                Id = "ram", Name = "Limpar memória RAM", Icon = "memory-stick", Interval = true,
                Options = new[] { 15, 30, 60, 120, 240 }, Default = 30,
                Desc = "Esvazia o cache de memória do Windows (standby) no intervalo que você escolher. Evita travadinha por RAM cheia.",
                // com jogo aberto não dispara
                Run = delegate
                {
                    // Unless "auto.ram.ingame" is on, returning null while a game runs skips the
                    // purge, yet RunOne still stamps it, so the next try is one interval later.
                    if (!Settings.GetBool("auto.ram.ingame", false) && Booster.RunningGame() != null) return null;
                    long freed = Booster.PurgeStandby();
                    return Fmt.Size(freed) + " liberados";
                }
            });
            All.Add(new AutoDef
            {
                Id = "temp", Name = "Limpar arquivos temporários", Icon = "trash-2", Interval = true,
                Options = new[] { 1440, 4320, 10080 }, Default = 1440, Heavy = true,
                Desc = "Temporários do usuário e do Windows, relatórios de erro e cache de atualização. Nada pessoal é apagado.",
                Run = delegate
                {
                    long freed = 0;
                    // Five cleaner items are each scanned and then cleaned. Negative results are
                    // clamped to 0, and an item that throws is skipped so the others still count.
                    foreach (var it in Cleaner.Items.Where(i => i.Id == "temp_user" || i.Id == "temp_win" || i.Id == "wer" || i.Id == "delivery" || i.Id == "dumps"))
                    { try { Cleaner.Scan(it); freed += Math.Max(0, Cleaner.Clean(it)); } catch { } }
                    return Fmt.Size(freed) + " apagados";
                }
            });
            All.Add(new AutoDef
            {
                Id = "dns", Name = "Limpar cache de DNS", Icon = "globe", Interval = true,
                Options = new[] { 60, 360, 1440 }, Default = 360,
                Desc = "Resolve lobby, loja ou site que não carrega depois de trocar de rede ou de DNS.",
                Run = delegate { NetTools.FlushDns(); return "cache limpo"; }
            });
            All.Add(new AutoDef
            {
                Id = "guard", Name = "Proteger as otimizações", Icon = "shield-check", Interval = true,
                Options = new[] { 360, 1440 }, Default = 1440, Heavy = true,
                Desc = "Atualização do Windows às vezes desfaz ajustes. O Hippo confere os que você ligou e reaplica o que voltou.",
                Run = delegate { int n = Guard.Reapply(); return n > 0 ? n + " ajuste(s) reaplicado(s)" : "tudo no lugar"; }
            });
            All.Add(new AutoDef
            {
                Id = "restore", Name = "Ponto de restauração", Icon = "life-buoy", Interval = true,
                Options = new[] { 10080, 20160 }, Default = 10080, Heavy = true,
                Desc = "Uma cópia de segurança do Windows de tempos em tempos, pra voltar se algo der errado.",
                Run = delegate { string e = RestorePoint.Create("Hippo Optimizer - automático"); if (e != null) throw new Exception(e); return "criado"; }
            });
            All.Add(new AutoDef
            {
                Id = "hz", Name = "Monitor sempre no Hz máximo", Icon = "monitor", Interval = true,
                Options = new[] { 10, 60 }, Default = 10,
                Desc = "Se o Windows voltar o monitor pra 60 Hz (driver novo, cabo, outro monitor), o Hippo sobe de novo pro máximo.",
                Run = delegate
                {
                    Insights.RefreshHz();
                    // Within 2 Hz of the maximum counts as already there: max 144 with current 143
                    // returns null, while current 60 triggers SetMaxHz. A maximum of 0 or less
                    // makes it do nothing.
                    if (Insights.MaxHz <= 0 || Insights.CurHz >= Insights.MaxHz - 2) return null;
                    string e = Insights.SetMaxHz();
                    if (e != null) throw new Exception(e);
                    return "monitor em " + Insights.MaxHz + " Hz";
                }
            });
            // Toggle only, with no Run. State lives in Booster.AutoGame and is mirrored to the
            // "autogame" setting.
            All.Add(new AutoDef
            {
                Id = "game_boost", Name = "Boost quando o jogo abrir", Icon = "rocket", Pro = true,
                Desc = "Fecha os apps marcados no Boost, libera RAM, timer em 0,5 ms e pausa serviços. Desliga sozinho quando o jogo fecha.",
                GetOn = () => Booster.AutoGame, SetOn = on => { Booster.AutoGame = on; Settings.SetBool("autogame", on); }
            });
            // Toggle only; the setter here writes no setting, only Lasso.Focus.
            All.Add(new AutoDef
            {
                Id = "game_focus", Name = "Modo Foco quando o jogo abrir", Icon = "crosshair", Pro = true,
                Desc = "O jogo ganha prioridade alta e sai do modo eficiência; apps de fundo que pesam são segurados.",
                GetOn = () => Lasso.Focus, SetOn = on => { Lasso.Focus = on; }
            });
            // No delegates: its state is the "auto.after_game" setting, and the work is done
            // inside Tick.
            All.Add(new AutoDef
            {
                Id = "after_game", Name = "Limpar RAM quando o jogo fechar", Icon = "sparkles",
                Desc = "Fechou a partida, o Hippo devolve a memória que o jogo deixou em cache.",
            });
            All.Add(new AutoDef
            {
                Id = "ram_low", Name = "Limpar RAM quando faltar memória", Icon = "gauge",
                Desc = "Se a memória livre ficar abaixo de 1 GB, o cache é esvaziado na hora (igual ao ISLC).",
                GetOn = () => Booster.AutoRam, SetOn = on => { Booster.AutoRam = on; Settings.SetBool("autoram", on); }
            });
            All.Add(new AutoDef
            {
                Id = "timer", Name = "Timer de 0,5 ms sempre", Icon = "timer",
                Desc = "Mantém o timer do Windows na precisão máxima enquanto o Hippo estiver aberto, não só durante o Boost.",
                SetOn = on => { Settings.SetBool("auto.timer", on); if (on) Booster.SetTimer(true); else if (!Booster.Active) Booster.SetTimer(false); }
            });
            // Runs after all definitions are added, when the class is first used.
            LoadLog();
        }
    }

    /// <summary>Memória do que pode ser desfeito pelo Windows Update.</summary>
    public static class Guard
    {
        static readonly object L = new object();
        /// <summary>
        /// Null until Load runs; after that it is loaded only once.
        /// </summary>
        static HashSet<string> ids;
        static string FilePath { get { return System.IO.Path.Combine(Paths.Data, "ajustes-ligados.txt"); } }

        /// <summary>
        /// Callers hold L. A read failure leaves an empty set that is not retried, because ids is
        /// no longer null.
        /// </summary>
        static void Load()
        {
            if (ids != null) return;
            ids = new HashSet<string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string raw in File.ReadAllLines(FilePath))
                        if (raw.Trim().Length > 0) ids.Add(raw.Trim());
            }
            catch { }
        }

        public static void Mark(string id, bool on)
        {
            lock (L)
            {
                Load();
                // The file is rewritten, sorted, only when the set actually changed; a duplicate
                // add or a missing remove returns early.
                bool changed = on ? ids.Add(id) : ids.Remove(id);
                if (!changed) return;
                try { Directory.CreateDirectory(Paths.Data); File.WriteAllLines(FilePath, ids.OrderBy(x => x).ToArray()); }
                catch { }
            }
        }

        public static int Count { get { lock (L) { Load(); return ids.Count; } } }

        /// <summary>Confere cada um e reaplica só se o Windows Update tiver desmarcado; o que o
        /// usuário desmarcou ele não mexe. Devolve quantos voltaram.</summary>
        public static int Reapply()
        {
            string[] quais;
            // Takes a snapshot under the lock and applies outside it, so Mark is not blocked
            // during slow applies.
            lock (L) { Load(); quais = ids.ToArray(); }
            int voltaram = 0;
            foreach (string id in quais)
            {
                // Searches the general catalog first, then the two game-specific tweak lists; the
                // first match wins.
                Tweak t = Catalog.All.FirstOrDefault(x => x.Id == id) ?? Fortnite.Tweaks.FirstOrDefault(x => x.Id == id) ?? Valorant.Tweaks.FirstOrDefault(x => x.Id == id);
                // Unknown ids, tweaks already busy and tweaks Commands.Allowed rejects are skipped
                // for this pass.
                if (t == null || t.Busy || !Commands.Allowed(t)) continue;
                try
                {
                    t.Refresh();
                    // Only NotApplied or Partial states are reapplied, and a tweak counts only
                    // when Apply returns true; an exception skips just that tweak.
                    if (t.State == TweakState.NotApplied || t.State == TweakState.Partial)
                        if (t.Apply()) voltaram++;
                }
                catch { }
            }
            return voltaram;
        }
    }
}
