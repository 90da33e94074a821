using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ixnero
{
    /// <summary>Os processos que mais usaram CPU desde a última amostra (painel ao vivo).</summary>
    public static class Procs
    {
        public class Item { public string Name; public double Cpu; public long Ram; }

        static readonly object L = new object();
        static Dictionary<int, TimeSpan> prev = new Dictionary<int, TimeSpan>();
        static DateTime prevAt = DateTime.MinValue;
        public static List<Item> Last = new List<Item>();

        public static List<Item> Sample(int n)
        {
            lock (L)
            {
                var now = DateTime.UtcNow;
                double secs = prevAt == DateTime.MinValue ? 0 : (now - prevAt).TotalSeconds;
                int cpus = Math.Max(1, Environment.ProcessorCount);
                var cur = new Dictionary<int, TimeSpan>();
                var list = new List<Item>();
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.Id <= 4) continue;
                        TimeSpan t = p.TotalProcessorTime, before;
                        cur[p.Id] = t;
                        double pct = secs > 0 && prev.TryGetValue(p.Id, out before) ? (t - before).TotalSeconds / secs / cpus * 100.0 : 0;
                        list.Add(new Item { Name = p.ProcessName, Cpu = Math.Round(Math.Max(0, pct), 1), Ram = p.WorkingSet64 });
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                prev = cur; prevAt = now;
                Last = list.OrderByDescending(x => x.Cpu).ThenByDescending(x => x.Ram).Take(n).ToList();
                return Last;
            }
        }

        /// <summary>Processo do Windows que nunca é mexido (a mesma lista do BgKiller).</summary>
        public static bool IsProtectedName(string name) { return BgKiller.SysNames.Contains(name); }
    }
}
