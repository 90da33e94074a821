/*
 * Samples machine health on a background thread every 1.5 s. Callers of Get receive the latest
 * snapshot plus rolling CPU, GPU and RAM percentage histories. Get starts the thread on demand and
 * stamps lastAsk and lastFull. Loop exits after 8 s without a call, and Sample drops to a light
 * mode (no GPU query, no process scan) when no full request arrived within 8 s. GPU data comes
 * from nvidia-smi when it answers; otherwise it comes from Windows GPU performance counters plus a
 * registry VRAM total. Shared snapshot state is guarded by L, and GPU state is guarded by locking
 * eng.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>Pulso por segundo da máquina, pro painel ao vivo. Uma coleta a cada 1,5 s
    /// numa thread própria; o painel puxa o snapshot mais recente — nunca toca WMI nem
    /// GPU na thread da interface.</summary>
    public static class LiveMon
    {
        /// <summary>
        /// Numeric fields start at -1, meaning "not read"; Sample plots a negative Usage as 0.
        /// </summary>
        public class Gpu
        {
            public string Name = "";
            public int    Usage = -1, Temp = -1, ClockMhz = -1, Fan = -1;
            public long   MemUsed = -1, MemTotal = -1;
            public double PowerW = -1;
            public string Source = "";
        }

        /// <summary>
        /// Sample builds a new Snap each round and swaps it into last under L, so a caller never
        /// sees one half-filled.
        /// </summary>
        public class Snap
        {
            public float   Cpu;          public Gpu Gpu = new Gpu();
            public ulong   RamTotal;     public ulong RamAvail;
            public long    NetDown;      public long NetUp;
            public string  LinkType = ""; public long LinkMbps;   // Cabo/Wi-Fi e a banda
            public long    DiskFree, DiskTotal;
            public double  UptimeH;
            public double  TimerMs;
            public int     ProcCount;
            public bool    Boost, Fortnite;
            public DateTime At;
        }

        /// <summary>
        /// Guards last, lastAsk, lastFull, the three histories and th.
        /// </summary>
        static readonly object L = new object();
        static Snap last = new Snap();
        /// <summary>
        /// lastAsk controls thread lifetime; lastFull controls full versus light sampling.
        /// </summary>
        static DateTime lastAsk = DateTime.MinValue, lastFull = DateTime.MinValue;
        /// <summary>
        /// Each history keeps at most 60 values, about 90 seconds at the 1.5 s cadence.
        /// </summary>
        static readonly List<float> cpuHist = new List<float>();
        static readonly List<float> gpuHist = new List<float>();
        static readonly List<float> ramHist = new List<float>();
        /// <summary>
        /// Loop sets this to null under L when it exits, so the next Get starts a new thread.
        /// </summary>
        static System.Threading.Thread th;

        /// <summary>Snapshot + histórico. full=true coleta tudo; o painel manda false ao
        /// ocultar (rebaixa pra modo leve — mexer na máquina só com o app visível).</summary>
        public static Snap Get(bool full, out float[] cpuH, out float[] gpuH, out float[] ramH)
        {
            // Checking and starting the thread under the lock keeps two concurrent calls from
            // starting two loops.
            lock (L)
            {
                lastAsk = DateTime.UtcNow;
                if (full) lastFull = lastAsk;
                if (th == null || !th.IsAlive)
                {
                    th = new System.Threading.Thread(Loop) { IsBackground = true, Name = "livemon",
                        Priority = System.Threading.ThreadPriority.BelowNormal };
                    th.Start();
                }
                // Copies are returned so the caller can read them while Loop keeps pushing.
                cpuH = cpuHist.ToArray(); gpuH = gpuHist.ToArray(); ramH = ramHist.ToArray();
                // Until the first sample completes, this is the initial empty Snap with a default
                // At.
                return last;
            }
        }

        static void Loop()
        {
            SysInfo.CpuUsage();                       // primeira amostra de tempo de CPU
            // The pause gives the next CpuUsage call an interval to measure, so the first snapshot
            // carries a real CPU value.
            System.Threading.Thread.Sleep(400);
            while (true)
            {
                // Exit check and clearing th share one lock, so a Get arriving now sees either a
                // live loop or a null th.
                lock (L) { if ((DateTime.UtcNow - lastAsk).TotalSeconds > 8) { th = null; break; } }
                // A failing sample is only logged; the loop keeps running.
                try { Sample(); } catch (Exception ex) { Log.Write("LiveMon: " + ex.Message); }
                System.Threading.Thread.Sleep(1500);
            }
        }

        static void Push(List<float> h, float v) { h.Add(v); if (h.Count > 60) h.RemoveAt(0); }

        static void Sample()
        {
            var s = new Snap { At = DateTime.UtcNow };
            bool full;
            // Full only if Get(true) was called in the last 8 s; after the panel switches to
            // false, sampling turns light within 8 s.
            lock (L) { full = (DateTime.UtcNow - lastFull).TotalSeconds < 8; }

            s.Cpu = SysInfo.CpuUsage();
            ulong tot, avail; SysInfo.Ram(out tot, out avail);
            s.RamTotal = tot; s.RamAvail = avail;
            // Light mode keeps only the adapter name; lock(eng) serializes with GpuOnce, which
            // touches the same cache and counters.
            lock (eng) s.Gpu = full ? GpuSample() : new Gpu { Name = SysInfo.Gpu };
            NetSample(s);
            s.DiskFree = SysInfo.FreeDisk(); s.DiskTotal = SysInfo.TotalDisk();
            s.UptimeH = SysInfo.Uptime.TotalHours;
            try { s.TimerMs = Booster.TimerMs(); } catch { }
            s.Boost = Booster.Active;
            if (full)
            {
                // Only the count is used; each Process is disposed to release its handle.
                try { var ps = Process.GetProcesses(); s.ProcCount = ps.Length; foreach (var p in ps) p.Dispose(); } catch { }
                try { s.Fortnite = Fortnite.Running(); } catch { }
                Procs.Sample(6);
            }
            lock (L)
            {
                last = s;
                Push(cpuHist, s.Cpu);
                Push(gpuHist, s.Gpu.Usage < 0 ? 0 : s.Gpu.Usage);
                // Used RAM percentage, e.g. total 16 GiB and 4 GiB available give 75; a zero total
                // yields 0 instead of dividing by zero.
                Push(ramHist, s.RamTotal == 0 ? 0 : (float)((s.RamTotal - s.RamAvail) * 100.0 / s.RamTotal));
            }
        }

        // ---------------- GPU ----------------

        static string smi; static bool smiChecked; static Gpu smiLast; static DateTime smiNext = DateTime.MinValue;

        /// <summary>
        /// Probes the two paths once; after smiChecked is set, a null set by GpuSample is never
        /// reprobed, so a failure switches to counters permanently.
        /// </summary>
        static string SmiPath()
        {
            if (smiChecked) return smi;
            smiChecked = true;
            foreach (var c in new[] {
                Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             @"NVIDIA Corporation\NVSMI\nvidia-smi.exe") })
                if (File.Exists(c)) { smi = c; break; }
            return smi;
        }

        /// <summary>
        /// Parses invariant-culture text and rounds, e.g. " 45.6" gives 46; empty or non-numeric
        /// text gives -1.
        /// </summary>
        static int PInt(string s)
        {
            double d;
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)Math.Round(d) : -1;
        }
        static double PDbl(string s)
        {
            double d; return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : -1;
        }

        /// <summary>Uma leitura única de GPU sob demanda (aba GPU): NVIDIA completo ou contador genérico.</summary>
        public static Gpu GpuOnce() { try { lock (eng) return GpuSample(); } catch { return new Gpu(); } }

        static Gpu GpuSample()
        {
            var p = SmiPath();
            if (p != null)
            {
                // A successful result is reused for 2.5 s, so at the 1.5 s cadence nvidia-smi runs
                // on about every other sample.
                if (DateTime.UtcNow < smiNext && smiLast != null) return smiLast;
                var r = Shell.Run(p, "--query-gpu=name,utilization.gpu,temperature.gpu,clocks.gr,memory.used,memory.total,power.draw,fan.speed --format=csv,noheader,nounits",
                                  4000);
                if (r.Ok)
                {
                    // Only the first non-empty line, i.e. the first GPU listed, is read.
                    var line = (r.Output ?? "").Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
                    if (line != null)
                    {
                        var c = line.Split(',');
                        // Seven columns are required; the eighth (fan) is used only if present.
                        if (c.Length >= 7)
                        {
                            var g = new Gpu
                            {
                                Name     = c[0].Trim(),
                                Usage    = PInt(c[1]),
                                Temp     = PInt(c[2]),
                                ClockMhz = PInt(c[3]),
                                MemUsed  = PInt(c[4]) >= 0 ? PInt(c[4]) * 1024L * 1024 : -1,
                                MemTotal = PInt(c[5]) >= 0 ? PInt(c[5]) * 1024L * 1024 : -1,
                                PowerW   = PDbl(c[6]),
                                Fan      = c.Length > 7 ? PInt(c[7]) : -1,
                                Source   = "nvidia"
                            };
                            smiLast = g; smiNext = DateTime.UtcNow.AddSeconds(2.5);
                            return g;
                        }
                    }
                }
                // Reached on a failed run, empty output or too few columns.
                smi = null;   // falhou — passa a usar o contador genérico
            }
            return CounterGpu();
        }

        /// <summary>
        /// Keyed by counter instance name; the dictionary also serves as the GPU lock object.
        /// </summary>
        static readonly Dictionary<string, PerformanceCounter> eng = new Dictionary<string, PerformanceCounter>();
        static readonly Dictionary<string, PerformanceCounter> mem = new Dictionary<string, PerformanceCounter>();
        /// <summary>
        /// Instance lists are refreshed at most every 10 s; between refreshes the existing counters
        /// are read.
        /// </summary>
        static DateTime instNext = DateTime.MinValue;
        /// <summary>
        /// Set on any exception; afterwards CounterGpu returns only the name.
        /// </summary>
        static bool countersBroken;

        static Gpu CounterGpu()
        {
            var g = new Gpu { Name = SysInfo.Gpu, Source = "windows" };
            if (countersBroken) return g;
            try
            {
                if (DateTime.UtcNow >= instNext)
                {
                    instNext = DateTime.UtcNow.AddSeconds(10);
                    // Utilização: soma dos engines 3D. Memória: total atual da GPU inteira.
                    var ce = new PerformanceCounterCategory("GPU Engine");
                    // Only 3D engine instances count toward utilization.
                    var names = new HashSet<string>(ce.GetInstanceNames().Where(n => n.Contains("engtype_3D")));
                    // Counters whose instance vanished are disposed and removed before new ones
                    // are added.
                    foreach (var k in eng.Keys.Where(k => !names.Contains(k)).ToList()) { eng[k].Dispose(); eng.Remove(k); }
                    foreach (var nm in names)
                        if (!eng.ContainsKey(nm))
                        {
                            var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", nm, true);
                            // The first read primes the counter so the next read reports a real
                            // value.
                            c.NextValue(); eng[nm] = c;
                        }
                    var cm = new PerformanceCounterCategory("GPU Adapter Memory");
                    var mn = new HashSet<string>(cm.GetInstanceNames());
                    foreach (var k in mem.Keys.Where(k => !mn.Contains(k)).ToList()) { mem[k].Dispose(); mem.Remove(k); }
                    foreach (var nm in mn)
                        if (!mem.ContainsKey(nm)) mem[nm] = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", nm, true);
                }
                float total = 0;
                foreach (var c in eng.Values) { try { total += c.NextValue(); } catch { } }
                // Engine sums are capped, e.g. 40 + 35 + 30 = 105 reports 100.
                g.Usage = (int)Math.Round(Math.Min(100f, total));
                long bytes = 0;
                // The largest adapter value is kept rather than a sum across adapters.
                foreach (var c in mem.Values) { try { bytes = Math.Max(bytes, (long)c.NextValue()); } catch { } }
                g.MemUsed = bytes > 0 ? bytes : -1;
                g.MemTotal = VramTotal();
            }
            catch (Exception ex) { countersBroken = true; Log.Write("LiveMon GPU: " + ex.Message); }
            return g;
        }

        /// <summary>
        /// -2 means not read yet; -1 means read but nothing found. The result is cached for the
        /// process lifetime.
        /// </summary>
        static long vramTotal = -2;
        /// <summary>VRAM total do adaptador (bytes). O contador nativo NÃO expõe isso.</summary>
        public static long VramTotal()
        {
            if (vramTotal != -2) return vramTotal;
            vramTotal = -1;
            try
            {
                using (var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls != null)
                        foreach (var k in cls.GetSubKeyNames())
                        {
                            // Only four-character subkey names are examined.
                            if (k.Length != 4) continue;
                            using (var sk = cls.OpenSubKey(k))
                            {
                                object v = sk?.GetValue("HardwareInformation.qwMemorySize");
                                // Accepts a QWORD or a binary value of at least 8 bytes; anything
                                // else counts as 0.
                                long bytes = v is long l ? l : (v is byte[] a && a.Length >= 8 ? BitConverter.ToInt64(a, 0) : 0);
                                // The largest size among adapters wins.
                                if (bytes > vramTotal) vramTotal = bytes;   // preferir o adaptador real (não o básico/virtual)
                            }
                        }
                }
            }
            catch { }
            return vramTotal;
        }

        /// <summary>
        /// -1 means no previous reading, so the first sample leaves both rates at 0.
        /// </summary>
        static long netRx = -1, netTx = -1;
        static DateTime netAt;

        /// <summary>Taxa real da placa ativa (contador do adaptador em bytes/s — Mbps é o LINK,
        /// não o uso). LinkType/LinkMbps: cabo (Ethernet) ou Wi-Fi + a banda em Mbps.</summary>
        static void NetSample(Snap s)
        {
            try
            {
                long rx = 0, tx = 0; long best = 0; string kind = "";
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211
                        && ni.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
                    string d = (ni.Description ?? "").ToLowerInvariant();
                    // Any description containing one of these substrings is skipped, including
                    // "tap" anywhere in the text.
                    if (d.Contains("virtual") || d.Contains("hyper-v") || d.Contains("vpn") || d.Contains("loopback") || d.Contains("tap") || d.Contains("wan miniport")) continue;
                    // Byte counters are summed over every qualifying adapter that is up.
                    try { var st = ni.GetIPv4Statistics(); rx += st.BytesReceived; tx += st.BytesSent; } catch { }
                    // Speed is in bits per second, so 1,000,000,000 becomes 1000; the fastest
                    // adapter sets LinkType.
                    if (ni.Speed / 1000000 > best) { best = ni.Speed / 1000000; kind = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Cabo"; }
                }
                var now = DateTime.UtcNow;
                if (netRx >= 0)
                {
                    // Intervals shorter than 0.2 s are floored to 0.2 s so a quick resample cannot
                    // inflate the rate.
                    double dt = Math.Max(0.2, (now - netAt).TotalSeconds);
                    // E.g. 3,000,000 more bytes over 1.5 s gives 2,000,000 B/s; a counter that
                    // went backwards reports 0.
                    s.NetDown = (long)Math.Max(0, (rx - netRx) / dt);
                    s.NetUp   = (long)Math.Max(0, (tx - netTx) / dt);
                }
                // The baseline advances every sample, so each rate covers only the last interval.
                netRx = rx; netTx = tx; netAt = now;
                s.LinkMbps = best; s.LinkType = kind;
            }
            catch { }
        }
    }
}
