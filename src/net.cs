/*
 * Measures latency to the game's regional ping endpoints and turns it into plain-language
 * verdicts. Resolve and Samples underlie everything: TestRegions pings all regions in parallel and
 * fills each region's Ms and BestHost, which Best, Quality and LiveStart then read, so running a
 * region test first lets them use the fastest entrance instead of the first listed host. Quality
 * and QuickQuality compute average, spread and jitter from one sample run and Judge grades it;
 * LiveStart keeps a rolling one-per-second buffer that LiveStats summarizes; Trace walks the route
 * hop by hop for Verdict to read. State is static and shared: pool threads mutate the Regions
 * objects, while the testing, liveOn, liveGen and Tracing fields coordinate concurrent runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ixnero
{
    public static class FnNet
    {
        // ---------------- regions ----------------
        // Fortnite ping endpoints per region.
        // Hosts are in preference order: one dead endpoint must not mark a whole continent as error.
        public static readonly List<FnRegion> Regions = new List<FnRegion>
        {
            new FnRegion { Id = "br",   Name = "Brasil",        City = "São Paulo",             Hosts = new[] { "ping-sao.ds.on.epicgames.com" } },
            new FnRegion { Id = "nae",  Name = "NA-Leste",      City = "Virgínia / Ohio",       Hosts = new[] { "ping-va.ds.on.epicgames.com", "ping-oh.ds.on.epicgames.com" } },
            new FnRegion { Id = "nac",  Name = "NA-Central",    City = "Texas / Iowa",          Hosts = new[] { "ping-tx.ds.on.epicgames.com", "ping-ia.ds.on.epicgames.com" } },
            new FnRegion { Id = "naw",  Name = "NA-Oeste",      City = "Oregon / Califórnia",   Hosts = new[] { "ping-or.ds.on.epicgames.com", "ping-ncal.ds.on.epicgames.com" } },
            new FnRegion { Id = "eu",   Name = "Europa",        City = "Londres / Paris / Frankfurt", Hosts = new[] { "ping-gb.ds.on.epicgames.com", "ping-fr.ds.on.epicgames.com", "ping-de.ds.on.epicgames.com" } },
            new FnRegion { Id = "me",   Name = "Oriente Médio", City = "Bahrein",               Hosts = new[] { "ping-bah.ds.on.epicgames.com", "ping-il.ds.on.epicgames.com" } },
            new FnRegion { Id = "asia", Name = "Ásia",          City = "Tóquio",                Hosts = new[] { "ping-tok.ds.on.epicgames.com" } },
            new FnRegion { Id = "oce",  Name = "Oceania",       City = "Sydney",                Hosts = new[] { "ping-syd.ds.on.epicgames.com" } },
        };

        static IPAddress Resolve(string host)
        {
            // Returns only an IPv4 address, the first in resolver order, or null when the name has
            // none or the lookup throws; every caller treats null as nothing to ping.
            try { return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
            catch { return null; }
        }

        // samples RTTs through System.Net.NetworkInformation.Ping (ICMP without packet options).
        public static List<int> Samples(string host, int count, int timeoutMs = 1000, int gapMs = 0, Action<int> each = null)
        {
            // Probes that fail or time out are left out, so callers take loss as count minus the
            // list length; a failed lookup returns an empty list without probing or calling each.
            List<int> res = new List<int>();
            IPAddress ip = Resolve(host);
            if (ip == null) return res;
            using (Ping p = new Ping())
            {
                byte[] pl = new byte[32];
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        PingReply r = p.Send(ip, timeoutMs, pl);
                        // A reply under a millisecond reports 0; clamping to 1 keeps every success
                        // positive, which matters where 0 or less means no answer.
                        if (r.Status == IPStatus.Success) res.Add((int)Math.Max(1, r.RoundtripTime));
                    }
                    catch { }
                    // each receives the 1-based number of probes finished, counted whether or not
                    // the probe succeeded.
                    if (each != null) each(i + 1);
                    // The gap is slept after the final probe as well.
                    if (gapMs > 0) Thread.Sleep(gapMs);
                }
            }
            return res;
        }

        // ---------------- auto ping ----------------

        // the region with the lowest measured ping (null until a test has run)
        public static FnRegion Best
        {
            // Ms 0 (never tested, or reset at test start) and -1 (no host answered) are both
            // skipped; OrderBy is stable, so a tie keeps list order.
            get { return Regions.Where(r => r.Ms > 0).OrderBy(r => r.Ms).FirstOrDefault(); }
        }

        static int testing; // Interlocked guard: one concurrent test per process
        public static bool Testing { get { return testing != 0; } }

        // pings every region at the same time (one thread per region) and picks the winner.
        // onUpdate fires after each region so the UI can show results as they appear.
        public static void TestRegions(Action onUpdate)
        {
            // CompareExchange sets the flag only when it was 0; a second caller returns at once
            // without calling onUpdate.
            if (Interlocked.CompareExchange(ref testing, 1, 0) != 0) return; // already testing
            try
            {
                // Zeroing Ms makes Best return null and hides old numbers while the test runs.
                foreach (var r in Regions) { r.Testing = true; r.Ms = 0; }
                if (onUpdate != null) onUpdate();
                // pending counts the unfinished workers; the one that brings it to zero releases
                // done.
                int pending = Regions.Count;
                ManualResetEvent done = new ManualResetEvent(false);
                foreach (var r in Regions)
                {
                    var region = r;
                    // Each worker runs on a thread-pool thread, so onUpdate can run on several
                    // such threads at once.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // each region has a few entrances; the closest one wins (endpoints that don't
                            // answer are skipped)
                            int best = -1; string bestHost = null;
                            foreach (var h in region.Hosts)
                            {
                                // Hosts are tried one after another at up to 3 × 1.2 s each, so a
                                // region with three silent hosts takes about 10.8 s, still under
                                // the 20 s cap.
                                var s = Samples(h, 3, 1200);
                                if (s.Count == 0) continue;
                                // median-ish: average of the two lowest samples, robust to one spike
                                int v = (int)Math.Round(s.OrderBy(x => x).Take(2).Average());
                                // Example: samples 40, 90, 42 sort to 40, 42, 90, and the two
                                // lowest average to 41, so the spike is ignored; a single sample
                                // averages alone, and the strict < keeps the earlier host on a
                                // tie.
                                if (best < 0 || v < best) { best = v; bestHost = h; }
                            }
                            // best stays -1 when no host answered, which Best treats as failed;
                            // BestHost then falls back to the first host so Quality and live ping
                            // still have a target.
                            region.Ms = best;
                            region.BestHost = bestHost ?? region.Hosts[0];
                        }
                        catch { region.Ms = -1; }
                        region.Testing = false;
                        try { if (onUpdate != null) onUpdate(); } catch { }
                        // The catch above runs first, so a worker that threw still counts down.
                        if (Interlocked.Decrement(ref pending) == 0) done.Set();
                    });
                }
                // WaitOne returns after 20 s even if workers remain, and those late workers still
                // write their region afterwards.
                done.WaitOne(20000); // overall cap: a region never answering mustn't hang the UI forever
                Log.Write("Ping Fortnite: " + string.Join(", ", Regions.Select(r => r.Id + "=" + r.Ms)));
            }
            finally
            {
                // Also clears regions whose worker missed the cap.
                foreach (var r in Regions) r.Testing = false;
                Interlocked.Exchange(ref testing, 0);
            }
            // Called after the guard is released, so the UI sees Testing false.
            if (onUpdate != null) onUpdate();
        }

        // ---------------- full quality test ----------------

        // quality-test progress: -1 idle, 0..100
        public static volatile int QualityProgress = -1;

        // result of the last quality test
        public static ConnQuality Last;

        // pings the region's best host count times (60 ms apart) and judges the result.
        // Jitter is the mean gap between consecutive RTTs.
        public static ConnQuality Quality(FnRegion region, int count = 40)
        {
            // Uses the host TestRegions picked if one exists, otherwise the first listed host.
            string host = region.BestHost ?? region.Hosts[0];
            QualityProgress = 0;
            // Progress example: with count 40, after 10 probes it reads 10 * 100 / 40 = 25.
            var s = Samples(host, count, 1000, 60, i => QualityProgress = i * 100 / count);
            QualityProgress = -1;
            // Lost must be set before Judge, whose loss branch reads Lost and LossPct.
            var q = new ConnQuality { Region = region.Name, Host = host, Sent = count, Lost = count - s.Count };
            Judge(q, s);
            // Last is a single shared result, replaced on every call.
            Last = q;
            Log.Write("Conexão Fortnite " + region.Id + ": " + q.Avg + " ms, jitter " + q.Jitter + ", perda " + q.LossPct.ToString("0.#") + "%");
            return q;
        }

        // verdict for Fortnite from average ping, jitter and packet loss.
        public static void Judge(ConnQuality q, List<int> s)
        {
            // With no replies Avg, Min, Max and Jitter are left untouched.
            if (s.Count > 0)
            {
                q.Avg = (int)Math.Round(s.Average());
                q.Min = s.Min();
                q.Max = s.Max();
                double jt = 0;
                // Jitter follows sample order, not spread: 20, 25, 22 give |25-20| + |22-25| = 8
                // over 2 gaps = 4 ms.
                for (int i = 1; i < s.Count; i++) jt += Math.Abs(s[i] - s[i - 1]);
                q.Jitter = s.Count > 1 ? (int)Math.Round(jt / (s.Count - 1)) : 0;
            }
            // Branches are checked in order, so no reply and loss outrank latency. The loss branch
            // needs at least two lost packets and LossPct of at least 2, so one drop never
            // triggers it. Avg 30 with jitter 4 is level 3; Avg 50 with jitter 12 fails the 70/10
            // test and lands in the jitter branch; Avg 80 with jitter 8 falls to the last,
            // high-ping branch.
            if (s.Count == 0) { q.Level = 0; q.Verdict = "Sem resposta"; q.Tip = "O servidor não respondeu. Confira a internet ou se algum firewall bloqueia ping (ICMP)."; }
            else if (q.Lost >= 2 && q.LossPct >= 2) { q.Level = 0; q.Verdict = "Perda de pacote"; q.Tip = "Acima de 1% de perda já dá lag no jogo. Teste no cabo, reinicie o roteador e fale com a operadora se continuar."; }
            else if (q.Avg <= 35 && q.Jitter <= 5) { q.Level = 3; q.Verdict = "Excelente"; q.Tip = "Conexão de competitivo. Use essa região no matchmaking."; }
            else if (q.Avg <= 70 && q.Jitter <= 10) { q.Level = 2; q.Verdict = "Boa"; q.Tip = "Dá pra jogar liso. Cabo e QoS no roteador ainda ajudam a segurar o jitter."; }
            else if (q.Jitter > 10) { q.Level = 1; q.Verdict = "Instável"; q.Tip = "O ping está oscilando (jitter alto). Normalmente é Wi-Fi ou alguém usando a internet: use cabo e feche downloads."; }
            else { q.Level = 1; q.Verdict = "Alta"; q.Tip = "Ping alto é distância ou rota da operadora. Escolha a região mais próxima; se não melhorar, um VPN de jogo pode encurtar a rota."; }
        }

        // connection type = the interface that actually routes to the internet (the default-route one,
        // found by opening a socket). It must win over any virtual adapter that also has a gateway
        // (Hamachi, Docker, VPN drivers); the gateway heuristic covers the case where that lookup fails.
        public static string ConnectionType()
        {
            // First pass: the local address the OS picks for the probe route identifies the
            // interface; "vpn", "tap-", "wintun" or "wireguard" in its description means VPN,
            // wireless means Wi-Fi, and anything else counts as cable.
            try
            {
                IPAddress local;
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // The target comes from the net.probe setting, with a built-in fallback.
                    s.Connect(Settings.Get("net.probe", "8.8.8.8"), 53);   // só escolhe a rota (UDP não manda nada)
                    local = ((IPEndPoint)s.LocalEndPoint).Address;
                }
                // If no up interface owns that address, this loop ends without returning and the
                // gateway pass runs.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (!ni.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local))) continue;
                    string d = (ni.Description ?? string.Empty).ToLowerInvariant();
                    if (d.Contains("vpn") || d.Contains("tap-") || d.Contains("wintun") || d.Contains("wireguard")) return "VPN";
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
                    return "Cabo";
                }
            }
            catch { }
            // Fallback: the first up interface that is not loopback or tunnel and has an IPv4
            // gateway other than IPAddress.Any, skipping descriptions that look virtual, in the
            // order GetAllNetworkInterfaces gives.
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var ip = ni.GetIPProperties();
                    if (!ip.GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any) && g.Address.AddressFamily == AddressFamily.InterNetwork)) continue;
                    string d = (ni.Description ?? string.Empty).ToLowerInvariant();
                    if (d.Contains("virtual") || d.Contains("vpn") || d.Contains("tap-") || d.Contains("wintun") || d.Contains("hyper-v")) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) return "Wi-Fi";
                    return "Cabo";
                }
            }
            catch { }
            // Reached when both passes find nothing or throw.
            return null;
        }

        // ---------------- live ping ----------------

        // one sample per second while live mode is on; the last 120 are kept (-1 = lost)
        public static bool LiveOn { get { return liveOn; } }
        /// <summary>
        /// volatile, so the ping thread sees LiveStop's write at its next loop check.
        /// </summary>
        static volatile bool liveOn;
        /// <summary>
        /// Generation number: LiveStart and LiveStop both bump it, and a ping thread runs only
        /// while the value it captured is current, so an older thread stops at its next check.
        /// </summary>
        static int liveGen;
        public static string LiveRegion;
        static readonly object liveLock = new object();
        static readonly List<int> live = new List<int>();
        /// <summary>
        /// Returns a copy made under the lock, so callers can read it without holding liveLock.
        /// </summary>
        public static int[] LiveSamples()
        { lock (liveLock) { return live.ToArray(); } }

        // the region's host is captured when the mode turns on, so the graph keeps pinging that region
        public static void LiveStart(FnRegion region, Action onSample)
        {
            // A null region is ignored and leaves any running live ping as it is.
            if (region == null) return;
            int gen = Interlocked.Increment(ref liveGen);
            liveOn = true; LiveRegion = region.Name;
            // Dropping the old samples makes the graph start fresh for the new region.
            lock (liveLock) live.Clear();
            string host = region.BestHost ?? region.Hosts[0];
            // Background thread, so it never keeps the process alive; onSample runs on it once per
            // sample.
            var th = new Thread(() =>
            {
                // Resolved inside the thread and retried each second while it fails, so a lookup
                // outage shows as lost samples instead of ending the loop.
                IPAddress ip = null;
                using (Ping p = new Ping())
                {
                    byte[] pl = new byte[32];
                    while (liveOn && gen == liveGen)
                    {
                        int t0 = Environment.TickCount;
                        // -1 is stored when resolution, the send or the reply fails.
                        int ms = -1;
                        try
                        {
                            if (ip == null) ip = Resolve(host);
                            if (ip != null)
                            {
                                PingReply r = p.Send(ip, 1000, pl);
                                if (r.Status == IPStatus.Success) ms = (int)Math.Max(1, r.RoundtripTime);
                            }
                        }
                        catch { }
                        // Without this check a thread replaced mid-ping would add its result to
                        // the new region's buffer.
                        if (gen != liveGen) break; // a newer live-ping started while this one was pinging
                        // Keeps the 120 newest samples, about two minutes at one per second.
                        lock (liveLock) { live.Add(ms); if (live.Count > 120) live.RemoveAt(0); }
                        try { if (onSample != null) onSample(); } catch { }
                        // ~1/s cadence; the sleep is shaved when the ping ate most of it
                        int rest = 1000 - (Environment.TickCount - t0);
                        // Example: a 300 ms ping leaves 700 ms of sleep, and a 1000 ms timeout
                        // leaves none.
                        if (rest > 0) Thread.Sleep(rest);
                    }
                }
            }) { IsBackground = true, Name = "live-ping" };
            th.Start();
            Log.Write("Ping ao vivo ligado: " + region.Id);
        }

        public static void LiveStop()
        {
            // Either write ends the loop at its next check; a ping in flight finishes first, and
            // the generation check after it keeps its result out of the buffer.
            liveOn = false;
            Interlocked.Increment(ref liveGen);
        }

        // ---------------- real-time trace ----------------

        public static volatile bool Tracing;

        public static void LiveStats(int[] s, int window, out int cur, out int avg, out int jitter, out double loss)
        {
            // Example: s = [20, -1, 30, 24], window 3 gives arr [-1, 30, 24], cur 24, ok [30, 24],
            // loss 33.3%, avg 27 and jitter 6 from the single pair of successes; cur is -1 when
            // the newest sample was lost.
            cur = avg = jitter = 0; loss = 0;
            if (s.Length == 0) return;
            int[] arr = s.Skip(Math.Max(0, s.Length - window)).ToArray();
            cur = arr[arr.Length - 1];
            var ok = arr.Where(v => v > 0).ToList();
            // Loss is set before the all-lost return, so a window of only -1 reports 100% with avg
            // and jitter 0.
            loss = (arr.Length - ok.Count) * 100.0 / arr.Length;
            if (ok.Count == 0) return;
            avg = (int)Math.Round(ok.Average());
            double j = 0; int jc = 0;
            for (int i = 1; i < arr.Length; i++)
            {
                // Only pairs of neighbouring successes count, so a loss never shows up as a huge
                // jump.
                if (arr[i] > 0 && arr[i - 1] > 0) { j += Math.Abs(arr[i] - arr[i - 1]); jc++; }
            }
            jitter = jc > 0 ? (int)Math.Round(j / jc) : 0;
        }

        // hop-by-hop route to host: ICMP echo with a rising TTL, like tracert.
        public static List<Hop> Trace(string host, Action<Hop> onHop, int maxHops = 24)
        {
            List<Hop> res = new List<Hop>();
            // Set before the lookup and cleared in finally, even on the early return, which also
            // skips the log line below.
            Tracing = true;
            try
            {
                IPAddress ip = Resolve(host);
                if (ip == null) return res;
                using (Ping p = new Ping())
                {
                    byte[] pl = new byte[32];
                    for (int ttl = 1; ttl <= maxHops; ttl++)
                    {
                        Hop h = new Hop { Ttl = ttl };
                        List<int> rtt = new List<int>();
                        for (int q = 0; q < 3; q++) // 3 probes per hop
                        {
                            h.Sent++;
                            try
                            {
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                // PingOptions(ttl, true) caps the hop count and sets
                                // don't-fragment; a router where the TTL runs out replies with
                                // TtlExpired or TimeExceeded, the target itself with Success.
                                PingReply r = p.Send(ip, 1200, pl, new PingOptions(ttl, true));
                                sw.Stop();
                                if (r.Status == IPStatus.Success || r.Status == IPStatus.TtlExpired || r.Status == IPStatus.TimeExceeded)
                                {
                                    // Ip keeps the address of the last probe that got an answer.
                                    if (r.Address != null) h.Ip = r.Address.ToString();
                                    // The reported RoundtripTime is used only for a Success reply
                                    // above 0; otherwise the stopwatch time, clamped to at least 1
                                    // ms, is taken.
                                    int probe = (r.Status == IPStatus.Success && r.RoundtripTime > 0) ? (int)r.RoundtripTime : (int)Math.Max(1, sw.ElapsedMilliseconds);
                                    rtt.Add(probe);
                                    if (r.Status == IPStatus.Success) h.Final = true;
                                }
                                else h.Lost++;
                            }
                            catch { h.Lost++; }
                        }
                        if (rtt.Count > 0) { h.Avg = (int)Math.Round(rtt.Average()); h.Best = rtt.Min(); }
                        res.Add(h);
                        if (onHop != null) { try { onHop(h); } catch { } }
                        // Stops at the first hop where the target answered, otherwise runs to
                        // maxHops.
                        if (h.Final) break;
                    }
                }
                // reverse DNS in parallel, capped at 4 s overall
                var tasks = res.Where(x => x.Ip != null).Select(x => Task.Run(() =>
                {
                    // Host is set only when the reverse name differs from the IP text; failed
                    // lookups leave it null.
                    try { var e = Dns.GetHostEntry(x.Ip); if (e != null && !string.IsNullOrEmpty(e.HostName) && e.HostName != x.Ip) x.Host = e.HostName; } catch { }
                })).ToArray();
                // With a timeout WaitAll returns false instead of throwing, so the trace returns
                // with whatever names have arrived.
                try { Task.WaitAll(tasks, 4000); } catch { }
            }
            finally { Tracing = false; }
            Log.Write("Rota " + host + ": " + string.Join(" > ", res.Select(x => x.Avg < 0 ? "*" : x.Avg + "ms")));
            return res;
        }

        // Plain-language reading of a finished trace.
        public static string Verdict(List<Hop> hops, out int level)
        {
            // level runs from 0 (no result) to 3 (clean); 2 is the default for a route that
            // reaches the target with no flagged problem.
            level = 2;
            var ok = hops.Where(h => h.Avg >= 0).ToList();
            // An empty list also lands here, so hops.Last() below always has an element.
            if (ok.Count == 0) { level = 0; return "Nenhum hop respondeu. Algum firewall está bloqueando o teste (ICMP)."; }
            Hop last = hops.Last();
            // The last hop is not final only when the loop used up maxHops without the target
            // replying.
            if (!last.Final)
            {
                // the path before the cut still diagnoses, so this is an advisory note, not a conclusion
                level = 1;
                return "O servidor não respondeu no fim da rota, mas o caminho até ele aparece acima.";
            }
            Hop first = ok.First();
            // Checked on the first hop that answered, which on a home network is usually the
            // router.
            if (first.Avg >= 6) { level = 1; return "Já tem " + first.Avg + " ms até o seu roteador. Isso é Wi-Fi ou roteador sobrecarregado: no cabo esse número fica em 1 ms."; }
            for (int i = 1; i < ok.Count; i++)
            {
                int d = ok[i].Best - ok[i - 1].Best;
                // Compares best times of neighbouring responding hops. Example: Best 1, 5, 45, 47
                // at TTL 1 to 4 gives ok.Count 4; at i = 2, d = 40 and TTL 3 <= 3, so it is
                // flagged, while a jump landing on TTL 4 would not pass the TTL test.
                if (d >= 35 && ok[i].Ttl <= ok.Count - 1)
                {
                    level = 1; // a hop cannot jump >= 35ms and be level 3
                    return "A rota dá um salto de +" + d + " ms no hop " + ok[i].Ttl + (ok[i].Host != null ? " (" + Short(ok[i].Host) + ")" : "") + ". " +
                           "Isso é a rota da operadora até o servidor (distância ou caminho ruim) — é exatamente o que serviços de rota tipo ExitLag tentam contornar.";
                }
            }
            // Reached only with a final hop and no flagged jump; otherwise level stays 2.
            if (last.Avg <= 40) { level = 3; return "Rota limpa: " + last.Avg + " ms até o servidor sem saltos estranhos no caminho."; }
            return "Rota sem gargalos visíveis: o ping de " + last.Avg + " ms vem da distância até o servidor.";
        }

        static string Short(string host)
        {
            // Keeps the first 40 characters and adds an ellipsis so a long reverse name fits the
            // message.
            return host.Length > 40 ? host.Substring(0, 40) + "…" : host;
        }

        // first IPv4 default gateway of an interface that is up.
        public static IPAddress Gateway()
        {
            // Unlike the ConnectionType fallback, loopback, tunnel and virtual adapters are not
            // skipped; the first up interface in enumeration order with an IPv4 gateway other than
            // IPAddress.Any wins.
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    IPAddress gw = ni.GetIPProperties().GatewayAddresses.Select(x => x.Address).FirstOrDefault(
                        a => a != null && a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                    if (gw != null) return gw;
                }
            }
            catch { }
            return null;
        }

        // count packets, 40 ms apart: stats over whatever came back, without a verdict.
        public static ConnQuality QuickQuality(string target, int count)
        {
            // Uses a 40 ms gap and no progress callback; the stats follow Judge's formulas, but
            // Level, Verdict, Tip and Region keep their defaults.
            var s = Samples(target, count, 1000, 40, null);
            var q = new ConnQuality { Host = target, Sent = count, Lost = count - s.Count };
            if (s.Count > 0)
            {
                q.Avg = (int)Math.Round(s.Average());
                q.Min = s.Min();
                q.Max = s.Max();
                double jt = 0;
                for (int i = 1; i < s.Count; i++) jt += Math.Abs(s[i] - s[i - 1]);
                q.Jitter = s.Count > 1 ? (int)Math.Round(jt / (s.Count - 1)) : 0;
            }
            return q;
        }

        /// <summary>
        /// Fixed, ordered list of 14 tweak identifiers.
        /// </summary>
        public static readonly string[] PingTweaks = { "net_throttle", "nagle_off", "nic_power", "int_moderation_off", "lso_off", "flow_control_off", "wol_off", "delivery_p2p_off", "tcp_ports", "ndu_off", "wifi_power", "rsc_off", "pkt_coalescing_off", "ipv4_pref" };
    }
}
