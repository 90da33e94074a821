/*
 * Finds and closes background programs, and runs a game "boost" session around them. Scan groups
 * this session's processes by exe name, sums their private memory and labels each group with a
 * reason to keep it, or leaves it unlabelled and free to close. Close and CloseAll act only on
 * unlabelled groups. Booster finds a running game through a process scan cached for two seconds.
 * GameTick, driven by a UI timer, turns the boost on through Activate (close apps, purge standby
 * memory, raise timer resolution, pause services) and off through Deactivate. Static flags shared
 * by GameTick, BeginSession and ManualOff carry the session state between ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixnero
{
    /// <summary>
    /// Holds the keep rules and the process scan that every close operation is checked against.
    /// </summary>
    public static class BgKiller
    {
        /// <summary>
        /// Used by Scan to mark a group as having a visible main window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);

        /// <summary>Exe names the user always wants kept (Settings "boost.keep", "|" separated).</summary>
        public static HashSet<string> UserKeep
        {
            get
            {
                // The default applies only while the setting has never been written. Entries are
                // exe names without extension.
                var s = Settings.Get("boost.keep", "Discord|obs64|obs32|Streamlabs OBS");
                // RemoveEmptyEntries stops a doubled or trailing "|" from adding an empty name.
                // Each read builds a fresh set, so editing the returned set changes nothing unless
                // it is written back, as SetKeep does.
                return new HashSet<string>(s.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Read-modify-write of the whole list. Adding a name already present, or removing one that
        /// is absent, leaves the set unchanged but still rewrites the setting.
        /// </summary>
        public static void SetKeep(string exe, bool keep)
        {
            var set = UserKeep;
            if (keep) set.Add(exe); else set.Remove(exe);
            // The saved order follows HashSet enumeration, so it need not match the order names
            // were added.
            Settings.Set("boost.keep", string.Join("|", set));
        }

        /// <summary>Peripheral software (mouse/keyboard buttons) is kept on by default because killing it can change DPI and macros.</summary>
        public static bool KeepPeripherals
        {
            // Defaults to true when the setting is absent.
            get { return Settings.GetBool("boost.keepPeriph", true); }
            set { Settings.SetBool("boost.keepPeriph", value); }
        }

        /// <summary>
        /// Exe names, compared case-insensitively and without extension, that Scan always labels
        /// "Windows" before any other rule is tried.
        /// </summary>
        internal static readonly HashSet<string> SysNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer","dwm","csrss","winlogon","wininit","lsass","services","smss","svchost","sihost","taskhostw",
            "ctfmon","fontdrvhost","RuntimeBroker","ShellExperienceHost","StartMenuExperienceHost","SearchHost",
            "SearchApp","SearchUI","TextInputHost","LockApp","audiodg","conhost","dllhost","ApplicationFrameHost",
            "WUDFHost","spoolsv","SystemSettingsBroker","UserOOBEBroker","ShellHost","Taskmgr","msedgewebview2",
            "WidgetBoard","backgroundTaskHost","Hippo Optimizer","HippoOptimizer","Ixnero Otimizacoes","unsecapp",
            "WmiPrvSE","MoUsoCoreWorker","TiWorker","TrustedInstaller","consent","CompPkgSrv","Registry",
            "Memory Compression","Secure System","System","Idle","LogonUI","atieclxx","atiesrxx"
        };

        /// <summary>
        /// Game clients, launchers and anti-cheat helpers. Scan keeps these alongside every key of
        /// Booster.KnownGames.
        /// </summary>
        private static readonly HashSet<string> Game = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FortniteClient-Win64-Shipping","FortniteClient-Win64-Shipping_EAC","FortniteClient-Win64-Shipping_EAC_EOS",
            "FortniteClient-Win64-Shipping_BE","FortniteLauncher","EpicGamesLauncher","EpicWebHelper","EOSOverlayRenderer-Win64-Shipping",
            "EasyAntiCheat","EasyAntiCheat_EOS","EasyAntiCheat_Setup","BEService","BEService_x64","vgc","vgtray",
            "FACEIT","faceitservice","FaceitClient","start_protected_game"
        };

        /// <summary>
        /// Remote-access and audio-routing exes that Scan keeps.
        /// </summary>
        private static readonly HashSet<string> Remote = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AnyDesk","TeamViewer","TeamViewer_Service","tv_w32","tv_x64","rustdesk","parsecd","Parsec","voicemeeter","voicemeeterpro","voicemeeter8","voicemeeter8x64","audiorelay"
        };

        /// <summary>
        /// Substrings matched through Has against a file's CompanyName. Any company string that
        /// contains an entry counts, so the short entries match many longer names.
        /// </summary>
        private static readonly string[] HwVendors = { "NVIDIA", "Advanced Micro Devices", "AMD", "Intel", "Realtek", "Dolby", "A-Volute", "Nahimic", "Waves", "Synaptics", "ELAN", "Conexant", "Qualcomm", "MediaTek", "Rivet Networks", "Killer" };
        /// <summary>
        /// Only consulted when KeepPeripherals is on and the group is not a villain.
        /// </summary>
        private static readonly string[] Peripherals = { "Logitech", "Razer", "SteelSeries", "HyperX", "Corsair", "Glorious", "Wooting", "Endgame Gear", "Pulsar", "Lamzu", "Zowie", "BenQ" };

        /// <summary>Background programs that are known to cost performance. key = exe (no extension) → reason, shown in the app.</summary>
        public static readonly Dictionary<string, string> Villains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ArmouryCrate", "RGB/ASUS: fica conversando com placa-mãe e GPU e causa travadinha (1% low pior)" },
            { "ArmouryCrate.Service", "RGB/ASUS em segundo plano" },
            { "LightingService", "Aura Sync da ASUS: famoso por stutter" },
            { "iCUE", "Corsair iCUE: sincronia de RGB pesa no 1% low" },
            { "SignalRGB", "SignalRGB: medido piorando 1% e 0,2% low" },
            { "OpenRGB", "RGB conversando com o hardware o tempo todo" },
            { "MSI.CentralServer", "MSI Center: RGB e monitoramento pesados" },
            { "MSI Center", "MSI Center: RGB e monitoramento pesados" },
            { "MysticLight", "MSI Mystic Light (RGB)" },
            { "NZXT CAM", "NZXT CAM: monitoramento e RGB pesados" },
            { "RGBFusion", "Gigabyte RGB Fusion" },
            { "GCC", "Gigabyte Control Center" },
            { "wallpaper32", "Wallpaper Engine: usa GPU por trás do jogo" },
            { "wallpaper64", "Wallpaper Engine: usa GPU por trás do jogo" },
            { "Lively", "Papel de parede animado usa GPU" },
            { "Overwolf", "Overwolf: sobreposição e gravação dentro do jogo" },
            { "Medal", "Medal: grava em segundo plano o tempo todo" },
            { "Outplayed", "Outplayed: grava em segundo plano" },
            { "NVIDIA Overlay", "Sobreposição da NVIDIA (Alt+Z) por cima do jogo" },
            { "NVIDIA Share", "Sobreposição/gravação da NVIDIA" },
            { "GameBar", "Game Bar do Xbox" },
            { "GameBarFTServer", "Game Bar do Xbox" },
            { "RadeonSoftware", "Sobreposição do Radeon (só feche se não usa o Radeon Anti-Lag)" },
            { "MSIAfterburner", "Afterburner + RivaTuner: sobreposição e limite de FPS" },
            { "RTSS", "RivaTuner: sobreposição/limite de FPS (só deixe se usa de propósito)" },
            { "HWiNFO64", "HWiNFO lendo sensores: em alguns PCs causa travadinha" },
            { "AIDA64", "AIDA64 lendo sensores" },
            { "CPUID HWMonitor", "Leitura de sensores" },
            { "OneDrive", "OneDrive sincronizando usa disco e internet" },
            { "Dropbox", "Sincronização em segundo plano" },
            { "GoogleDriveFS", "Google Drive sincronizando" },
            { "qbittorrent", "Torrent: rouba internet e ping" },
            { "uTorrent", "Torrent: rouba internet e ping" },
            { "BitTorrent", "Torrent: rouba internet e ping" }
        };

        /// <summary>Whatever is running right now: candidates first, then keepers; villains and heavy RAM users on top.</summary>
        public static List<BgApp> Scan()
        {
            // This process's session and id, used to skip itself and every process from another
            // session.
            int mySession;
            int myPid;
            // The using block disposes the Process object once the two values are copied out.
            using (var me = Process.GetCurrentProcess()) { mySession = me.SessionId; myPid = me.Id; }
            // Executables under this folder are treated as part of Windows.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // gameRunning is set during the loop and enables the launcher rule in the second pass.
            var user = UserKeep; bool gameRunning = false;

            // Keyed by process name, case-insensitively. For example, five instances of one helper
            // merge into a single BgApp with Count 5 and their memory summed.
            var groups = new Dictionary<string, BgApp>(StringComparer.OrdinalIgnoreCase);
            Process[] all;
            // If the process list cannot be read, the result is empty, and Close then finds
            // nothing it may close.
            try { all = Process.GetProcesses(); }
            catch { return new List<BgApp>(); }

            foreach (var p in all)
            {
                try
                {
                    // Skips this process and any PID of 4 or less.
                    if (p.Id == myPid || p.Id <= 4) continue;
                    if (p.SessionId != mySession) continue;
                    string name = p.ProcessName;
                    // A known game whose name starts with this prefix does not set gameRunning, so
                    // on its own it never triggers the launcher rule.
                    if (Booster.KnownGames.ContainsKey(name) && !name.StartsWith("Fortnite", StringComparison.OrdinalIgnoreCase)) gameRunning = true;
                    BgApp a;
                    // Only the first instance seen for a name supplies Path, Company and the
                    // display name.
                    if (!groups.TryGetValue(name, out a))
                    {
                        a = new BgApp { Exe = name, Name = name };
                        try
                        {
                            // MainModule throws when the process cannot be opened. Path then stays
                            // null, and the second pass labels the group "Windows".
                            string path = p.MainModule.FileName;
                            a.Path = path;
                            var vi = FileVersionInfo.GetVersionInfo(path);
                            a.Company = vi.CompanyName;
                            // The file description replaces the exe name only when it is not
                            // blank.
                            if (!string.IsNullOrWhiteSpace(vi.FileDescription)) a.Name = vi.FileDescription.Trim();
                        }
                        catch { }
                        groups[name] = a;
                    }
                    // Each of the next reads sits in its own try, so one failing property still
                    // leaves the instance counted.
                    a.Count++;
                    try { a.Ram += p.PrivateMemorySize64; } catch { }
                    // Window becomes true if any instance has a visible main window. It is never
                    // reset to false.
                    try { if (p.MainWindowHandle != IntPtr.Zero && IsWindowVisible(p.MainWindowHandle)) a.Window = true; } catch { }
                }
                catch { }
                finally { p.Dispose(); }
            }

            // Second pass, which labels every group.
            foreach (var a in groups.Values)
            {
                string why;
                // The villain flag is set independently of Keep. A villain can still be kept by an
                // earlier rule, but being a villain disables the vendor and peripheral rules.
                if (Villains.TryGetValue(a.Exe, out why)) { a.Villain = true; a.VillainWhy = why; }
                // The first matching rule wins. The order is: system name, Windows folder,
                // unreadable path, guarded path, game, remote, hardware vendor, peripheral,
                // launcher.
                if (SysNames.Contains(a.Exe)) a.Keep = "Windows";
                else if (a.Path != null && win.Length > 0 && a.Path.StartsWith(win, StringComparison.OrdinalIgnoreCase)) a.Keep = "Windows";
                else if (a.Path == null) a.Keep = "Windows";
                else if (SysGuard.IsGuardedPath(a.Path)) a.Keep = "segurança";
                else if (Game.Contains(a.Exe) || Booster.KnownGames.ContainsKey(a.Exe)) a.Keep = "jogo / anti-cheat";
                else if (Remote.Contains(a.Exe)) a.Keep = "acesso remoto / áudio";
                else if (!a.Villain && Has(a.Company, HwVendors)) a.Keep = "driver de hardware";
                else if (!a.Villain && KeepPeripherals && Has(a.Company, Peripherals)) a.Keep = "mouse/teclado (DPI e macros)";
                else if (gameRunning && Has(a.Exe, new[] { "steam", "RiotClient", "Battle.net", "EADesktop", "upc", "UbisoftConnect" }))
                    a.Keep = "launcher do jogo aberto";
                // The user's own list never overrides a reason already found. "sua lista" is used
                // only when no other rule matched, but UserKeep is flagged either way.
                if (user.Contains(a.Exe)) { a.UserKeep = true; a.Keep = a.Keep ?? "sua lista"; }
            }
            // false sorts before true, so free-to-close groups come first, then villains, then
            // larger RAM. Example: among free groups, a 100 MB villain precedes an 800 MB
            // non-villain.
            return groups.Values.OrderBy(a => a.Keep != null).ThenByDescending(a => a.Villain).ThenByDescending(a => a.Ram).ToList();
        }

        /// <summary>
        /// Case-insensitive substring test that returns false for a null or empty s. Example:
        /// Has("steamwebhelper", new[] { "steam" }) is true.
        /// </summary>
        private static bool Has(string s, string[] any)
        {
            return !string.IsNullOrEmpty(s) && any.Any(a => s.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Closes the given programs, but only those that <see cref="Scan"/> leaves free to close (never the keepers).</summary>
        public static int Close(IEnumerable<string> exes, out int asked, out long freed)
        {
            // Both out values start at zero, so they are valid even when nothing matches.
            asked = 0; freed = 0;
            // Takes a fresh Scan and allows only unlabelled groups. Names that are kept or no
            // longer running are skipped without a trace.
            var allow = Scan().Where(a => a.Keep == null).ToDictionary(a => a.Exe, StringComparer.OrdinalIgnoreCase);
            int closed = 0;
            int mySession;
            using (var me = Process.GetCurrentProcess()) mySession = me.SessionId;
            // Distinct makes a name listed twice get processed once.
            foreach (var name in exes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                BgApp a;
                if (!allow.TryGetValue(name, out a)) continue;
                Process[] ps;
                // GetProcessesByName expects the name without extension, matching BgApp.Exe.
                try { ps = Process.GetProcessesByName(name); } catch { continue; }
                bool anyClosed = false, wouldNot = false;
                foreach (var p in ps)
                {
                    try
                    {
                        // Instances in other sessions are left alone, just as Scan ignores them.
                        if (p.SessionId != mySession) continue;
                        bool hasWindow = p.MainWindowHandle != IntPtr.Zero;
                        // A windowed process is asked to close and given up to 3 s. If it is still
                        // running, it is counted in asked, for example while it waits on a save
                        // prompt. If CloseMainWindow returns false, the instance is left as is.
                        if (hasWindow && p.CloseMainWindow())
                        {
                            if (p.WaitForExit(3000)) anyClosed = true; else wouldNot = true;
                        }
                        else if (!hasWindow)
                        {
                            // A windowless process is killed outright, waited on for up to 1.5 s,
                            // and counted as closed whether or not it has exited by then.
                            p.Kill();
                            p.WaitForExit(1500);
                            anyClosed = true;
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                // closed counts exes, not processes. freed adds the whole group's RAM from the
                // scan. Example: three instances totalling 300 MB with one exited adds 300 MB.
                if (anyClosed) { closed++; freed += a.Ram; }
                // asked counts exes with at least one windowed instance that outlived its 3 s
                // wait.
                if (wouldNot) asked++;
            }
            Log.Write("Boost: fechou " + closed + " programas em segundo plano" + (asked > 0 ? " (" + asked + " pediram pra salvar)" : ""));
            return closed;
        }

        /// <summary>Closes every background app except the ones the user wants kept. Returns how many were closed.</summary>
        public static int CloseAll()
        {
            int asked;
            long freed;
            // The scan here picks the names, and Close rescans, so a program that gained a keep
            // reason in between is still skipped.
            return Close(Scan().Where(a => a.Keep == null).Select(a => a.Exe), out asked, out freed);
        }
    }

    /// <summary>
    /// A named group of process names that KillSelected kills when Selected. The choice is stored
    /// under "kill." plus Id and falls back to DefaultOn.
    /// </summary>
    public class KillTarget
    {
        public string Id;
        public string Name;
        public string[] Procs;       // process names, no extension
        public bool DefaultOn;

        public bool Selected
        {
            get { return Settings.GetBool("kill." + Id, DefaultOn); }
            set { Settings.SetBool("kill." + Id, value); }
        }

        /// <summary>
        /// Sums the instances across all Procs names and disposes each one. A lookup that throws
        /// adds zero.
        /// </summary>
        public int RunningCount()
        {
            int n = 0;
            foreach (var p in Procs)
            {
                try
                {
                    var ps = Process.GetProcessesByName(p);
                    n += ps.Length;
                    foreach (var x in ps) x.Dispose();
                }
                catch { }
            }
            return n;
        }
    }

    /// <summary>
    /// Filled by Activate and shown in the auto-boost toast.
    /// </summary>
    public class BoostResult
    {
        public int Killed;
        public int Paused;
        public long RamFreed;
        public double TimerMs;
        public bool Ok = true;
    }

    /// <summary>
    /// Game detection, the boost session flags, and the individual boost actions (kill, purge,
    /// timer) with their undo.
    /// </summary>
    public static class Booster
    {
        // Built-in targets the user can pick to close.
        public static readonly List<KillTarget> Targets = new List<KillTarget>
        {
            new KillTarget { Id = "onedrive", Name = "OneDrive",                Procs = new[] { "OneDrive" },                       DefaultOn = true },
            new KillTarget { Id = "teams",    Name = "Microsoft Teams",         Procs = new[] { "Teams", "ms-teams" },              DefaultOn = true },
            new KillTarget { Id = "skype",    Name = "Skype",                   Procs = new[] { "Skype" },                          DefaultOn = true },
            new KillTarget { Id = "phone",    Name = "Vincular ao Celular",     Procs = new[] { "PhoneExperienceHost", "YourPhone" }, DefaultOn = true },
            new KillTarget { Id = "widgets",  Name = "Widgets",                 Procs = new[] { "Widgets", "WidgetService" },       DefaultOn = true },
            new KillTarget { Id = "store",    Name = "Microsoft Store",         Procs = new[] { "WinStore.App" },                   DefaultOn = true },
            new KillTarget { Id = "adobe",    Name = "Adobe (processos de fundo)", Procs = new[] { "AdobeCollabSync", "CCXProcess", "Creative Cloud", "AdobeIPCBroker", "CoreSync", "Adobe Desktop Service" }, DefaultOn = true },
            new KillTarget { Id = "cortana",  Name = "Cortana",                 Procs = new[] { "Cortana" },                        DefaultOn = true },
            new KillTarget { Id = "spotify",  Name = "Spotify",                 Procs = new[] { "Spotify" },                        DefaultOn = false },
            new KillTarget { Id = "chrome",   Name = "Google Chrome",           Procs = new[] { "chrome" },                         DefaultOn = false },
            new KillTarget { Id = "edge",     Name = "Microsoft Edge",          Procs = new[] { "msedge" },                         DefaultOn = false },
            new KillTarget { Id = "opera",    Name = "Opera / Opera GX",        Procs = new[] { "opera" },                          DefaultOn = false },
            new KillTarget { Id = "steam",    Name = "Steam",                   Procs = new[] { "steam", "steamwebhelper" },        DefaultOn = false },
            new KillTarget { Id = "xboxapp",  Name = "App Xbox",                Procs = new[] { "XboxPcApp" },                      DefaultOn = false }
        };

        public static bool Active;        // boost currently applied
        public static bool AutoRam;       // purge standby automatically when free memory drops
        public static bool AutoGame;            // follow the running game (turn on while it plays, off when it closes)
        public static string AutoGameName;      // the game that the auto boost is following
        private static volatile bool autoActivated;  // the current session was switched on by the auto control
        /// <summary>
        /// Set by ManualOff only when a game was involved. It blocks auto-activation until a tick
        /// finds no game running.
        /// </summary>
        private static volatile bool userOff;        // the user switched it off manually; don't fight them
        private static volatile bool gameRunning;    // a real game is running right now
        /// <summary>
        /// Deactivation on game exit requires this, so a session only ends once it has actually
        /// seen its game.
        /// </summary>
        private static volatile bool seenGame;       // the current session saw the game running
        /// <summary>
        /// 0 or 1, switched only through Interlocked in GameTick.
        /// </summary>
        private static int ticking;                  // re-entrancy guard

        /// <summary>Starts a boost session that follows the given game until it closes.</summary>
        public static void BeginSession(string game)
        {
            // Marks the session active and auto-owned without calling Activate. Watch lets
            // GameTick run even when AutoGame is off, so the session ends by itself once the game
            // is gone.
            Active = true;
            autoActivated = true;
            AutoGameName = game;
            Watch = true;
            userOff = false;
            seenGame = true;
        }

        /// <summary>Gives the game high scheduler priority, so Windows runs it ahead of backup and updates.</summary>
        public static bool RaisePriority(string processName)
        {
            // Returns true if at least one instance took High priority. A per-instance failure
            // just leaves that instance unchanged.
            bool any = false;
            try
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    try { p.PriorityClass = ProcessPriorityClass.High; any = true; }
                    catch { }
                    p.Dispose();
                }
            }
            catch { }
            return any;
        }

        public static volatile bool Watch;          // follow the running game even when the auto control is off

        /// <summary>Switches the boost off by hand and remembers, so it doesn't come back every time the UI ticks.</summary>
        public static void ManualOff()
        {
            // userOff is set only when a game was in play, so the next tick does not switch the
            // boost back on while it still runs. Deactivate is not called here.
            bool sawGame = gameRunning || AutoGameName != null || autoActivated;
            userOff = sawGame;
            autoActivated = false;
            AutoGameName = null;
            Watch = false;
            seenGame = false;
        }

        /// <summary>Public check of the running game, for situations where the boost is switched off by hand.</summary>
        public static string RunningGame()
        {
            // Goes through the same two-second cache as GameTick, so calling it often adds no
            // extra scans.
            try { return FindRunningGame(); }
            catch { return null; }
        }

        private static readonly object cacheL = new object();
        private static string cachedGame;
        private static DateTime cachedAt;

        /// <summary>
        /// The lock makes concurrent callers share one scan per window. cachedAt starts at
        /// DateTime.MinValue, so the first call always scans.
        /// </summary>
        private static string FindRunningGame()
        {
            lock (cacheL)
            {
                // A null result is cached too. Example: a scan at t=0 is reused at t=1.5 s even if
                // the game just closed, and rescanned at t=2.1 s.
                if ((DateTime.UtcNow - cachedAt).TotalMilliseconds < 2000) return cachedGame;
                cachedGame = ScanRunningGame();
                cachedAt = DateTime.UtcNow;
                return cachedGame;
            }
        }

        /// <summary>Every running game's pid, so the system doesn't trim the working set out from under them.</summary>
        public static int[] GamePids()
        {
            // Custom games are stored as paths and reduced to a bare file name, so a path ending
            // in x.exe matches process x. Unlike Scan, all sessions are included.
            var custom = new HashSet<string>(GameOpt.Games.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            var pids = new List<int>();
            Process[] all;
            try { all = Process.GetProcesses(); } catch { return new int[0]; }
            foreach (var p in all)
            {
                try
                {
                    if (KnownGames.ContainsKey(p.ProcessName) || custom.Contains(p.ProcessName)) pids.Add(p.Id);
                }
                catch { }
                p.Dispose();
            }
            return pids.ToArray();
        }

        private static string ScanRunningGame()
        {
            // Same name rules as GamePids, but only the first match in enumeration order is kept.
            var custom = new HashSet<string>(GameOpt.Games.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            Process[] all;
            try { all = Process.GetProcesses(); } catch { return null; }
            string found = null;
            foreach (var p in all)
            {
                try
                {
                    string friendly;
                    // A known game yields its display name. A custom entry yields the raw process
                    // name.
                    if (found == null && KnownGames.TryGetValue(p.ProcessName, out friendly)) found = friendly;
                    else if (found == null && custom.Contains(p.ProcessName)) found = p.ProcessName;
                }
                catch { }
                // The loop continues after a match so every Process object is disposed.
                p.Dispose();
            }
            return found;
        }

        /// <summary>Called from the UI timer: follows the running game while the auto control is on.</summary>
        public static void GameTick()
        {
            // Returns early, with no scan, when neither auto mode nor a watched session is on.
            if (!AutoGame && !Watch) return;
            // If a previous tick is still running, for example a slow scan overlapping the next
            // timer tick, this tick is skipped instead of queued.
            if (Interlocked.CompareExchange(ref ticking, 1, 0) != 0) return;
            try { GameTickCore(); } finally { Interlocked.Exchange(ref ticking, 0); }
        }

        private static void GameTickCore()
        {
            string game = FindRunningGame();
            gameRunning = game != null;
            if (game != null) seenGame = true;
            // With no game running, userOff is cleared so the next launch can auto-activate.
            // AutoGameName is kept while Active because the deactivation toast below reads it.
            if (game == null) { userOff = false; if (!Active) AutoGameName = null; }

            // Only AutoGame can start a boost. Watch alone, set by BeginSession, only allows the
            // automatic end. Each action defaults to on when its setting is absent.
            if (game != null && !Active && !userOff && AutoGame)
            {
                var r = Activate(Settings.GetBool("boost.kill", true), Settings.GetBool("boost.ram", true), Settings.GetBool("boost.timer", true));
                autoActivated = true;
                AutoGameName = game;
                Toast.Show("Boost automático: " + game, r.Killed + " apps fechados · " + Fmt.Size(r.RamFreed) + " de RAM liberados · timer " + r.TimerMs.ToString("0.0") + " ms", "ok");
                Ui.InvalidateAll();
            }
            else if (game == null && Active && autoActivated && seenGame)
            {
                seenGame = false;
                Deactivate();
                autoActivated = false;
                Watch = false;
                // Reads AutoGameName before the next line clears it.
                Toast.Show("Boost desligado", (AutoGameName ?? "O jogo") + " fechou. Tudo voltou ao normal.", "info");
                AutoGameName = null;
                Ui.InvalidateAll();
            }
        }

        /// <summary>
        /// Process name without extension mapped to display name. BgKiller.Scan also uses it for
        /// keep reasons and gameRunning.
        /// </summary>
        public static readonly Dictionary<string, string> KnownGames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FortniteClient-Win64-Shipping", "Fortnite" }, { "VALORANT-Win64-Shipping", "Valorant" }, { "cs2", "Counter-Strike 2" },
            { "r5apex", "Apex Legends" }, { "r5apex_dx12", "Apex Legends" }, { "cod", "Call of Duty" }, { "RobloxPlayerBeta", "Roblox" },
            { "League of Legends", "League of Legends" }, { "RainbowSix", "Rainbow Six Siege" }, { "GTA5", "GTA V" }, { "GTA5_Enhanced", "GTA V" },
            { "FiveM", "FiveM" }, { "Overwatch", "Overwatch 2" }, { "RocketLeague", "Rocket League" }, { "TslGame", "PUBG" },
            { "Minecraft.Windows", "Minecraft" }, { "dota2", "Dota 2" }, { "MarvelRivals-Win64-Shipping", "Marvel Rivals" },
            { "FallGuys_client_game", "Fall Guys" }, { "EscapeFromTarkov", "Escape from Tarkov" }, { "eldenring", "Elden Ring" },
            { "FC25", "EA FC" }, { "FC26", "EA FC" }, { "bf6", "Battlefield 6" }, { "deadlock", "Deadlock" }, { "TheFinals", "The Finals" }
        };

        /// <summary>
        /// Counts killed processes, not targets. Unlike Close, it applies no session filter, no
        /// keep rules and no graceful close.
        /// </summary>
        public static int KillSelected()
        {
            int killed = 0;
            foreach (var t in Targets.Where(t => t.Selected))
            {
                foreach (var name in t.Procs)
                {
                    try
                    {
                        foreach (var p in Process.GetProcessesByName(name))
                        {
                            try { p.Kill(); killed++; } catch { }
                            p.Dispose();
                        }
                    }
                    catch { }
                }
            }
            return killed;
        }

        /// <summary>Flushes the modified list and purges the standby list, so free RAM increases. Needs admin.</summary>
        public static long PurgeStandby()
        {
            // Baseline free amount, compared after the purge.
            long standby, free, other;
            SysInfo.MemoryLists(out standby, out free, out other);
            try
            {
                // If anything here throws, for example without admin rights, the error is
                // swallowed and the result reflects whatever free memory changed anyway.
                Native.EnablePrivilege("SeProfileSingleProcessPrivilege");
                Native.EnablePrivilege("SeIncreaseQuotaPrivilege");
                int cmd = 3; Native.NtSetSystemInformation(80, ref cmd, 4);
                cmd = 4; Native.NtSetSystemInformation(80, ref cmd, 4);
            }
            catch { }
            long standby2, free2, other2;
            SysInfo.MemoryLists(out standby2, out free2, out other2);
            // Growth of the free list, clamped at zero, in MemoryLists' unit. Example: free rising
            // from 2.0 GB to 3.5 GB returns 1.5 GB, and a drop returns 0.
            return Math.Max(0, free2 - free);
        }

        /// <summary>Current kernel timer: Windows normally runs at ~15.6 ms; 0.5 ms makes games smoother.</summary>
        public static double TimerMs()
        {
            try
            {
                uint min, max, cur;
                // A status of 0 means success. Dividing by 10000 gives milliseconds, for example
                // 156250 becomes 15.625 ms. On failure it returns 15.625.
                if (Native.NtQueryTimerResolution(out min, out max, out cur) == 0) return cur / 10000.0;
            }
            catch { }
            return 15.625;
        }

        public static double SetTimer(bool on)
        {
            try
            {
                uint min, max, cur;
                Native.NtQueryTimerResolution(out min, out max, out cur);
                // Only done when switching on.
                if (on) Native.NoTimerThrottling();
                // The request is never below 5000 units, i.e. 0.5 ms after the division. The same
                // value is passed when releasing, with on set to false.
                uint want = Math.Max(max, 5000u);
                Native.NtSetTimerResolution(want, on, out cur);
                // Returns the resolution reported after the call, which may differ from the one
                // requested.
                return cur / 10000.0;
            }
            catch { return 15.625; }
        }

        /// <summary>
        /// Apps are closed before the purge, so the purge runs after the closed programs' memory is
        /// released.
        /// </summary>
        public static BoostResult Activate(bool kill, bool ram, bool timer)
        {
            var r = new BoostResult();
            // With "boost.killall" (the default), Killed counts exes through CloseAll. Otherwise
            // it counts processes through KillSelected.
            if (kill) r.Killed = Settings.GetBool("boost.killall", true) ? BgKiller.CloseAll() : KillSelected();
            if (ram) r.RamFreed = PurgeStandby();
            // With timer off, this only reports the current resolution.
            r.TimerMs = timer ? SetTimer(true) : TimerMs();
            if (GameMode.Enabled) r.Paused = GameMode.Pause();
            // Set only after every step has run.
            Active = true;
            Log.Write("Boost ativado: " + r.Killed + " apps, " + Fmt.Size(r.RamFreed) + ", " + r.Paused + " serviços pausados");
            return r;
        }

        /// <summary>
        /// Each external step has its own try, so one failing step does not stop the others.
        /// SetTimer catches its own errors.
        /// </summary>
        public static void Deactivate()
        {
            try { MemTools.Unfreeze(); } catch { }
            // When "auto.timer" is on, the raised resolution is left in place after the boost
            // ends.
            if (!Settings.GetBool("auto.timer", false)) SetTimer(false);
            Active = false;
            try { GameMode.Resume(); } catch { }
            Log.Write("Boost desativado");
        }

        /// <summary>Keep at least 1 GB free even when nothing is running: purge when standby > 1 GB and free dips below it.</summary>
        public static int AutoCleans;
        /// <summary>
        /// Running total freed by AutoTick purges. AutoCleans counts the purges, including ones
        /// that freed nothing.
        /// </summary>
        public static long AutoFreed;

        public static void AutoTick()
        {
            // Does nothing unless AutoRam is set, or if the memory lists cannot be read.
            if (!AutoRam) return;
            long standby, free, other;
            if (!SysInfo.MemoryLists(out standby, out free, out other)) return;
            // 2^30, so the thresholds below are 1 GiB.
            const long gb = 1073741824;
            // Both conditions must hold. Example: standby 3 GB with free 0.6 GB purges, while
            // standby 0.8 GB with free 0.3 GB does not, since there is little standby to reclaim.
            if (standby > gb && free < gb)
            {
                long freed = PurgeStandby();
                AutoCleans++;
                AutoFreed += freed;
            }
        }
    }

    /// <summary>
    /// A plain holder of four display strings with no behaviour of its own.
    /// </summary>
    public class Category
    {
        public string Id, Name, Icon, Desc;
        public Category(string id, string name, string icon, string desc) { Id = id; Name = name; Icon = icon; Desc = desc; }
    }
}
