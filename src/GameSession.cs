/*
 * Watches for a running game and, while one is open, records a five-value sample about every 5 s
 * under lock L. When the game closes, Finish turns those samples into a SessionReport with a
 * verdict chosen by ordered thresholds. The report is put first in a history capped at 20 entries,
 * which is rewritten to a tab-separated file. That history is read from disk lazily, once per
 * process. Performance counters are created on the first Sample of a game and released in
 * FreeCounters when the game ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Ixnero
{
    // Coleta métricas enquanto um jogo está aberto (a cada ~5 s) e, quando ele fecha,
    // transforma as amostras num veredito em português simples (partidas.log).
    // Só lê contadores que o Windows já mantém, e só enquanto o jogo roda.
    // As amostras ficam em memória; o histórico (tabuleiro + log) grava ao fim.
    public static class GameSession
    {
        /// <summary>
        /// Both stamps are UTC. lastCheck paces game detection at 10 s when no game is open and 5 s
        /// during one; lastSample separately paces sampling at 5 s.
        /// </summary>
        static DateTime lastSample = DateTime.MinValue, lastCheck = DateTime.MinValue;
        static string game;
        static DateTime start;
        /// <summary>
        /// One counter per processor instance. It is set to an empty array when the category can't
        /// be read, which makes cpuAvg and maxCore -1 for the whole game.
        /// </summary>
        static System.Diagnostics.PerformanceCounter[] cores;
        // amostras: cpuAvg, maxCore, gpu, ram(%), clock(%) — -1 quando indisponível
        static readonly List<int[]> samples = new List<int[]>();
        /// <summary>
        /// Survives across games, so a later game's odd-numbered samples can reuse a reading from
        /// the previous game until its first even sample.
        /// </summary>
        static int lastGpu = -1;                       // GPU: 1 leitura a cada 2 amostras
        /// <summary>
        /// Guards game, samples and history. Finish takes it again from inside Tick, which works
        /// because C# locks are re-entrant.
        /// </summary>
        static readonly object L = new object();
        static readonly List<SessionReport> history = new List<SessionReport>();
        /// <summary>
        /// Set before the file is read, so a failed or partial read is never retried during this
        /// process.
        /// </summary>
        static bool loaded;

        static string HistoryFile { get { return Path.Combine(Paths.Data, "partidas.log"); } }

        static System.Diagnostics.PerformanceCounter perfLimit;
        /// <summary>
        /// Stops a failed "% Performance Limit" counter from being re-created on every sample.
        /// FreeCounters resets it so the next game tries again.
        /// </summary>
        static bool perfLimitTried;

        public static bool Enabled
        {
            get { return Settings.GetBool("session.analyze", true); }
            set { Settings.SetBool("session.analyze", value); }
        }

        // --------------------------------------------------------------------------------
        // FPS durante a partida. Segue o processo a cada ~20 s (launcher → jogo).
        // --------------------------------------------------------------------------------
        static DateTime lastPids = DateTime.MinValue;

        public static bool FpsOn
        {
            get { return Settings.GetBool("session.fps", true); }
            set
            {
                Settings.SetBool("session.fps", value);
                if (!value) { try { FpsMeter.Stop(); } catch { } }
            }
        }

        public static string Current
        {
            get { return game; }
        }

        // Chamado pelo loop de monitoramento. Barato na maior parte do tempo.
        public static void Tick()
        {
            // A tracked game keeps this running even with analysis off, so that game end is still
            // seen and frozen memory is released.
            if (!Enabled && MemTools.FrozenCount == 0 && game == null) return;
            var now = DateTime.UtcNow;
            if ((now - lastCheck).TotalSeconds < (game == null ? 10 : 5)) return;
            lastCheck = now;
            // Called outside the lock, so the possibly slow process lookup doesn't block
            // History().
            var cur = Booster.RunningGame();
            lock (L)
            {
                if (cur != null && game == null)
                {
                    game = cur; start = now; samples.Clear();
                    if (Enabled && FpsOn && FpsMeter.Supported)
                    {
                        try { FpsMeter.Track(Booster.GamePids()); lastPids = now; if (!FpsMeter.Start()) Log.Write("Medidor de FPS: " + FpsMeter.LastError); }
                        catch (Exception e) { Log.Write("Medidor de FPS: " + e.Message); }
                    }
                }
                else if (cur == null && game != null) { try { if (MemTools.FrozenCount > 0) MemTools.Unfreeze(); } catch { } Finish(); try { FpsMeter.Stop(); } catch { } FreeCounters(); game = null; return; }

                if (game != null && FpsMeter.Running && (now - lastPids).TotalSeconds >= 20)
                {
                    // o launcher pode ter subido o jogo de verdade depois do primeiro Track
                    lastPids = now;
                    try { FpsMeter.Track(Booster.GamePids()); } catch { }
                }

                // FPS tracking above runs even when analysis is off; samples are only taken when
                // it is on.
                if (game == null || !Enabled) return;
                if ((now - lastSample).TotalSeconds < 5) return;
                lastSample = now;
                // A failed sample is dropped. The gap can then cause Finish to skip a short
                // session for having fewer than 6 samples.
                try { samples.Add(Sample()); } catch { }
            }
        }

        // Sem jogo aberto não faz sentido guardar handles de contador.
        static void FreeCounters()
        {
            try { if (cores != null) foreach (var c in cores) c.Dispose(); } catch { }
            try { if (perfLimit != null) perfLimit.Dispose(); } catch { }
            cores = null; perfLimit = null; perfLimitTried = false;
            SelfLite.TrimSoon();
        }

        static int[] Sample()
        {
            if (cores == null)
            {
                try
                {
                    var cat = new System.Diagnostics.PerformanceCounterCategory("Processor");
                    cores = cat.GetInstanceNames().Where(n => n != "_Total")
                               .Select(n => new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", n)).ToArray();
                    // The short sleep gives the next NextValue a real interval to measure.
                    foreach (var c in cores) c.NextValue();        // descarta o 1º valor (sempre 0)
                    System.Threading.Thread.Sleep(200);
                }
                catch { cores = new System.Diagnostics.PerformanceCounter[0]; }
            }
            var vals = cores.Select(c => { try { return c.NextValue(); } catch { return 0f; } }).ToArray();
            // For example, per-core readings {40, 80, 20, 60} give cpuAvg 50 and maxCore 80.
            int cpuAvg = vals.Length > 0 ? (int)vals.Average() : -1;
            int maxCore = vals.Length > 0 ? (int)vals.Max() : -1;

            int gpu = -1;
            // GPU is read when samples.Count is even (0, 2, 4…) or when the last reading was
            // unavailable; for example, count 1 reuses the reading taken at count 0.
            if (samples.Count % 2 == 0 || lastGpu < 0) { var g = LiveMon.GpuOnce(); gpu = g.Usage; lastGpu = gpu; }   // nas demais amostras reaproveita a última leitura
            else gpu = lastGpu;

            ulong total, rest; SysInfo.Ram(out total, out rest);
            // For example, 16 GB total with 4 GB free gives (16-4)*100/16 = 75.
            int ram = total > 0 ? (int)Math.Round((total - rest) * 100.0 / total) : -1;

            int clockPct = -1;
            try
            {
                if (perfLimit == null && !perfLimitTried)
                {
                    perfLimitTried = true;
                    perfLimit = new System.Diagnostics.PerformanceCounter("Processor Information", "% Performance Limit", "_Total");
                    // The first value is discarded, the same priming as the per-core counters.
                    perfLimit.NextValue();
                }
                if (perfLimit != null) clockPct = (int)Math.Round(perfLimit.NextValue());
            }
            catch { perfLimit = null; }

            // The index order here is what avg(i) and max(i) in Finish rely on: 0 cpuAvg, 1
            // maxCore, 2 gpu, 3 ram, 4 clock.
            return new[] { cpuAvg, maxCore, gpu, ram, clockPct };
        }

        static void Finish()
        {
            if (!Enabled) return;
            int minutes = (int)Math.Round((DateTime.UtcNow - start).TotalMinutes);
            // Minutes are rounded, so about 30 s of play already counts as 1. Six samples at 5 s
            // apart need roughly 25–30 s.
            if (minutes < 1 || samples.Count < 6) return;        // aberto por segundos: nada a dizer

            // Both helpers skip -1 entries and return -1 only when every sample had that metric
            // unavailable.
            Func<int, int> avg = i =>
            {
                var v = samples.Select(s => s[i]).Where(x => x >= 0).ToList();
                return v.Count == 0 ? -1 : (int)Math.Round(v.Average());
            };
            Func<int, int> max = i =>
            {
                var v = samples.Select(s => s[i]).Where(x => x >= 0).ToList();
                return v.Count == 0 ? -1 : v.Max();
            };
            var coreV = samples.Select(s => s[1]).Where(x => x >= 0).OrderByDescending(x => x).ToList();
            // Averages the top half of the maxCore values, so a few spikes don't decide alone. For
            // example, [90, 80, 50, 40] takes 2 values → 85, and 7 values take 3.
            int coreMax = coreV.Count == 0 ? -1 : (int)Math.Round(coreV.Take(Math.Max(1, coreV.Count / 2)).Average()); // núcleo mais carregado, suavizado

            var rep = new SessionReport
            {
                Game = game, Start = start.ToLocalTime(), Minutes = minutes,
                CpuAvg = avg(0), CoreMax = coreMax, GpuAvg = avg(2), RamMax = max(3), Samples = samples.Count
            };

            try
            {
                var fs = FpsMeter.Read(0);
                // Fewer than 301 frames leaves FpsAvg and FpsLow unset, and the FPS prefix below
                // is then skipped.
                if (fs.Frames > 300) { rep.FpsAvg = (int)Math.Round(fs.Avg); rep.FpsLow = (int)Math.Round(fs.Low1); }
            }
            catch { }
            int clockPct = avg(4);
            // The first matching branch wins: thermal, ram, gpu, cpu, cap, then ok. For example,
            // RAM 95% with GPU 90% reports ram. A -1 metric never meets a ≥ threshold.
            if (clockPct >= 15) { rep.Key = "thermal"; rep.Verdict = "Processador perdendo clock"; rep.Tip = "Em média o processador ficou " + clockPct + "% abaixo do clock máximo (temperatura ou limite de energia). Limpe a poeira, troque a pasta térmica se for antigo, confira se o plano de energia é o Hippo Ultimate e, em notebook, jogue na tomada."; }
            else if (rep.RamMax >= 92) { rep.Key = "ram"; rep.Verdict = "Memória RAM no limite"; rep.Tip = "A RAM chegou a " + rep.RamMax + "%: o Windows começa a usar o disco e o jogo engasga. Feche o navegador antes de jogar e ligue 'Limpar RAM quando faltar memória' em Automações."; }
            else if (rep.GpuAvg >= 88) { rep.Key = "gpu"; rep.Verdict = "Placa de vídeo no limite"; rep.Tip = "A placa ficou em " + rep.GpuAvg + "% em média: é ela que decide seu FPS. Pra subir: resolução 3D um pouco menor, Modo Desempenho ou DLSS/FSR em Desempenho."; }
            else if (rep.CoreMax >= 85 && (rep.GpuAvg < 0 || rep.GpuAvg < 80)) { rep.Key = "cpu"; rep.Verdict = "Processador no limite"; rep.Tip = "Um núcleo do processador ficou em " + rep.CoreMax + "% enquanto a placa sobrava" + (rep.GpuAvg >= 0 ? " (" + rep.GpuAvg + "%)" : "") + ". Use o Modo Desempenho, distância de visão Perto, feche apps de fundo e ligue o Modo Foco."; }
            else if (rep.GpuAvg >= 0 && rep.GpuAvg < 60 && rep.CoreMax < 70) { rep.Key = "cap"; rep.Verdict = "FPS travado por limite"; rep.Tip = "Nem a CPU nem a placa chegaram perto do máximo: o FPS deve estar travado (limite de FPS, VSync ou o Hz do monitor). Pra menos input lag, use FPS ilimitado com Reflex."; }
            else { rep.Key = "ok"; rep.Verdict = "Sem gargalo claro"; rep.Tip = "CPU e placa trabalharam equilibradas. Seu PC está bem aproveitado."; }

            if (rep.FpsAvg > 0) rep.Tip = "FPS médio " + rep.FpsAvg + " · 1% low " + rep.FpsLow + ". " + rep.Tip;

            // Load runs first so entries already on disk are kept. The new report goes first, and
            // the oldest entries past 20 are dropped before the rewrite.
            lock (L) { Load(); history.Insert(0, rep); while (history.Count > 20) history.RemoveAt(history.Count - 1); Save(); }
            Log.Write("Partida analisada: " + rep.Game + " " + rep.Minutes + " min -> " + rep.Verdict);
            // Only the ok and gpu verdicts are shown as info; all others are shown as warnings.
            try { Toast.Show("Partida analisada: " + rep.Verdict, rep.Game + " · " + rep.Minutes + " min. Veja os detalhes no Boost de Jogo.", rep.Key == "ok" || rep.Key == "gpu" ? "info" : "warn"); } catch { }
        }

        public static List<SessionReport> History()
        {
            // Returns a copy so callers can't change the shared list outside the lock.
            lock (L) { if (history.Count == 0) Load(); return history.ToList(); }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Paths.Data);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Writes 12 tab-separated fields per report, newest first. Start is stored as the
                // ticks of its local time, nulls become empty strings, and tabs inside values
                // become spaces so the columns stay aligned.
                File.WriteAllLines(HistoryFile, history.Select(r => string.Join("\t", new[]
                {
                    r.Game, r.Start.Ticks.ToString(inv), r.Minutes.ToString(inv), r.CpuAvg.ToString(inv), r.CoreMax.ToString(inv), r.GpuAvg.ToString(inv), r.RamMax.ToString(inv),
                    r.Key, r.Verdict, r.Tip, r.FpsAvg.ToString(inv), r.FpsLow.ToString(inv)
                }.Select(x => (x ?? "").Replace("\t", " ")))), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                if (!File.Exists(HistoryFile)) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var line in File.ReadAllLines(HistoryFile, System.Text.Encoding.UTF8))
                {
                    var p = line.Split('\t');
                    // Lines with fewer than 10 fields are skipped. The FPS fields are read only
                    // when there are at least 12 fields; otherwise they are -1. A parse error
                    // stops loading, but reports already added are kept.
                    if (p.Length < 10) continue;
                    history.Add(new SessionReport { Game = p[0], Start = new DateTime(long.Parse(p[1], inv)), Minutes = int.Parse(p[2], inv), CpuAvg = int.Parse(p[3], inv), CoreMax = int.Parse(p[4], inv), GpuAvg = int.Parse(p[5], inv), RamMax = int.Parse(p[6], inv), Key = p[7], Verdict = p[8], Tip = p[9], FpsAvg = p.Length > 11 ? int.Parse(p[10], inv) : -1, FpsLow = p.Length > 11 ? int.Parse(p[11], inv) : -1 });
                }
            }
            catch { }
        }
    }
}
