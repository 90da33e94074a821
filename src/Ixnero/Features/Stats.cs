using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;

namespace Ixnero
{
    // Instantâneo do estado do sistema. A Linha do tempo guarda uma linha de base e mostra o
    // quanto mudou desde então (sempre real) e, depois de descarregar com o Final da sessão, o
    // quanto isso deixou o PC mais leve (delta comparado à linha de base).
    public class Snap
    {
        public int Procs, Services, Startup, Applied;
        public long RamUsed;          // bytes em uso agora
        public double Timer;          // resolução do cronômetro do Windows (ms)
        public DateTime When;
    }

    public static class Stats
    {
        /// <summary>
        /// Each counter is gathered on its own; one that fails stays 0 instead of spoiling the
        /// snapshot.
        /// </summary>
        public static Snap Take()
        {
            var s = new Snap { When = DateTime.UtcNow };
            try
            {
                var ps = Process.GetProcesses();
                s.Procs = ps.Length;
                // Only the count is kept, so handles are released at once.
                foreach (var p in ps) p.Dispose();
            }
            catch { }
            try
            {
                var svcs = ServiceController.GetServices();
                // Status is read per service; a service whose Status throws counts as not running.
                s.Services = svcs.Count(x => { try { return x.Status == ServiceControllerStatus.Running; } catch { return false; } });
                foreach (var x in svcs) x.Dispose();
            }
            catch { }
            // This is the full startup scan, including icon and version reads.
            try { s.Startup = StartupMgr.Load().Count(e => e.Enabled); } catch { }
            try { ulong total, avail; SysInfo.Ram(out total, out avail); s.RamUsed = (long)(total - avail); } catch { }
            try { s.Timer = Math.Round(Booster.TimerMs(), 2); } catch { }
            try { s.Applied = Catalog.All.Count(x => x.State == TweakState.Applied); } catch { }
            return s;
        }

        /// <summary>
        /// Fields are pipe-separated and use the invariant culture; their order must match Dec.
        /// When is stored as UTC ticks.
        /// </summary>
        static string Enc(Snap s)
        {
            var c = CultureInfo.InvariantCulture;
            return string.Join("|", new[] {
                s.Procs.ToString(c), s.Services.ToString(c), s.Startup.ToString(c), s.RamUsed.ToString(c),
                s.Timer.ToString(c), s.Applied.ToString(c), s.When.Ticks.ToString(c) });
        }

        static Snap Dec(string v)
        {
            try
            {
                var p = v.Split('|');
                var c = CultureInfo.InvariantCulture;
                // Too few fields or any parse failure gives null, which EnsureBaseline treats as
                // no baseline.
                if (p.Length < 7) return null;
                return new Snap
                {
                    Procs = int.Parse(p[0], c), Services = int.Parse(p[1], c), Startup = int.Parse(p[2], c), RamUsed = long.Parse(p[3], c),
                    Timer = double.Parse(p[4], c), Applied = int.Parse(p[5], c), When = new DateTime(long.Parse(p[6], c), DateTimeKind.Utc)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Parsed anew from Settings on every read.
        /// </summary>
        public static Snap Baseline { get { return Dec(Settings.Get("baseline", string.Empty)); } }

        public static void EnsureBaseline(Snap now)
        {
            // An existing valid baseline is kept; a missing or unreadable one is replaced.
            if (Baseline == null) Settings.Set("baseline", Enc(now ?? Take()));
        }

        public static void ResetBaseline() { Settings.Set("baseline", Enc(Take())); }
    }
}
