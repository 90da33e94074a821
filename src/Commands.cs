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
                            t.Busy = true;
                            try { if (!t.Apply()) throw new UserError(t.LastError ?? "não aplicou"); }
                            finally { t.Busy = false; }
                            return t.State == TweakState.Applied ? "aplicado" : t.State == TweakState.Partial ? "aplicado em parte" : "não se aplica neste PC";
                        });
                        if (done) { ok++; if (t.Reboot) job.Reboot = true; }
                    }
                    job.Summary = ok + " de " + total + " ajustes aplicados.";
                });
            });
            Bridge.On("tweaks.refresh", a => { Probe.Reset(); foreach (var t in AllTweaks()) t.Refresh(); return null; });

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
