/*
 * Runs hardware and network diagnostics as static helpers, each returning a plain result object or
 * value, with Portuguese verdict text for the user. The display helpers compare the primary
 * attached adapter from user32 with WMI video controller names to spot a desktop whose screen runs
 * on a non-dedicated GPU. GPU names are cached in a static field for the life of the process, and
 * PCIe/BAR1 data from nvidia-smi is cached for ten minutes. The latency, disk and bufferbloat
 * tests block the caller for several seconds, and they and the driver restart write a summary to
 * Log.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Ixnero
{
    public static class Expert
    {
        /// <summary>
        /// The caller must set cb in the struct before each call; the function returns false once
        /// the index passes the last device, which ends the enumeration loop.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string dev, uint i, ref DISPLAY_DEVICE dd, uint flags);
        /// <summary>
        /// Fixed-length strings match the sizes of the Unicode native structure, so Marshal.SizeOf
        /// gives the byte count the API expects in cb.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE { public int cb; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString; public int StateFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey; }
        /// <summary>
        /// Bit masks tested against StateFlags.
        /// </summary>
        private const int PRIMARY = 4, ATTACHED = 1;

        /// <summary>
        /// Null until the first Gpus call; afterwards it holds the list, even an empty one, so WMI
        /// is queried only once.
        /// </summary>
        private static List<string> gpus;

        /// <summary>
        /// Returns the adapter description of the first device flagged both primary and attached,
        /// or null when none of the first 16 indexes match or the call throws.
        /// </summary>
        public static string PrimaryAdapter()
        {
            try
            {
                for (uint i = 0; i < 16; i++)
                {
                    var dd = new DISPLAY_DEVICE(); dd.cb = Marshal.SizeOf(dd);
                    // A false return means no device at this index, so later indexes are not
                    // tried.
                    if (!EnumDisplayDevices(null, i, ref dd, 0)) break;
                    if ((dd.StateFlags & PRIMARY) != 0 && (dd.StateFlags & ATTACHED) != 0) return dd.DeviceString;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Any WMI failure is swallowed and leaves an empty list, which is cached like a real
        /// result.
        /// </summary>
        public static List<string> Gpus()
        {
            if (gpus != null) return gpus;
            var list = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        string n = Convert.ToString(o["Name"]);
                        // Blank names are dropped and the rest trimmed so Dedicated matches on
                        // clean text.
                        if (!string.IsNullOrWhiteSpace(n)) list.Add(n.Trim());
                    }
            }
            catch { }
            return gpus = list;
        }

        /// <summary>
        /// Name heuristic: NVIDIA always counts; Intel counts only with "Arc" and without
        /// "Graphics"; Radeon counts with " RX" or "Pro W", so "AMD Radeon RX 6600" is true while
        /// "AMD Radeon(TM) Graphics" is false.
        /// </summary>
        private static bool Dedicated(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0) return true;
            if (n.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 && (n.IndexOf(" RX", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Pro W", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            return false;
        }

        /// <summary>
        /// Both out values are filled before any check, so callers can show them even when the
        /// result is false.
        /// </summary>
        public static bool WrongPort(out string primary, out string dedicated)
        {
            primary = PrimaryAdapter();
            dedicated = Gpus().FirstOrDefault(Dedicated);
            // Laptops, or a missing primary or dedicated adapter, give false; otherwise true means
            // a dedicated GPU exists but the primary display adapter's name fails the Dedicated
            // test.
            if (SysInfo.Laptop || primary == null || dedicated == null) return false;
            return !Dedicated(primary);
        }

        private static string Smi()
        {
            // The System32 copy wins over the Program Files copy; null when neither exists.
            foreach (string p in new[] { Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe") }) if (File.Exists(p)) return p;
            return null;
        }

        public class Link
        {
            /// <summary>
            /// -1 marks a value that nvidia-smi did not give or that failed to parse.
            /// </summary>
            public int Width = -1, WidthMax = -1, Gen = -1, GenMax = -1;
            public long Bar1Mb = -1, VramMb = -1;
            /// <summary>
            /// Null when BAR1 size is unknown, otherwise true when BAR1 exceeds 1024 MB.
            /// </summary>
            public bool? Rebar;
        }

        private static Link link;
        private static DateTime linkAt;
        public static Link GpuLink()
        {
            // A result younger than ten minutes is returned as is, including one where every field
            // stayed unknown.
            if (link != null && (DateTime.UtcNow - linkAt).TotalMinutes < 10) return link;
            Link l = new Link();
            string smi = Smi();
            if (smi != null)
            {
                try
                {
                    // Asks for five CSV fields without header or units, so each field is a bare
                    // number.
                    string o = Shell.Run(smi, "--query-gpu=pcie.link.width.current,pcie.link.width.max,pcie.link.gen.current,pcie.link.gen.max,memory.total --format=csv,noheader,nounits", 8000, false).Output ?? "";
                    // Only the first output line is read, so with several NVIDIA GPUs just the
                    // first one is reported.
                    var f = o.Split(new char[] { '\n' })[0].Split(',').Select(x => x.Trim()).ToArray();
                    // Fields map in query order: width, max width, generation, max generation,
                    // total memory; a field that fails to parse keeps its -1.
                    if (f.Length >= 5) { int v; if (int.TryParse(f[0], out v)) l.Width = v; if (int.TryParse(f[1], out v)) l.WidthMax = v; if (int.TryParse(f[2], out v)) l.Gen = v; if (int.TryParse(f[3], out v)) l.GenMax = v; if (int.TryParse(f[4], out v)) l.VramMb = v; }
                    string d = Shell.Run(smi, "-q -d MEMORY", 8000, false).Output ?? "";
                    int i = d.IndexOf("BAR1 Memory Usage", StringComparison.OrdinalIgnoreCase);
                    if (i >= 0)
                    {
                        // Looks for the first "Total" after the BAR1 header, so the framebuffer
                        // total that appears earlier in the report is skipped.
                        string sec = d.Substring(i); int t = sec.IndexOf("Total", StringComparison.OrdinalIgnoreCase);
                        if (t >= 0)
                        {
                            string line = sec.Substring(t).Split(new char[] { '\n' })[0];
                            // Keeps every digit on that line, so "Total : 16384 MiB" becomes
                            // 16384, which sets Rebar to true.
                            string num = new string(line.Where(char.IsDigit).ToArray()); long mb;
                            if (long.TryParse(num, out mb)) { l.Bar1Mb = mb; l.Rebar = mb > 1024; }
                        }
                    }
                }
                catch { }
            }
            // The timestamp is set even when nvidia-smi is absent or failed, so the empty result
            // is cached too.
            linkAt = DateTime.UtcNow;
            return link = l;
        }

        public class Latency
        {
            public double Avg, P99, Max;
            public int Spikes, Samples;
            public string Verdict, Tip;
            public int Level;
        }

        // Mede o atraso do timer do Windows: cada Sleep(1) deveria durar perto de 1 ms;
        // driver ruim de Wi-Fi/áudio e serviço agressivo sobem isso.
        public static Latency TestLatency(int seconds)
        {
            // Records the current timer value so the setting can be put back afterwards.
            double before = Booster.TimerMs();
            Booster.SetTimer(true);
            var samples = new List<double>();
            // Highest priority narrows the thread's own scheduling delay so the measured excess
            // reflects the system; IsBackground lets the process exit if the thread is still
            // running.
            var worker = new System.Threading.Thread(() =>
            {
                var sw = new Stopwatch();
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                // Each sample is the real length of a 1 ms sleep, in milliseconds.
                while (DateTime.UtcNow < end) { sw.Restart(); System.Threading.Thread.Sleep(1); samples.Add(sw.Elapsed.TotalMilliseconds); }
            }) { Priority = System.Threading.ThreadPriority.Highest, IsBackground = true };
            worker.Start();
            // Waits at most three seconds past the test length before reading the samples.
            worker.Join((seconds + 3) * 1000);
            // The timer is switched back only if it was above 2 ms before, no Booster mode is
            // active and the auto.timer setting is off.
            if (before > 2 && !Booster.Active && !Settings.GetBool("auto.timer", false)) Booster.SetTimer(false);
            var r = new Latency { Samples = samples.Count };
            // Fewer than 50 samples gives only a verdict and tip, with all timings left at zero.
            if (samples.Count < 50) { r.Verdict = "Não deu pra medir"; r.Tip = "Tente de novo com o PC parado."; return r; }
            var s = samples.OrderBy(x => x).ToList();
            // The expected 1 ms is subtracted and the rest turned into microseconds, floored at 0:
            // an average sleep of 1.4 ms gives 400.
            r.Avg = Math.Round(Math.Max(0, samples.Average() - 1) * 1000);
            // Index Count×0.99 of the sorted list: with 1000 samples, element 990.
            r.P99 = Math.Round(Math.Max(0, s[(int)(s.Count * 0.99)] - 1) * 1000);
            r.Max = Math.Round(Math.Max(0, s.Last() - 1) * 1000);
            // A spike is a sleep over 3 ms, that is more than 2 ms late.
            r.Spikes = samples.Count(x => x > 3);
            // Level 3 needs p99 ≤ 700 µs and max ≤ 2000 µs; level 2 needs p99 ≤ 1500 µs and at
            // most three spikes; anything else is level 1.
            if (r.P99 <= 700 && r.Max <= 2000) { r.Level = 3; r.Verdict = "Latência excelente"; r.Tip = "Nenhum driver segurando o processador. Nada pra mexer aqui."; }
            else if (r.P99 <= 1500 && r.Spikes <= 3) { r.Level = 2; r.Verdict = "Latência boa"; r.Tip = "Alguns picos isolados, normal. Se sentir travadinha, rode de novo com o jogo aberto."; }
            else { r.Level = 1; r.Verdict = "Picos de latência"; r.Tip = "Algum driver está segurando o processador (" + r.Spikes + " picos acima de 2 ms). Os culpados mais comuns: Wi-Fi/Bluetooth, áudio (Realtek/Nahimic), RGB e driver de vídeo antigo. Atualize os drivers e teste com o Wi-Fi desligado."; }
            Log.Write("Teste de latência: média " + r.Avg + " µs, p99 " + r.P99 + " µs, máx " + r.Max + " µs, picos " + r.Spikes);
            return r;
        }

        public class Disk
        {
            public int WriteMBs, ReadMBs;
            public string Drive;
            public string Verdict;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr h, IntPtr buf, int n, out int written, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr h, IntPtr buf, int n, out int read, IntPtr ov);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        private static extern IntPtr VirtualAlloc(IntPtr a, UIntPtr size, uint type, uint prot);
        [DllImport("kernel32.dll")]
        private static extern bool VirtualFree(IntPtr a, UIntPtr size, uint type);

        // CreateFile + NO_BUFFERING mede o disco de verdade (sem o cache do Windows mascarar).
        public static Disk TestDisk()
        {
            // Tests the drive holding the system directory, while the file goes to the temp
            // folder.
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            string path = Path.Combine(Path.GetTempPath(), "hippo-disk-test.tmp");
            var r = new Disk { Drive = drive.TrimEnd('\\') };
            // Stops early with under 3 GB free; a FreeDisk result of zero or less lets the test
            // run.
            if (SysInfo.FreeDisk() > 0 && SysInfo.FreeDisk() < 3L * 1024 * 1024 * 1024) { r.Verdict = "Pouco espaço livre pra testar (precisa de 3 GB)."; return r; }
            IntPtr buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)(4u * 1024 * 1024), 0x3000, 0x04);
            try
            {
                var rnd = new Random();
                // Random bytes are copied into the buffer from VirtualAlloc, since unbuffered I/O
                // needs a buffer with the memory alignment that allocation gives.
                byte[] tmp = new byte[4 * 1024 * 1024]; rnd.NextBytes(tmp);
                Marshal.Copy(tmp, 0, buf, tmp.Length);
                // 512 MB in 4 MB blocks means 128 writes and then 128 reads.
                const long total = 512L * 1024 * 1024;
                const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, CREATE_ALWAYS = 2, OPEN_EXISTING = 3;
                const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_WRITE_THROUGH = 0x80000000;
                IntPtr h = CreateFile(path, GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS, FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH | 0x08000000, IntPtr.Zero);
                if (h == new IntPtr(-1)) throw new Exception("não deu pra criar o arquivo de teste");
                var sw = Stopwatch.StartNew();
                int w;
                // A failed write ends the loop.
                for (long d = 0; d < total; d += tmp.Length) if (!WriteFile(h, buf, tmp.Length, out w, IntPtr.Zero)) break;
                sw.Stop(); CloseHandle(h);
                // Speed is 512 MB over elapsed seconds, with a 1 ms floor against division by
                // zero: 0.5 s gives 1024 MB/s.
                r.WriteMBs = (int)((total / (1024 * 1024.0)) / Math.Max(0.001, sw.Elapsed.TotalSeconds));

                const uint FILE_SHARE_READ = 1;
                // Reopens the file just written without buffering, so the reads come from the disk
                // and not from the cache.
                h = CreateFile(path, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING | 0x08000000, IntPtr.Zero);
                if (h == new IntPtr(-1)) throw new Exception("não deu pra abrir o arquivo de teste");
                sw.Restart();
                int n;
                // Stops on a failed read or end of file.
                for (long d = 0; d < total; d += tmp.Length) { if (!ReadFile(h, buf, tmp.Length, out n, IntPtr.Zero) || n == 0) break; }
                sw.Stop(); CloseHandle(h);
                r.ReadMBs = (int)((total / (1024 * 1024.0)) / Math.Max(0.001, sw.Elapsed.TotalSeconds));
            }
            finally { VirtualFree(buf, UIntPtr.Zero, 0x8000); try { File.Delete(path); } catch { } }
            // The verdict uses only read speed: at least 1500 MB/s, 400, 120, or below.
            r.Verdict = r.ReadMBs >= 1500 ? "SSD NVMe rápido" : r.ReadMBs >= 400 ? "SSD SATA" : r.ReadMBs >= 120 ? "HD ou SSD lento: o Fortnite demora pra carregar e pode engasgar" : "Disco muito lento: trocar por SSD é o upgrade que mais muda o PC";
            Log.Write("Teste de disco " + r.Drive + ": escrita " + r.WriteMBs + " MB/s, leitura " + r.ReadMBs + " MB/s");
            return r;
        }

        // Mede bufferbloat: pings um atrás do outro sem carga, depois de novo com a internet cheia.
        // Roteador sem gerenciamento de fila empilha o download na frente dos seus pacotes.
        public class Bloat
        {
            /// <summary>
            /// Fields stay -1 when a stage did not produce them.
            /// </summary>
            public string Grade, Verdict, Tip;
            public int Idle = -1, Loaded = -1, Extra = -1, Jitter = -1, Mbps = -1;
        }

        // pra onde o teste pinga e de onde baixa (settings; o padrão é o de sempre)
        static string PingHost { get { return Settings.Get("bloat.ping", "1.1.1.1"); } }
        /// <summary>
        /// Both targets come from settings, so they can be changed without touching the code.
        /// </summary>
        static string DownloadUrl { get { return Settings.Get("bloat.url", "https://speed.cloudflare.com/__down?bytes=100000000"); } }

        public static Bloat TestBufferbloat(int seconds = 8)
        {
            var r = new Bloat();
            using (Ping p = new Ping())
            {
                var idle = new List<int>();
                // Ten pings about 150 ms apart; timeouts and errors are left out.
                for (int i = 0; i < 10; i++) { int m = PingMs(p, PingHost); if (m >= 0) idle.Add(m); System.Threading.Thread.Sleep(150); }
                // Fewer than three idle replies ends the test before any download starts.
                if (idle.Count < 3) { r.Verdict = "Sem resposta do teste"; r.Tip = "A internet não respondeu ao ping (" + PingHost + "). Confira a conexão e tente de novo."; return r; }
                var stop = new System.Threading.ManualResetEvent(false);
                long bytes = 0;
                var sw = Stopwatch.StartNew();
                // Várias conexões paralelas: uma sozinha não enche o roteador. O ping é o que importa.
                var workers = new List<System.Threading.Thread>();
                // Four download threads share the stop event and the byte counter, which is
                // updated with Interlocked because all of them add to it.
                for (int i = 0; i < 4; i++)
                {
                    var t = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            // Adds TLS 1.2 to the process-wide protocol set, leaving the protocols
                            // already enabled in place.
                            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                            // Restarts the download whenever one ends, until stop is set.
                            while (!stop.WaitOne(0))
                            {
                                try
                                {
                                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(DownloadUrl);
                                    // Each request and each read time out after 8 seconds.
                                    req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = "Hippo Optimizer/" + Updater.Ver;
                                    using (var resp = req.GetResponse()) using (var s = resp.GetResponseStream())
                                    {
                                        byte[] b = new byte[65536]; int n;
                                        while (!stop.WaitOne(0) && (n = s.Read(b, 0, b.Length)) > 0) System.Threading.Interlocked.Add(ref bytes, n);
                                    }
                                }
                                catch { stop.WaitOne(500); }   // uma requisição que falhou não derruba a carga até o fim do teste
                            }
                        }
                        catch { }
                    }) { IsBackground = true };
                    t.Start(); workers.Add(t);
                }
                // Gives the downloads 1.5 s to fill the line before the loaded pings begin.
                System.Threading.Thread.Sleep(1500);
                var loaded = new List<int>();
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                // Pings every 200 ms for the given seconds: about 40 attempts at the default of 8.
                while (DateTime.UtcNow < end) { int m = PingMs(p, PingHost); if (m >= 0) loaded.Add(m); System.Threading.Thread.Sleep(200); }
                stop.Set();
                // Elapsed time counts from before the threads started, the warm-up included, and
                // is used as the divisor for throughput.
                double sec = sw.Elapsed.TotalSeconds;
                // Each thread gets two seconds to finish, so a slow read cannot hold the result
                // for long.
                foreach (var t in workers) t.Join(2000);
                idle.Sort(); loaded.Sort();
                // The median is the middle element of the sorted list: for 9 replies, element 4.
                r.Idle = idle[idle.Count / 2];
                // Bytes to megabits per second: 100,000,000 bytes in 10 s gives 80.
                r.Mbps = sec > 0 ? (int)Math.Round(System.Threading.Interlocked.Read(ref bytes) * 8 / sec / 1e6) : -1;
                // Fewer than three answers under load counts as total failure, grade F, with
                // Loaded, Extra and Jitter left at -1.
                if (loaded.Count < 3) { r.Verdict = "O ping sumiu com a internet cheia"; r.Grade = "F"; r.Tip = "Com download rolando o roteador descartou quase todos os pings: é exatamente o lag que aparece no jogo quando alguém usa a internet. Ligue o SQM/QoS no roteador."; return r; }
                r.Loaded = loaded[loaded.Count / 2];
                // Extra latency is the median rise under load, never negative.
                r.Extra = Math.Max(0, r.Loaded - r.Idle);
                // The mean absolute step between neighbouring entries of loaded, which was sorted
                // above.
                r.Jitter = (int)Math.Round(loaded.Zip(loaded.Skip(1), (a, b) => Math.Abs(b - a)).DefaultIfEmpty(0).Average());
                // Grade cut points on Extra in ms: under 5 A+, 30 A, 60 B, 200 C, 400 D, else F;
                // the verdict text uses its own 30 and 100 cut points.
                r.Grade = r.Extra < 5 ? "A+" : r.Extra < 30 ? "A" : r.Extra < 60 ? "B" : r.Extra < 200 ? "C" : r.Extra < 400 ? "D" : "F";
                if (r.Extra < 30) { r.Verdict = "Conexão firme mesmo com a internet cheia"; r.Tip = "Download pesado quase não mexe no seu ping. Pode jogar com o pessoal usando a internet."; }
                else if (r.Extra < 100) { r.Verdict = "Ping sobe um pouco com a internet cheia"; r.Tip = "Com alguém baixando ou vendo vídeo, seu ping sobe uns " + r.Extra + " ms. Se der, jogue no cabo e ligue o QoS do roteador dando prioridade pro PC."; }
                else { r.Verdict = "Bufferbloat: o ping explode com a internet cheia"; r.Tip = "Seu ping foi de " + r.Idle + " pra " + r.Loaded + " ms com um download rolando. É o roteador enfileirando tudo. Ative o SQM (ou \"QoS adaptativo\") no roteador limitando a banda em ~90% do plano, ou peça à operadora."; }
            }
            return r;
        }

        private static int PingMs(Ping p, string host)
        {
            // The round-trip time on success, or -1 for a timeout, any failure status or an
            // exception, with a 1.5 s timeout.
            try { var r = p.Send(host, 1500); return r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1; } catch { return -1; }
        }

        // Reinicia o driver de vídeo sem reiniciar o PC (pnputil /restart-device).
        // Devolve quantas GPUs foram reiniciadas.
        public static int RestartGpuDriver()
        {
            int n = 0;
            List<string> ids = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_VideoController"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        string id = Convert.ToString(o["PNPDeviceID"]);
                        // Only PCI device IDs are kept for the restart.
                        if (!string.IsNullOrEmpty(id) && id.StartsWith("PCI", StringComparison.OrdinalIgnoreCase)) ids.Add(id);
                    }
            }
            catch { }
            foreach (string id in ids)
            {
                // Quotes are removed from the ID so it cannot break the quoted argument; each
                // restart may take up to 30 seconds.
                var r = Shell.Run(Shell.Sys("pnputil.exe"), "/restart-device \"" + id.Replace("\"", "") + "\"", 30000, false);
                Log.Write("Reiniciar driver de vídeo " + id + ": " + r.Code);
                // Only exit code 0 counts as a restarted GPU.
                if (r.Code == 0) n++;
            }
            return n;
        }
    }
}
