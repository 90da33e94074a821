/*
 * Adjusts Windows process scheduling to favour a running game. Per-executable rules are stored in
 * settings and written under Image File Execution Options, and each Tick applies them once to
 * every newly seen process. With focus mode on, the first running game is raised to High priority
 * and exempted from power throttling, and launchers are lowered and throttled. Other busy
 * processes in the same session are also lowered until they calm down. The lowered and applied
 * tables are guarded by one lock; lastCpu and lastAt are touched only inside TickCore, which the
 * interlocked flag in Tick keeps to one caller at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace Ixnero
{
    public static class Lasso
    {
        /// <summary>
        /// The rule's executable name and "\\PerfOptions" are appended to this path, where Windows
        /// reads CpuPriorityClass and IoPriority when the program starts.
        /// </summary>
        private const string IFEO = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\";
        /// <summary>
        /// Access right that SetProcessInformation requires on the handle from OpenProcess.
        /// </summary>
        private const int PROCESS_SET_INFORMATION = 0x0200;
        /// <summary>
        /// ProcessPowerThrottling information class for SetProcessInformation.
        /// </summary>
        private const int PROCESS_INFO_POWER_THROTTLING = 4;

        /// <summary>
        /// Display name of the game currently in focus, or null when focus mode is inactive;
        /// volatile because EndFocus can run from the Focus setter as well as from TickCore.
        /// </summary>
        public static volatile string FocusGame;
        /// <summary>
        /// 1 while a Tick is running, 0 otherwise; only changed through Interlocked.
        /// </summary>
        private static int ticking;

        /// <summary>
        /// Loaded once at type initialization and changed only through SetRule and RemoveRule, each
        /// of which saves the whole list.
        /// </summary>
        public static List<ProcRule> Rules = Load();
        private static readonly object L = new object();

        public static readonly string[] Launchers = new string[] {
            "EpicGamesLauncher","EpicWebHelper","RiotClientUx","RiotClientUxRender",
            "steamwebhelper","EADesktop","UbisoftConnect","upc","Battle.net" };

        /// <summary>
        /// Process id to record of every process this class demoted, so its original class can be
        /// put back; entries go away on restore or when the process exits.
        /// </summary>
        private static readonly Dictionary<int, Lowered> lowered = new Dictionary<int, Lowered>();
        /// <summary>
        /// Total processor time seen for each id at the previous tick, the baseline for the CPU
        /// share of the next interval.
        /// </summary>
        private static readonly Dictionary<int, TimeSpan> lastCpu = new Dictionary<int, TimeSpan>();
        /// <summary>
        /// Ids whose rule lookup is already done; SetRule clears it so running processes are
        /// checked again against the new rules.
        /// </summary>
        private static readonly HashSet<int> applied = new HashSet<int>();
        /// <summary>
        /// Time of the previous TickCore pass; MinValue until the first one, which yields a zero
        /// interval.
        /// </summary>
        private static DateTime lastAt = DateTime.MinValue;

        /// <summary>
        /// Process names, without extension, that ProBalance never lowers; matched
        /// case-insensitively against Process.ProcessName.
        /// </summary>
        private static readonly HashSet<string> NeverLower = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "discord", "discordptb", "discordcanary", "obs64", "obs32", "obs", "streamlabs obs", "streamlabs",
            "xsplit.core", "spotify", "teamspeak", "ts3client_win64", "voicemeeter", "voicemeeterpro", "voicemeeter8",
            "audiodg", "nvcontainer", "nvidia share", "nvidia overlay", "medal", "steelseriesgg", "lghub", "lghub_agent",
            "icue", "razer synapse service", "armourycrate.service", "msiafterburner", "rtss", "anydesk", "teamviewer",
            "vgc", "vgtray", "riotclientservices", "riotclientux", "riotclientuxrender", "riotclientcrashhandler",
            "valorant", "easyanticheat", "easyanticheat_eos", "beservice", "epicgameslauncher", "epicwebhelper",
            "faceit", "faceitservice"
        };

        private static readonly HashSet<string> LauncherSet = new HashSet<string>(Launchers, StringComparer.OrdinalIgnoreCase);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Launcher is true for entries made by CalmLauncherProcs; the calm-down path in TickCore
        /// skips those, so only RestoreAll puts them back. CalmSince is MinValue until the first
        /// calm tick.
        /// </summary>
        private class Lowered
        {
            public string Name;
            public ProcessPriorityClass Original;
            public DateTime CalmSince;
            public bool Launcher;
        }

        /// <summary>
        /// Turning it off ends focus at once, restoring everything lowered and clearing FocusGame.
        /// </summary>
        public static bool Focus
        {
            get { return Settings.GetBool("lasso.focus", false); }
            set { Settings.SetBool("lasso.focus", value); if (!value) EndFocus(); }
        }

        /// <summary>
        /// Defaults to on; turning it off restores every lowered process, launchers included.
        /// </summary>
        public static bool ProBalance
        {
            get { return Settings.GetBool("lasso.probalance", true); }
            set { Settings.SetBool("lasso.probalance", value); if (!value) RestoreAll(); }
        }

        /// <summary>
        /// Read only when a new focus game is picked, and used only on hybrid CPUs.
        /// </summary>
        public static bool FocusPcores
        {
            get { return Settings.GetBool("lasso.pcores", false); }
            set { Settings.SetBool("lasso.pcores", value); }
        }

        /// <summary>
        /// Counts process ids, so several instances of one program each count; ContainedNames
        /// removes duplicate names.
        /// </summary>
        public static int Contained { get { lock (L) return lowered.Count; } }

        public static List<string> ContainedNames()
        {
            lock (L) return lowered.Values.Select(v => v.Name).Distinct().ToList();
        }

        public static bool CalmLaunchers
        {
            get { return Settings.GetBool("lasso.launchers", true); }
            set { Settings.SetBool("lasso.launchers", value); }
        }

        /// <summary>
        /// An empty setting splits into one empty entry; anything ProcRule.Parse returns null for
        /// is skipped.
        /// </summary>
        private static List<ProcRule> Load()
        {
            var list = new List<ProcRule>();
            foreach (var s in Settings.Get("lasso.rules", "").Split(';'))
            {
                var r = ProcRule.Parse(s);
                if (r != null) list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Counterpart of Load: rules joined with ';' in list order.
        /// </summary>
        private static void Save()
        {
            Settings.Set("lasso.rules", string.Join(";", Rules.Select(r => r.Serialize())));
        }

        /// <summary>
        /// Appends ".exe" when missing, so "game" and "game.exe" both find a rule stored as
        /// "game.exe". exe must not be null.
        /// </summary>
        public static ProcRule RuleFor(string exe)
        {
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
            return Rules.FirstOrDefault(r => r.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces any rule for the same executable and saves the list. It then writes the IFEO
        /// values that Windows uses at the next launch, clears applied so the next Tick rechecks
        /// every process, and applies the rule to running instances now.
        /// </summary>
        public static void SetRule(ProcRule r)
        {
            if (!r.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) r.Exe += ".exe";
            var old = RuleFor(r.Exe);
            if (old != null) Rules.Remove(old);
            Rules.Add(r);
            Save();
            string key = IFEO + r.Exe + "\\PerfOptions";
            // Priority 0 or below means the rule sets no priority, so any earlier registry value
            // is deleted; other values go in unchanged, using the codes that ToClass maps.
            if (r.Priority > 0) Reg.Set("HKLM", key, "CpuPriorityClass", r.Priority, RegistryValueKind.DWord);
            else Reg.Delete("HKLM", key, "CpuPriorityClass");
            if (r.IoHigh) Reg.Set("HKLM", key, "IoPriority", 3, RegistryValueKind.DWord);
            else Reg.Delete("HKLM", key, "IoPriority");
            Reg.DeleteIfEmpty("HKLM", key, 1);
            lock (L) applied.Clear();
            ApplyNow(r);
            Log.Write("Regra: " + r.Serialize());
        }

        /// <summary>
        /// Running instances are reset to Normal priority and all-core affinity, whatever they had
        /// before the rule.
        /// </summary>
        public static void RemoveRule(ProcRule r)
        {
            Rules.Remove(r);
            Save();
            string key = IFEO + r.Exe + "\\PerfOptions";
            Reg.Delete("HKLM", key, "CpuPriorityClass");
            Reg.Delete("HKLM", key, "IoPriority");
            Reg.DeleteIfEmpty("HKLM", key, 1);
            // Looks up by the rule's Name, since GetProcessesByName takes a name without the
            // extension.
            foreach (var p in SafeByName(r.Name))
            {
                try
                {
                    p.PriorityClass = ProcessPriorityClass.Normal;
                    p.ProcessorAffinity = (IntPtr)AllMask();
                }
                catch { }
                p.Dispose();
            }
            Log.Write("Regra removida: " + r.Exe);
        }

        /// <summary>
        /// Returns an empty array on failure, so callers can loop without their own try.
        /// </summary>
        private static Process[] SafeByName(string name)
        {
            try { return Process.GetProcessesByName(name); }
            catch { return new Process[0]; }
        }

        /// <summary>
        /// 1 Idle, 5 BelowNormal, 6 AboveNormal, 3 High; any other code, 2 included, gives Normal.
        /// </summary>
        private static ProcessPriorityClass ToClass(int v)
        {
            switch (v)
            {
                case 1: return ProcessPriorityClass.Idle;
                case 5: return ProcessPriorityClass.BelowNormal;
                case 6: return ProcessPriorityClass.AboveNormal;
                case 3: return ProcessPriorityClass.High;
                default: return ProcessPriorityClass.Normal;
            }
        }

        /// <summary>
        /// Display labels for the same codes; any unlisted value, such as 0, shows as the default.
        /// </summary>
        public static string PriorityName(int v)
        {
            switch (v)
            {
                case 1: return "Baixa";
                case 5: return "Abaixo do normal";
                case 2: return "Normal";
                case 6: return "Acima do normal";
                case 3: return "Alta";
                default: return "Padrão";
            }
        }

        /// <summary>
        /// Cpu 1 means performance cores only, 2 means every core but the first, and any other
        /// value means no affinity change.
        /// </summary>
        public static string CpuName(int c)
        {
            return c == 1 ? "Só núcleos P" : c == 2 ? "Sem o núcleo 0" : "Todos os núcleos";
        }

        private static void ApplyNow(ProcRule r)
        {
            foreach (var p in SafeByName(r.Name))
            {
                ApplyTo(p, r);
                p.Dispose();
            }
        }

        /// <summary>
        /// Each change has its own try, so a denied priority change still lets affinity and the
        /// throttling change run. Writes happen only when the current value differs.
        /// </summary>
        private static void ApplyTo(Process p, ProcRule r)
        {
            try
            {
                if (r.Priority > 0 && p.PriorityClass != ToClass(r.Priority))
                    p.PriorityClass = ToClass(r.Priority);
            }
            catch { }
            try
            {
                // Cpu 0 gives mask 0, which leaves affinity untouched.
                long mask = r.Cpu == 1 ? Cpu.PCoreMask : r.Cpu == 2 ? Cpu.NoCore0Mask : 0L;
                if (mask != 0 && (long)p.ProcessorAffinity != mask)
                    p.ProcessorAffinity = (IntPtr)mask;
            }
            catch { }
            if (r.NoEco) NoEco(p);
        }

        /// <summary>
        /// With 8 processors: (1 &lt;&lt; 8) - 1 = 0xFF. From 64 up the result is -1, all bits set,
        /// because C# masks a long shift count to six bits, so 1L &lt;&lt; 64 would give 1 and the
        /// mask 0.
        /// </summary>
        private static long AllMask()
        {
            int n = Math.Min(64, Environment.ProcessorCount);
            return n >= 64 ? -1L : (1L << n) - 1;
        }

        /// <summary>
        /// on sets bit 1 in both masks, turning execution-speed throttling on; off clears both
        /// masks, handing control back to the system. Any failure is ignored.
        /// </summary>
        private static void Eco(Process p, bool on)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(PROCESS_SET_INFORMATION, false, p.Id);
                // OpenProcess returns zero when access is denied or the process is gone; the
                // process is then skipped silently.
                if (h == IntPtr.Zero) return;
                var s = new Native.POWER_THROTTLING_STATE
                {
                    Version = 1,
                    ControlMask = on ? 1u : 0u,
                    StateMask = on ? 1u : 0u
                };
                Native.SetProcessInformation(h, PROCESS_INFO_POWER_THROTTLING, ref s, Marshal.SizeOf(typeof(Native.POWER_THROTTLING_STATE)));
            }
            catch { }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }

        /// <summary>
        /// Skips launchers already recorded and lowers only those at Normal or AboveNormal, leaving
        /// other classes alone. It records each with its original class and Launcher set.
        /// </summary>
        private static void CalmLauncherProcs(Process[] all)
        {
            foreach (var p in all)
            {
                try
                {
                    if (!LauncherSet.Contains(p.ProcessName)) continue;
                    bool already;
                    lock (L) already = lowered.ContainsKey(p.Id);
                    if (already) continue;
                    var pc = p.PriorityClass;
                    if (pc != ProcessPriorityClass.Normal && pc != ProcessPriorityClass.AboveNormal) continue;
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                    Eco(p, true);
                    lock (L) lowered[p.Id] = new Lowered
                    {
                        Name = p.ProcessName,
                        Original = pc,
                        CalmSince = DateTime.MinValue,
                        Launcher = true
                    };
                }
                catch { }
            }
        }

        /// <summary>
        /// ControlMask 1 with StateMask 0 explicitly turns execution-speed throttling off, unlike
        /// Eco(p, false), which hands the decision back to the system.
        /// </summary>
        private static void NoEco(Process p)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(PROCESS_SET_INFORMATION, false, p.Id);
                if (h == IntPtr.Zero) return;
                var s = new Native.POWER_THROTTLING_STATE
                {
                    Version = 1,
                    ControlMask = 1u,
                    StateMask = 0u
                };
                Native.SetProcessInformation(h, PROCESS_INFO_POWER_THROTTLING, ref s, Marshal.SizeOf(typeof(Native.POWER_THROTTLING_STATE)));
            }
            catch { }
            finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }

        public static void Tick()
        {
            // A call made while another Tick is still running returns at once rather than waiting.
            if (Interlocked.CompareExchange(ref ticking, 1, 0) != 0) return;
            try
            {
                TickCore();
            }
            catch (Exception ex)
            {
                Log.Write("Lasso: " + ex.Message);
            }
            finally { Interlocked.Exchange(ref ticking, 0); }
        }

        /// <summary>
        /// Game names for focus: the KnownGames keys, file names without extension from
        /// GameOpt.Games, and the Name of every rule with priority 3 (High).
        /// </summary>
        private static HashSet<string> FocusTargets()
        {
            var set = new HashSet<string>(Booster.KnownGames.Keys, StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string g in GameOpt.Games)
                    set.Add(Path.GetFileNameWithoutExtension(g));
            }
            catch { }
            foreach (var r in Rules)
                if (r.Priority == 3) set.Add(r.Name);
            return set;
        }

        private static void TickCore()
        {
            bool hasRules = Rules.Count > 0;
            bool focus = Focus;
            // FocusGame is checked too, so a focus left active after every rule and focus are
            // switched off still reaches EndFocus.
            if (!hasRules && !focus && FocusGame == null) return;

            Process[] all = Process.GetProcesses();
            try
            {
                int self = Process.GetCurrentProcess().Id;
                DateTime now = DateTime.UtcNow;
                // Zero on the first pass, so that pass only samples CPU times.
                double secs = lastAt == DateTime.MinValue ? 0 : (now - lastAt).TotalSeconds;
                lastAt = now;
                var alive = new HashSet<int>();
                string game = null;
                Process gameProc = null;
                HashSet<string> targets = focus ? FocusTargets() : null;

                foreach (var p in all)
                {
                    string name;
                    // ProcessName throws for a process that has exited; such a process is left out
                    // of alive, so its tracking is pruned below.
                    try { name = p.ProcessName; } catch { continue; }
                    alive.Add(p.Id);
                    if (hasRules)
                    {
                        bool fresh;
                        // Add returns true only the first time an id is seen, so each process gets
                        // its rule once per lifetime unless SetRule clears the set.
                        lock (L) fresh = applied.Add(p.Id);
                        if (fresh)
                        {
                            var rule = RuleFor(name);
                            if (rule != null) ApplyTo(p, rule);
                        }
                    }
                    // The first match in enumeration order wins; game is the KnownGames display
                    // name when there is one, else the process name.
                    if (focus && game == null && targets.Contains(name))
                    {
                        game = Booster.KnownGames.ContainsKey(name) ? Booster.KnownGames[name] : name;
                        gameProc = p;
                    }
                }
                // Dropping ids that are gone means a reused id gets its rule applied again.
                lock (L) applied.RemoveWhere(id => !alive.Contains(id));

                if (!focus || game == null)
                {
                    if (FocusGame != null) EndFocus();
                    return;
                }

                // On a new focus game, every process with its name is boosted, but only instances
                // at Normal are raised to High.
                if (FocusGame != game)
                {
                    FocusGame = game;
                    foreach (var gp in SafeByName(gameProc.ProcessName))
                    {
                        try
                        {
                            if (gp.PriorityClass == ProcessPriorityClass.Normal)
                                gp.PriorityClass = ProcessPriorityClass.High;
                        }
                        catch { }
                        NoEco(gp);
                        if (FocusPcores && Cpu.Hybrid)
                        {
                            try { gp.ProcessorAffinity = (IntPtr)Cpu.PCoreMask; } catch { }
                        }
                        gp.Dispose();
                    }
                    Log.Write("Modo Foco: " + game);
                }

                if (CalmLaunchers) CalmLauncherProcs(all);

                // An interval of 0.3 s or less gives no usable CPU share, so only baselines are
                // recorded; this also runs when ProBalance is off.
                if (!ProBalance || secs <= 0.3)
                {
                    SampleOnly(all, secs);
                    return;
                }

                int cpus = Math.Max(1, Environment.ProcessorCount);
                int session = Process.GetCurrentProcess().SessionId;
                string gameName = gameProc.ProcessName;

                foreach (var p in all)
                {
                    try
                    {
                        // Ids 0 and 4 are the System Idle Process and System.
                        if (p.Id == self || p.Id <= 4) continue;
                        TimeSpan cpu;
                        try { cpu = p.TotalProcessorTime; } catch { continue; }
                        TimeSpan prev;
                        bool seen = lastCpu.TryGetValue(p.Id, out prev);
                        // The baseline is stored before the seen check, so a process met for the
                        // first time only gets its baseline.
                        lastCpu[p.Id] = cpu;
                        if (!seen) continue;
                        // Share of the whole machine over the interval. Example: 0.4 s of CPU over
                        // a 1 s interval on 8 logical processors gives 0.4 / 1 / 8 * 100 = 5 %.
                        double pct = (cpu - prev).TotalSeconds / secs / cpus * 100.0;
                        string name = p.ProcessName;
                        if (name.Equals(gameName, StringComparison.OrdinalIgnoreCase) || targets.Contains(name) || NeverLower.Contains(name)) continue;
                        if (p.SessionId != session || Procs.IsProtectedName(name)) continue;

                        Lowered low;
                        bool isLowered;
                        lock (L) isLowered = lowered.TryGetValue(p.Id, out low);
                        // 8 % or more lowers a Normal or AboveNormal process to BelowNormal.
                        // Between 2 % and 8 % nothing changes, so a process does not flip back and
                        // forth near one threshold.
                        if (!isLowered && pct >= 8)
                        {
                            var pc = p.PriorityClass;
                            if (pc == ProcessPriorityClass.Normal || pc == ProcessPriorityClass.AboveNormal)
                            {
                                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                                lock (L) lowered[p.Id] = new Lowered
                                {
                                    Name = name,
                                    Original = pc,
                                    CalmSince = DateTime.MinValue
                                };
                            }
                        }
                        else if (isLowered && !low.Launcher)
                        {
                            // Restoring needs the share to stay below 2 % on every tick for more
                            // than 20 s after the first calm tick; any tick at 2 % or above resets
                            // the timer.
                            if (pct < 2)
                            {
                                if (low.CalmSince == DateTime.MinValue) low.CalmSince = DateTime.UtcNow;
                                else if ((DateTime.UtcNow - low.CalmSince).TotalSeconds > 20) Restore(p.Id, p);
                            }
                            else low.CalmSince = DateTime.MinValue;
                        }
                    }
                    catch { }
                }

                // Entries for exited processes are dropped without any restore, since there is
                // nothing left to restore.
                foreach (int id in lastCpu.Keys.Where(k => !alive.Contains(k)).ToList())
                    lastCpu.Remove(id);
                lock (L)
                {
                    foreach (int id in lowered.Keys.Where(k => !alive.Contains(k)).ToList())
                        lowered.Remove(id);
                }
            }
            finally
            {
                // gameProc is one of these objects, so nothing may use it after this point.
                foreach (var p in all) p.Dispose();
            }
        }

        /// <summary>
        /// Records baselines only; processes that refuse access keep their old value.
        /// </summary>
        private static void SampleOnly(Process[] all, double secs)
        {
            foreach (var p in all)
            {
                try { lastCpu[p.Id] = p.TotalProcessorTime; } catch { }
            }
        }

        /// <summary>
        /// The record is removed under the lock before any change, so two callers cannot restore
        /// the same process twice. Priority is reset only if it is still BelowNormal, so a class
        /// changed elsewhere in the meantime is kept.
        /// </summary>
        private static void Restore(int pid, Process p)
        {
            Lowered low;
            lock (L)
            {
                if (!lowered.TryGetValue(pid, out low)) return;
                lowered.Remove(pid);
            }
            try
            {
                if (p.PriorityClass == ProcessPriorityClass.BelowNormal) p.PriorityClass = low.Original;
            }
            catch { }
            if (low.Launcher) Eco(p, false);
        }

        /// <summary>
        /// Takes the ids under the lock and restores each outside it; GetProcessById throws for a
        /// process that has exited, and its entry is then simply dropped.
        /// </summary>
        public static void RestoreAll()
        {
            List<int> ids;
            lock (L) ids = lowered.Keys.ToList();
            foreach (int id in ids)
            {
                try
                {
                    using (var p = Process.GetProcessById(id))
                        Restore(id, p);
                }
                catch
                {
                    lock (L) lowered.Remove(id);
                }
            }
        }

        /// <summary>
        /// Restores lowered processes, launchers included; the game's own raised priority and
        /// affinity stay as they are.
        /// </summary>
        public static void EndFocus()
        {
            RestoreAll();
            if (FocusGame != null) Log.Write("Modo Foco terminou: " + FocusGame);
            FocusGame = null;
        }
    }

    /// <summary>
    /// Reads the system CPU sets once, in the static constructor, to build an affinity mask for the
    /// highest-efficiency-class (performance) cores and one that excludes the lowest core index. If
    /// the query fails, both masks fall back to all-core values, with bit 0 cleared in the second.
    /// </summary>
    public static class Cpu
    {
        public static bool Hybrid;
        public static long PCoreMask;
        public static long NoCore0Mask;
        public static int PCores;
        public static int ECores;
        public static int Logical;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemCpuSetInformation(IntPtr info, int len, out int returned, IntPtr process, int flags);

        static Cpu()
        {
            Logical = Math.Min(64, Environment.ProcessorCount);
            // Fallback masks are set first so they hold if the API fails. Example with 8 logical
            // processors: all = 0xFF and NoCore0Mask = 0xFE.
            long all = Logical >= 64 ? -1L : (1L << Logical) - 1;
            PCoreMask = all;
            NoCore0Mask = all & ~1L;
            try
            {
                int len;
                // The first call passes no buffer, only to learn the required length.
                GetSystemCpuSetInformation(IntPtr.Zero, 0, out len, IntPtr.Zero, 0);
                if (len <= 0) return;
                IntPtr buf = Marshal.AllocHGlobal(len);
                try
                {
                    if (!GetSystemCpuSetInformation(buf, len, out len, IntPtr.Zero, 0)) return;
                    var sets = new List<int[]>();
                    int off = 0;
                    // Walks SYSTEM_CPU_SET_INFORMATION records of varying size. Offsets 4, 14, 15
                    // and 18 are Type, LogicalProcessorIndex, CoreIndex and EfficiencyClass; a
                    // zero Size stops the walk.
                    while (off + 24 <= len)
                    {
                        int size = Marshal.ReadInt32(buf, off);
                        if (size <= 0) break;
                        int type = Marshal.ReadInt32(buf, off + 4);
                        int order = Marshal.ReadByte(buf, off + 14);
                        int core = Marshal.ReadByte(buf, off + 15);
                        int eff = Marshal.ReadByte(buf, off + 18);
                        // Type 0 is a CPU-set entry; indexes of 64 or more are skipped so the
                        // shift fits in a long.
                        if (type == 0 && order < 64) sets.Add(new int[] { order, core, eff });
                        off += size;
                    }
                    if (sets.Count == 0) return;
                    // A higher efficiency class means a faster core. Example: classes 0 and 1 give
                    // Hybrid, and PCoreMask takes the processors of class 1.
                    int maxEc = sets.Max(e => e[2]);
                    int minEc = sets.Min(e => e[2]);
                    Hybrid = maxEc != minEc;
                    long p = 0;
                    foreach (var e in sets) if (e[2] == maxEc) p |= 1L << e[0];
                    if (Hybrid && p != 0) PCoreMask = p;
                    // Every logical processor that shares the lowest core index is excluded, such
                    // as both threads of a hyperthreaded first core.
                    int minCore = sets.Min(e => e[1]);
                    long nb = 0;
                    foreach (var e in sets) if (e[1] != minCore) nb |= 1L << e[0];
                    if (nb != 0) NoCore0Mask = nb;
                    // Counts distinct core indexes, not logical processors.
                    PCores = sets.Where(e => e[2] == maxEc).Select(e => e[1]).Distinct().Count();
                    ECores = Hybrid ? sets.Where(e => e[2] != maxEc).Select(e => e[1]).Distinct().Count() : 0;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { }
        }

        /// <summary>
        /// The hybrid text needs the CPU-set query; otherwise the core count from SysInfo is shown
        /// only when it is positive.
        /// </summary>
        public static string Describe()
        {
            if (Hybrid) return PCores + " núcleos de desempenho (P) + " + ECores + " de eficiência (E) · " + Logical + " threads";
            return (SysInfo.Cores > 0 ? SysInfo.Cores + " núcleos · " : "") + Logical + " threads";
        }
    }
}
