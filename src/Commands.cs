using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixnero
{
    /// <summary>Os comandos que o painel chama pela Bridge, agrupados por página.</summary>
    public static class Commands
    {
        /// <summary>Níveis 3 e 4 são do Hippo PRO.</summary>
        public static bool Allowed(Tweak t) { return Lic.Pro || t.Level <= 2; }

        static IEnumerable<Tweak> AllTweaks() { return Catalog.All.Concat(Fortnite.Tweaks).Concat(Valorant.Tweaks); }

        static Tweak FindTweak(string id)
        {
            var t = AllTweaks().FirstOrDefault(x => x.Id == id);
            if (t == null) throw new UserError("Ajuste não encontrado: " + id);
            return t;
        }

        static Dictionary<string, object> TweakView(Tweak t)
        {
            return new Dictionary<string, object> { { "id", t.Id }, { "cat", t.Cat }, { "name", t.Name }, { "desc", t.Desc }, { "warn", t.Warn },
                { "level", t.Level }, { "risk", t.Risk }, { "reboot", t.Reboot }, { "laptopSkip", t.LaptopSkip }, { "state", t.State.ToString() },
                { "busy", t.Busy }, { "allowed", Allowed(t) } };
        }

        static object Ms(DateTime? d) { return d.HasValue ? (object)J.ToMs(d.Value) : null; }

        static Dictionary<string, object> View(Snap s)
        {
            if (s == null) return null;
            return new Dictionary<string, object> { { "procs", s.Procs }, { "services", s.Services }, { "startup", s.Startup },
                { "ramUsed", s.RamUsed }, { "timer", s.Timer }, { "applied", s.Applied }, { "when", J.ToMs(s.When) } };
        }

        static System.Threading.CancellationTokenSource login;

        static Dictionary<string, object> UserView()
        {
            var u = Discord.User;
            if (u == null) return null;
            return new Dictionary<string, object> { { "id", u.Id }, { "name", string.IsNullOrEmpty(u.GlobalName) ? u.Username : u.GlobalName }, { "avatar", Discord.AvatarUrl } };
        }

        static AutoDef Auto(Args a)
        {
            var x = Automations.Find(a.S("id"));
            if (x == null) throw new UserError("Automação desconhecida.");
            return x;
        }

        // ícone como data URL (a política do painel aceita imagens data:)
        static string Png(System.Drawing.Image img)
        {
            if (img == null) return null;
            try { using (var ms = new System.IO.MemoryStream()) { img.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()); } }
            catch { return null; }
        }

        // o formulário de config do jogo vem como dicionário com os nomes dos campos
        static T Form<T>(Args a) { return new System.Web.Script.Serialization.JavaScriptSerializer().ConvertToType<T>(a.O("settings")); }

        // o Boost com as opções escolhidas na página
        static BoostResult Activate() { return Booster.Activate(Settings.GetBool("boost.kill", true), Settings.GetBool("boost.ram", true), Settings.GetBool("boost.timer", true)); }

        // abrir o jogo com Boost: só no PRO
        static void BoostFor(string game, Args a)
        {
            if (!a.B("boost") || !Lic.Pro) return;
            Activate();
            Booster.BeginSession(game);
        }

        static List<FnRegion> Regions(string game) { return game == "vl" ? Valorant.Regions : FnNet.Regions; }

        static FnRegion Region(Args a)
        {
            var r = Regions(a.S("game")).FirstOrDefault(x => x.Id == a.S("region"));
            if (r == null) throw new UserError("Região desconhecida.");
            return r;
        }

        static Dictionary<string, object> RegionsView(string game)
        {
            var best = game == "vl" ? Valorant.Best : FnNet.Best;
            return new Dictionary<string, object> {
                { "regions", Regions(game).Select(r => new Dictionary<string, object> { { "id", r.Id }, { "name", r.Name }, { "city", r.City }, { "ms", r.Ms }, { "testing", r.Testing }, { "host", r.BestHost } }).ToList() },
                { "best", best != null ? best.Id : null }, { "testing", game == "vl" ? Valorant.Testing : FnNet.Testing },
                { "progress", game == "vl" ? Valorant.QualityProgress : FnNet.QualityProgress }, { "connection", FnNet.ConnectionType() } };
        }

        // opções do Boost: as quatro do Booster.Activate, periféricos e o Modo Jogo
        static readonly Dictionary<string, Func<bool>> BoostOptions = new Dictionary<string, Func<bool>>
        {
            { "boost.kill", () => Settings.GetBool("boost.kill", true) }, { "boost.ram", () => Settings.GetBool("boost.ram", true) },
            { "boost.timer", () => Settings.GetBool("boost.timer", true) }, { "boost.killall", () => Settings.GetBool("boost.killall", true) },
            { "keepPeriph", () => BgKiller.KeepPeripherals }, { "gamemode", () => GameMode.Enabled }
        };

        // chave -> padrão (bool) ou texto
        static readonly Dictionary<string, object> Prefs = new Dictionary<string, object>
        {
            { "notify.master", true }, { "notify.game", true }, { "notify.tips", true }, { "notify.done", true }, { "notify.warn", true },
            { "notify.silentgame", false }, { "tray.onclose", true }, { "hotkeys", false }, { "keepLogged", true }, { "window.size", "" }
        };

        public static void Register()
        {
            // ---------- Início ----------
            Bridge.On("app.info", a => new Dictionary<string, object> {
                { "version", Updater.Ver }, { "cpu", SysInfo.Cpu }, { "gpu", SysInfo.Gpu }, { "os", SysInfo.Os }, { "ram", SysInfo.RamText },
                { "cores", Cpu.Describe() }, { "laptop", SysInfo.Laptop }, { "win11", SysInfo.Win11 }, { "license", Lic.View() } });
            Bridge.On("live.get", a =>
            {
                float[] c, g, r;
                var s = LiveMon.Get(a.B("full", true), out c, out g, out r);
                return new Dictionary<string, object> {
                    { "cpu", s.Cpu }, { "gpu", s.Gpu }, { "ramTotal", s.RamTotal }, { "ramAvail", s.RamAvail }, { "netDown", s.NetDown }, { "netUp", s.NetUp },
                    { "linkType", s.LinkType }, { "linkMbps", s.LinkMbps }, { "diskFree", s.DiskFree }, { "diskTotal", s.DiskTotal }, { "uptimeH", s.UptimeH },
                    { "timerMs", s.TimerMs }, { "procCount", s.ProcCount }, { "boost", s.Boost }, { "fortnite", s.Fortnite }, { "at", J.ToMs(s.At) },
                    { "cpuHist", c }, { "gpuHist", g }, { "ramHist", r }, { "top", Procs.Last } };
            });
            Bridge.On("stats.get", a => new Dictionary<string, object> { { "now", View(Stats.Take()) }, { "base", View(Stats.Baseline) } });
            Bridge.On("stats.reset", a => { Stats.ResetBaseline(); return View(Stats.Baseline); });
            Bridge.On("wu.get", a => new Dictionary<string, object> { { "until", Ms(WuPause.PausedUntil()) } });
            Bridge.On("wu.pause", a => { WuPause.Pause(a.I("days", 7)); return Ms(WuPause.PausedUntil()); });
            Bridge.On("wu.resume", a => { WuPause.Resume(); return null; });

            // ---------- Otimizações ----------
            Bridge.On("tweaks.list", a => new Dictionary<string, object> {
                { "tweaks", Catalog.All.Select(TweakView).ToList() }, { "backups", Backup.Count }, { "laptop", SysInfo.Laptop } });
            Bridge.On("tweaks.toggle", a => { Act.ToggleTweak(FindTweak(a.S("id"))); return null; });
            Bridge.On("tweaks.apply", a =>
            {
                var chosen = a.List("ids").Select(FindTweak).ToList();
                var j = new Job("tweaks", "Otimizando o Windows");
                return Job.Start(j, job =>
                {
                    job.Run(job.Add("Ponto de restauração", "life-buoy"), () =>
                    {
                        string e = RestorePoint.Create("Hippo Optimizer - antes das otimizações");
                        if (e != null) throw new UserError(e);
                        return "criado";
                    });
                    int ok = 0, total = 0;
                    foreach (var t in chosen)
                    {
                        if (!Allowed(t)) { job.Notes.Add(t.Name + ": ajuste do Hippo PRO, pulado."); continue; }
                        if (t.LaptopSkip && SysInfo.Laptop) { job.Notes.Add(t.Name + ": pulado no notebook."); continue; }
                        total++;
                        bool done = job.Run(job.Add(t.Name, "sliders"), () =>
                        {
                            t.Refresh();
                            if (t.State == TweakState.NA) return "não se aplica neste PC";
                            t.Busy = true;
                            try { if (!t.Apply()) throw new UserError(t.LastError ?? "não aplicou"); }
                            finally { t.Busy = false; }
                            return t.State == TweakState.Applied ? "aplicado" : t.State == TweakState.Partial ? "aplicado em parte" : "não se aplica neste PC";
                        });
                        if (done && (t.State == TweakState.Applied || t.State == TweakState.Partial)) { ok++; if (t.Reboot) job.Reboot = true; }
                    }
                    job.Summary = ok + " de " + total + " ajustes aplicados.";
                });
            });
            Bridge.On("tweaks.refresh", a => { Probe.Reset(); foreach (var t in AllTweaks()) t.Refresh(); return null; });

            // ---------- Boost e memória ----------
            Bridge.On("boost.get", a => new Dictionary<string, object> {
                { "active", Booster.Active }, { "pro", Lic.Pro }, { "timerMs", Booster.TimerMs() }, { "game", Booster.RunningGame() }, { "autoGame", Booster.AutoGame },
                { "targets", Booster.Targets.Select(t => new Dictionary<string, object> { { "id", t.Id }, { "name", t.Name }, { "selected", t.Selected }, { "running", t.RunningCount() } }).ToList() },
                { "options", BoostOptions.Keys.ToDictionary(k => k, k => BoostOptions[k]()) }, { "frozen", MemTools.FrozenCount } });
            Bridge.On("boost.on", a =>
            {
                if (!Lic.Pro) throw new UserError("Boost é do Hippo PRO", "pro");
                var r = Activate();
                Toast.Show("Boost ligado", r.Killed + " apps fechados · " + Fmt.Size(r.RamFreed) + " de RAM · timer " + r.TimerMs.ToString("0.0") + " ms" + (r.Paused > 0 ? " · " + r.Paused + " serviços pausados" : ""), "ok");
                return null;
            });
            Bridge.On("boost.off", a => { Booster.ManualOff(); Booster.Deactivate(); return null; });
            Bridge.On("boost.option", a =>
            {
                string key = a.S("key"); bool on = a.B("on");
                if (!BoostOptions.ContainsKey(key)) throw new UserError("Opção desconhecida: " + key);
                if (key == "keepPeriph") BgKiller.KeepPeripherals = on;
                else if (key == "gamemode") GameMode.Enabled = on;
                else Settings.SetBool(key, on);
                return null;
            });
            Bridge.On("boost.target", a =>
            {
                var t = Booster.Targets.FirstOrDefault(x => x.Id == a.S("id"));
                if (t == null) throw new UserError("Programa desconhecido.");
                t.Selected = a.B("on");
                return null;
            });
            Bridge.On("bg.scan", a => BgKiller.Scan());
            Bridge.On("bg.close", a =>
            {
                int asked; long freed;
                int closed = BgKiller.Close(a.List("exes"), out asked, out freed);
                return new Dictionary<string, object> { { "closed", closed }, { "asked", asked }, { "freed", freed } };
            });
            Bridge.On("bg.keep", a => { BgKiller.SetKeep(a.S("exe"), a.B("keep")); return null; });
            Bridge.On("bg.freeze", a => MemTools.Freeze(a.List("exes")));
            Bridge.On("bg.unfreeze", a => MemTools.Unfreeze());
            Bridge.On("sessions.get", a => new Dictionary<string, object> {
                { "history", GameSession.History().Select(r => new Dictionary<string, object> { { "game", r.Game }, { "start", J.ToMs(r.Start) }, { "minutes", r.Minutes },
                    { "cpuAvg", r.CpuAvg }, { "coreMax", r.CoreMax }, { "gpuAvg", r.GpuAvg }, { "ramMax", r.RamMax }, { "key", r.Key }, { "verdict", r.Verdict },
                    { "tip", r.Tip }, { "fpsAvg", r.FpsAvg }, { "fpsLow", r.FpsLow } }).ToList() },
                { "enabled", GameSession.Enabled }, { "fpsOn", GameSession.FpsOn }, { "fpsSupported", FpsMeter.Supported } });
            Bridge.On("sessions.option", a =>
            {
                if (a.S("key") == "fps") GameSession.FpsOn = a.B("on"); else GameSession.Enabled = a.B("on");
                return null;
            });
            Bridge.On("mem.get", a => new Dictionary<string, object> { { "status", MemTools.Get() }, { "top", MemTools.Top(10) } });
            Bridge.On("mem.purge", a => Booster.PurgeStandby());
            Bridge.On("mem.flush", a => MemTools.FlushModified());
            Bridge.On("mem.trim", a =>
            {
                long freed;
                int n = MemTools.TrimWorkingSets(out freed);
                return new Dictionary<string, object> { { "trimmed", n }, { "freed", freed } };
            });

            // ---------- Jogos ----------
            Bridge.On("fn.get", a =>
            {
                var c = Fortnite.Read();
                return new Dictionary<string, object> { { "installed", Fortnite.Installed }, { "running", Fortnite.Running() }, { "config", Fortnite.ConfigExists },
                    { "backup", Fortnite.HasBackup }, { "readOnly", Fortnite.ReadOnly }, { "settings", c }, { "issues", Fortnite.Audit(c) }, { "eac", Fortnite.EacProblem() },
                    { "tweaks", Fortnite.Tweaks.Select(TweakView).ToList() }, { "hz", Display.RefreshRate() } };
            });
            Bridge.On("fn.save", a => { Fortnite.Write(Form<FnSettings>(a)); return null; });
            Bridge.On("fn.preset", a => Fortnite.Preset(a.I("which")));
            Bridge.On("fn.fix", a => { var c = Fortnite.Read(); Fortnite.FixIssues(c); Fortnite.Write(c); return null; });
            Bridge.On("fn.restore", a => { Fortnite.RestoreBackup(); return null; });
            Bridge.On("fn.readonly", a => { Fortnite.ReadOnly = a.B("on"); return null; });
            Bridge.On("fn.eacfix", a => { Fortnite.FixEac(); return null; });
            Bridge.On("fn.launch", a => { Fortnite.Launch(); BoostFor("Fortnite", a); return null; });
            Bridge.On("vl.get", a =>
            {
                var c = Valorant.Read();
                var pod = Valorant.Regions.FirstOrDefault(r => r.Id == Valorant.LastPodRegion());
                return new Dictionary<string, object> { { "installed", Valorant.Installed }, { "running", Valorant.Running() }, { "config", Valorant.ConfigExists },
                    { "backup", Valorant.HasBackup }, { "readOnly", Valorant.ReadOnly }, { "settings", c }, { "issues", Valorant.Audit(c) },
                    { "tweaks", Valorant.Tweaks.Select(TweakView).ToList() },
                    { "vanguard", Valorant.VanguardChecks().Select(v => new Dictionary<string, object> { { "title", v.Title }, { "detail", v.Detail }, { "ok", v.Ok }, { "fixText", v.Fix != null ? v.FixText : null } }).ToList() },
                    { "pod", pod != null ? pod.Name : null },
                    { "crosshairs", VlCrosshair.Presets.Select(x => { var c2 = VlCrosshair.Rgb(x.Color); return new Dictionary<string, object> { { "name", x.Name }, { "note", x.Note }, { "code", x.Code }, { "colour", "#" + c2.R.ToString("X2") + c2.G.ToString("X2") + c2.B.ToString("X2") } }; }).ToList() } };
            });
            Bridge.On("vl.save", a => Valorant.Write(Form<VlSettings>(a)));
            Bridge.On("vl.competitive", a => Valorant.Competitive(Valorant.Read()));
            Bridge.On("vl.restore", a => Valorant.RestoreBackup());
            Bridge.On("vl.readonly", a => { Valorant.ReadOnly = a.B("on"); return null; });
            Bridge.On("vl.vgfix", a =>
            {
                var checks = Valorant.VanguardChecks();
                int i = a.I("index", -1);
                if (i < 0 || i >= checks.Count || checks[i].Fix == null) throw new UserError("Esse item não tem conserto automático.");
                checks[i].Fix();
                return null;
            });
            Bridge.On("vl.killriot", a => Valorant.KillRiot());
            Bridge.On("vl.launch", a => { Valorant.Launch(); BoostFor("Valorant", a); return null; });
            Bridge.On("net.regions", a => RegionsView(a.S("game")));
            Bridge.On("net.test", a =>
            {
                string g = a.S("game");
                Action update = () => Bridge.Emit("regions", RegionsView(g));
                if (g == "vl") Valorant.TestRegions(update); else FnNet.TestRegions(update);
                return RegionsView(g);
            });
            Bridge.On("net.quality", a => a.S("game") == "vl" ? Valorant.Quality(Region(a)) : FnNet.Quality(Region(a)));
            Bridge.On("net.live", a =>
            {
                if (!a.B("on")) { FnNet.LiveStop(); return null; }
                FnNet.LiveStart(Region(a), () =>
                {
                    int[] s = FnNet.LiveSamples();
                    int cur, avg, jitter; double loss;
                    FnNet.LiveStats(s, 30, out cur, out avg, out jitter, out loss);
                    Bridge.Emit("live", new Dictionary<string, object> { { "region", FnNet.LiveRegion }, { "cur", cur }, { "avg", avg }, { "jitter", jitter }, { "loss", loss }, { "samples", s } });
                });
                return null;
            });
            Bridge.On("net.trace", a =>
            {
                var r = Region(a);
                var hops = FnNet.Trace(r.BestHost ?? r.Hosts[0], h => Bridge.Emit("hop", h));
                int level;
                string verdict = FnNet.Verdict(hops, out level);
                return new Dictionary<string, object> { { "hops", hops }, { "verdict", verdict }, { "level", level } };
            });
            Bridge.On("net.gateway", a =>
            {
                var gw = FnNet.Gateway();
                if (gw == null) throw new UserError("Não achei o roteador desta rede.");
                return new Dictionary<string, object> { { "gateway", gw.ToString() }, { "quality", FnNet.QuickQuality(gw.ToString(), 20) } };
            });
            Bridge.On("games.list", a => GameOpt.Games);
            Bridge.On("games.add", a =>
            {
                string path = a.S("path").Trim().Trim('"');
                var g = GameOpt.Games; g.Add(path); GameOpt.Games = g;
                return GameOpt.Games;
            });
            Bridge.On("games.remove", a =>
            {
                var g = GameOpt.Games; g.RemoveAll(x => x.Equals(a.S("path"), StringComparison.OrdinalIgnoreCase)); GameOpt.Games = g;
                return GameOpt.Games;
            });

            // ---------- Sistema ----------
            Bridge.On("startup.list", a => StartupMgr.Load().Select(e => new Dictionary<string, object> {
                { "name", e.Name }, { "key", e.ApprovedName }, { "command", e.Command }, { "publisher", e.Publisher }, { "location", e.Location },
                { "enabled", e.Enabled }, { "essential", StartupMgr.IsEssential(e) }, { "icon", Png(e.Icon) } }).ToList());
            Bridge.On("startup.set", a =>
            {
                var e = StartupMgr.Load().FirstOrDefault(x => x.Location == a.S("location") && (x.ApprovedName == a.S("name") || x.Name == a.S("name")));
                if (e == null) throw new UserError("Esse programa não está mais na inicialização.");
                StartupMgr.SetEnabled(e, a.B("enabled"));
                return null;
            });
            Bridge.On("debloat.list", a => { Debloat.Refresh(); return Debloat.Apps; });
            Bridge.On("debloat.remove", a =>
            {
                var want = new HashSet<string>(a.List("packages"), StringComparer.OrdinalIgnoreCase);
                var apps = Debloat.Apps.Where(x => want.Contains(x.Package)).ToList();
                if (apps.Count == 0) throw new UserError("Escolha pelo menos um app.");
                return Job.Start(new Job("debloat", "Removendo apps"), job =>
                {
                    foreach (var app in apps)
                        job.Run(job.Add(app.Name, "trash-2"), () => { if (Debloat.Remove(new[] { app }) == 0) throw new UserError("o Windows não deixou remover"); return "removido"; });
                    job.Summary = job.Steps.Count(x => x.State == 2) + " de " + apps.Count + " apps removidos.";
                });
            });
            Bridge.On("expert.gpu", a =>
            {
                string primary, dedicated;
                bool wrong = Expert.WrongPort(out primary, out dedicated);
                return new Dictionary<string, object> { { "gpus", Expert.Gpus() }, { "link", Expert.GpuLink() }, { "wrongPort", wrong }, { "primary", primary }, { "dedicated", dedicated } };
            });
            Bridge.On("expert.latency", a => Expert.TestLatency(a.I("seconds", 10)));
            Bridge.On("expert.disk", a => Expert.TestDisk());
            Bridge.On("expert.bloat", a => Expert.TestBufferbloat());
            Bridge.On("expert.restartgpu", a => Expert.RestartGpuDriver());

            // ---------- Automações e processos ----------
            Bridge.On("auto.list", a => new Dictionary<string, object> {
                { "all", Automations.All.Select(x => new Dictionary<string, object> { { "id", x.Id }, { "name", x.Name }, { "icon", x.Icon }, { "desc", x.Desc },
                    { "interval", x.Interval }, { "options", x.Options }, { "every", Automations.Every(x) }, { "on", Automations.IsOn(x) }, { "pro", x.Pro },
                    { "runs", x.Run != null }, { "last", Ms(Automations.Last(x) == DateTime.MinValue ? (DateTime?)null : Automations.Last(x)) },
                    { "next", x.Interval && Automations.IsOn(x) ? Ms(Automations.Next(x)) : null } }).ToList() },
                { "history", Automations.History() } });
            Bridge.On("auto.set", a =>
            {
                var x = Auto(a);
                if (a.B("on") && x.Pro && !Lic.Pro) throw new UserError(x.Name + " é do Hippo PRO.", "pro");
                Automations.SetOn(x, a.B("on"));
                return null;
            });
            Bridge.On("auto.every", a => { Automations.SetEvery(Auto(a), a.I("min")); return null; });
            Bridge.On("auto.run", a =>
            {
                var x = Auto(a);
                if (x.Run == null) throw new UserError(x.Name + " roda sozinha quando o jogo abre ou fecha.");
                return Automations.RunOne(x, true);
            });
            Bridge.On("auto.recommended", a => Automations.EnableRecommended());
            Bridge.On("lasso.get", a => new Dictionary<string, object> {
                { "rules", Lasso.Rules.Select(r => new Dictionary<string, object> { { "exe", r.Exe }, { "priority", r.Priority }, { "priorityName", Lasso.PriorityName(r.Priority) },
                    { "cpu", r.Cpu }, { "cpuName", Lasso.CpuName(r.Cpu) }, { "io", r.IoHigh }, { "noEco", r.NoEco } }).ToList() },
                { "focus", Lasso.Focus }, { "proBalance", Lasso.ProBalance }, { "launchers", Lasso.CalmLaunchers }, { "pcores", Lasso.FocusPcores },
                { "hybrid", Cpu.Hybrid }, { "cpu", Cpu.Describe() }, { "contained", Lasso.ContainedNames() }, { "game", Lasso.FocusGame } });
            Bridge.On("lasso.set", a =>
            {
                string exe = a.S("exe").Trim();
                if (exe.IndexOf('|') >= 0) throw new UserError("Digite só o nome do programa, como jogo.exe.");
                Lasso.SetRule(new ProcRule { Exe = exe, Priority = a.I("priority"), Cpu = a.I("cpu"), IoHigh = a.B("io"), NoEco = a.B("noEco") });
                return null;
            });
            Bridge.On("lasso.remove", a =>
            {
                var r = Lasso.RuleFor(a.S("exe"));
                if (r == null) throw new UserError("Não há regra pra esse programa.");
                Lasso.RemoveRule(r);
                return null;
            });
            Bridge.On("lasso.option", a =>
            {
                bool on = a.B("on");
                switch (a.S("key"))
                {
                    case "focus": Lasso.Focus = on; break;
                    case "proBalance": Lasso.ProBalance = on; break;
                    case "launchers": Lasso.CalmLaunchers = on; break;
                    case "pcores": Lasso.FocusPcores = on; break;
                    default: throw new UserError("Opção desconhecida.");
                }
                return null;
            });

            // ---------- Conta ----------
            Bridge.On("account.get", a => new Dictionary<string, object> { { "user", UserView() }, { "license", Lic.View() }, { "hwid", Hwid.Get() } });
            Bridge.On("account.login", a =>
            {
                var cts = new System.Threading.CancellationTokenSource();
                var old = System.Threading.Interlocked.Exchange(ref login, cts);
                if (old != null) { old.Cancel(); System.Threading.Thread.Sleep(300); }   // o login anterior solta a porta
                string err = Discord.Login(cts.Token);
                if (err == "cancel") throw new UserError("Login cancelado.");
                if (err != null) throw new UserError(err);
                switch (Discord.Verify())
                {
                    case MemberStatus.Member: break;
                    case MemberStatus.NotMember: Discord.Forget(); throw new UserError("Entre no servidor do Hippo no Discord e tente de novo.");
                    case MemberStatus.Offline: throw new UserError("Sem conexão com o Discord. Tente de novo.");
                    default: throw new UserError("O Discord não aceitou o acesso. Tente entrar de novo.");
                }
                Bg.Run(() => Lic.Recheck());
                return UserView();
            });
            Bridge.On("account.cancel", a => { var c = login; if (c != null) c.Cancel(); return null; });
            Bridge.On("account.logout", a => { Discord.Forget(); return null; });
            Bridge.On("license.activate", a =>
            {
                string key = a.S("key").Trim();
                if (key.Length == 0) throw new UserError("Cole a sua key.");
                var c = Cloud.Check(key, License.IsHippo(key), true);
                if (!c.Ok) throw new UserError(string.IsNullOrEmpty(c.Reason) ? "Key não aceita." : c.Reason);
                License.Save(key);
                Lic.State = c;
                Bridge.Emit("license", Lic.View());
                return Lic.View();
            });
            Bridge.On("license.remove", a => { License.Remove(); Lic.State = null; Bridge.Emit("license", Lic.View()); return Lic.View(); });
            Bridge.On("license.recheck", a => { Lic.Recheck(); return Lic.View(); });

            // ---------- Ajustes ----------
            Bridge.On("settings.get", a => Prefs.ToDictionary(kv => kv.Key, kv => kv.Value is bool ? (object)Settings.GetBool(kv.Key, (bool)kv.Value) : Settings.Get(kv.Key, (string)kv.Value)));
            Bridge.On("settings.set", a =>
            {
                string key = a.S("key");
                if (!Prefs.ContainsKey(key)) throw new UserError("Ajuste desconhecido: " + key);
                if (Prefs[key] is bool) Settings.SetBool(key, a.B("value")); else Settings.Set(key, a.S("value"));
                if (key == "hotkeys") Ui.Post(() => { if (MainWindow.Instance != null) MainWindow.Instance.ApplyHotkeys(); });
                if (key == "window.size") Ui.Post(() => { if (MainWindow.Instance != null) MainWindow.Instance.ApplySize(a.S("value")); });
                return null;
            });
            Bridge.On("app.exit", a => { Ui.Post(() => { if (MainWindow.Instance != null) MainWindow.Instance.ExitApp(); }); return null; });
        }
    }
}
