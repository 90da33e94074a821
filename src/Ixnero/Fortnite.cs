/*
 * Reads and writes Fortnite's GameUserSettings.ini, finds where the game is installed, and builds
 * the per-game tweak list and settings presets. The install folder is looked up once and cached.
 * ExePath, Installed, BuildTweaks and SafeGameDir all depend on that cached folder. Read turns INI
 * keys into an FnSettings. Preset builds one and FixIssues adjusts one, and Audit lists the
 * problems FixIssues would change. Write saves an FnSettings back to the file, making a one-time
 * backup first and only while the game is closed. The tweak list is built lazily once and then
 * shared through Tweaks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Ixnero
{
    public static class Fortnite
    {
        /// <summary>
        /// Used two ways: without its extension as the process name for Running, and as the Image
        /// File Execution Options subkey name in BuildTweaks.
        /// </summary>
        public const string ExeName = "FortniteClient-Win64-Shipping.exe";

        #region Config (GameUserSettings.ini)

        /// <summary>
        /// Per-user path under LocalApplicationData. It does not depend on InstallDir, so the
        /// config can be found even when the install folder can't.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
            }
        }

        /// <summary>
        /// The backup sits next to the config. Write creates it only once, so it keeps the state
        /// from before the first save, across all later saves.
        /// </summary>
        public static string BackupPath { get { return ConfigPath + ".ixnero-backup"; } }
        public static bool ConfigExists { get { return File.Exists(ConfigPath); } }
        public static bool HasBackup { get { return File.Exists(BackupPath); } }

        /// <summary>
        /// INI section names: GS holds most user settings, SG the scalability quality levels, and
        /// RHI the renderer choice.
        /// </summary>
        const string GS = "/Script/FortniteGame.FortGameUserSettings";
        const string SG = "ScalabilityGroups";
        const string RHI = "D3DRHIPreference";

        // onde o Epic Games Launcher instalou o Fortnite (nem todo mundo instala em C:)
        static string installDir;
        static readonly object dirLock = new object();
        static volatile bool searched;
        public static string InstallDir()
        {
            // Fast path without the lock. The result is cached for the process lifetime, including
            // null when nothing was found, so a later install is not picked up until restart.
            if (searched) return installDir;
            lock (dirLock)
            {
                if (searched) return installDir;
                installDir = FindInstallDir();
                searched = true;    // publicado depois: ninguém lê o caminho pela metade
                return installDir;
            }
        }

        /// <summary>
        /// Returns null when nothing is found. Every exception is swallowed here, so a lookup
        /// failure never reaches callers.
        /// </summary>
        static string FindInstallDir()
        {
            string found = null;
            try
            {
                // 1) manifestos do Epic Games Launcher: diz exatamente em que pasta o jogo foi instalado
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          @"Epic\EpicGamesLauncher\Data\Manifests");
                if (Directory.Exists(dir))
                {
                    var js = new JavaScriptSerializer();
                    // A manifest that can't be read or parsed is skipped by the inner catch. The
                    // first matching manifest whose folder exists wins, in the order GetFiles
                    // returns them.
                    foreach (string f in Directory.GetFiles(dir, "*.item"))
                    {
                        try
                        {
                            var m = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                            if (m == null) continue;
                            object an, il;     // AppName / InstallLocation
                            // AppName is compared case-insensitively. The "as string" cast makes a
                            // non-string value simply fail the match instead of throwing.
                            if (m.TryGetValue("AppName", out an) && "Fortnite".Equals(an as string, StringComparison.OrdinalIgnoreCase)
                                && m.TryGetValue("InstallLocation", out il))
                            {
                                string loc = il as string;
                                // The folder must still exist, so a manifest left behind by an
                                // uninstalled copy is ignored.
                                if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)) { found = loc; break; }
                            }
                        }
                        catch { }
                    }
                }

                // 2) instalação fora do launcher: pastas comuns de jogo
                if (found == null)
                    foreach (string p in new[] { @"C:\Program Files\Epic Games\Fortnite",
                                                 @"D:\Epic Games\Fortnite",
                                                 @"D:\Program Files\Epic Games\Fortnite",
                                                 @"E:\Epic Games\Fortnite" })
                        if (Directory.Exists(p)) { found = p; break; }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Null when the install folder is unknown or the shipping exe is not at the expected
        /// relative path under it.
        /// </summary>
        public static string ExePath()
        {
            string d = InstallDir();
            if (d == null) return null;
            string p = Path.Combine(d, @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe");
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// Also true when only the config folder exists, so a game installed somewhere the lookup
        /// missed still counts as installed.
        /// </summary>
        public static bool Installed
        {
            get { return InstallDir() != null || Directory.Exists(Path.GetDirectoryName(ConfigPath)); }
        }

        public static bool Running()
        {
            try
            {
                // GetProcessesByName expects the name without ".exe". Each Process is disposed,
                // and any failure is reported as not running.
                Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName));
                bool any = ps.Length > 0;
                foreach (Process p in ps) p.Dispose();
                return any;
            }
            catch { return false; }
        }

        public static void Launch()
        {
            // Starts the game through the Epic launcher's URI scheme via Shell.Open, not by
            // running the exe directly.
            Shell.Open("com.epicgames.launcher://apps/Fortnite?action=launch&silent=true");
        }

        // atributo somente leitura do arquivo de config
        public static bool ReadOnly
        {
            get
            {
                // False when the file is missing or its attributes can't be read.
                try { return ConfigExists && (File.GetAttributes(ConfigPath) & FileAttributes.ReadOnly) != 0; }
                catch { return false; }
            }
            set
            {
                // Without a config the setter does nothing. Exceptions from the attribute calls
                // propagate to the caller.
                if (!ConfigExists) return;
                FileAttributes a = File.GetAttributes(ConfigPath);
                // Only the ReadOnly bit changes; all other attributes are kept.
                File.SetAttributes(ConfigPath, value ? (a | FileAttributes.ReadOnly) : (a & ~FileAttributes.ReadOnly));
            }
        }

        /// <summary>
        /// Parses a float, accepting a comma as the decimal separator, and rounds to the nearest
        /// int. "60.000000" gives 60 and "99,6" gives 100; a null or unparsable value gives def.
        /// </summary>
        static int I(string s, int def) { double d; return s != null && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)Math.Round(d) : def; }
        /// <summary>
        /// Only a missing key uses the default. Any present value other than "True" (any case)
        /// reads as false.
        /// </summary>
        static bool Bo(string s, bool def) { return s == null ? def : s.Equals("True", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns defaults when there is no config. On an exception, fields assigned before the
        /// failure keep the values read and the rest keep FnSettings defaults; the error is logged,
        /// not thrown.
        /// </summary>
        public static FnSettings Read()
        {
            var s = new FnSettings();
            if (!ConfigExists) return s;
            try
            {
                IniFile ini = IniFile.Load(ConfigPath);
                string rhi = (ini.Get(RHI, "PreferredFeatureLevel") ?? "").ToLowerInvariant();
                // Perf is true only for feature level es31. Any other value, including a missing
                // key, means DirectX 12 mode.
                s.Perf = (rhi == "es31");

                s.Fps = I(ini.Get(GS, "FrameRateLimit"), 0);
                s.Res3D = I(ini.Get(SG, "sg.ResolutionQuality"), 100);
                s.View = I(ini.Get(SG, "sg.ViewDistanceQuality"), 2);
                s.Effects = I(ini.Get(SG, "sg.EffectsQuality"), 0);
                s.Textures = I(ini.Get(SG, "sg.TextureQuality"), 0);
                // The first key present among the three wins, so PreferredFullscreenMode takes
                // precedence.
                s.Window = I(ini.Get(GS, "PreferredFullscreenMode") ?? ini.Get(GS, "FullscreenMode") ?? ini.Get(GS, "LastConfirmedFullscreenMode"), 0);
                s.ShowFps = Bo(ini.Get(GS, "bShowFPS"), true);
                s.VSync = Bo(ini.Get(GS, "bUseVSync"), false);
                s.MotionBlur = Bo(ini.Get(GS, "bMotionBlur"), false);
                s.Grass = Bo(ini.Get(GS, "bShowGrass"), true);
                // -1 marks the Reflex key as absent. Write then leaves LatencyTweak2 untouched,
                // and Audit and FixIssues skip it.
                s.Reflex = I(ini.Get(GS, "LatencyTweak2"), -1);
                s.LobbyFps = I(ini.Get(GS, "FrontendFrameRateLimit"), 0);
                s.MultiThread = Bo(ini.Get(GS, "bAllowMultithreadedRendering"), false);
                s.FrameGen = Bo(ini.Get(GS, "bEnableDLSSFrameGeneration"), false);
                s.Headphones3D = Bo(ini.Get(GS, "bUseHeadphoneMode"), false);
                s.Hdr = Bo(ini.Get(GS, "bUseHDRDisplayOutput"), false);
                s.MouseAccelOff = Bo(ini.Get(GS, "bDisableMouseAcceleration"), false);
                s.ResX = I(ini.Get(GS, "ResolutionSizeX"), 0);
                s.ResY = I(ini.Get(GS, "ResolutionSizeY"), 0);
            }
            catch (Exception ex) { Log.Write("Fortnite read: " + ex.Message); }
            return s;
        }

        /// <summary>
        /// Both preconditions throw with a message for the user: the config must exist and the game
        /// must be closed.
        /// </summary>
        public static void Write(FnSettings s)
        {
            if (!ConfigExists) throw new Exception("Abra o Fortnite uma vez e feche, pra ele criar o arquivo de configuração.");
            if (Running()) throw new Exception("Feche o Fortnite antes de salvar (ele sobrescreve a config ao fechar).");

            // Because of the HasBackup check and overwrite set to false, an existing backup is
            // never replaced.
            if (!HasBackup) File.Copy(ConfigPath, BackupPath, false);

            // arquivo somente leitura: solta pra salvar e trava de novo depois
            bool wasRo = ReadOnly;
            if (wasRo) ReadOnly = false;

            // The finally block puts the read-only flag back even when loading or saving throws.
            try
            {
                IniFile ini = IniFile.Load(ConfigPath);
                var inv = CultureInfo.InvariantCulture;

                ini.Set(RHI, "PreferredFeatureLevel", s.Perf ? "es31" : "sm6");
                // PreferredRHI is forced to dx12 only when the key already exists with another
                // value; a missing key is not added.
                string rhi = ini.Get(RHI, "PreferredRHI");
                if (rhi != null && !rhi.Equals("dx12", StringComparison.OrdinalIgnoreCase)) ini.Set(RHI, "PreferredRHI", "dx12");

                // Written with six decimals in invariant culture, so 144 becomes "144.000000"
                // whatever the user's locale.
                ini.Set(GS, "FrameRateLimit", s.Fps.ToString("0.000000", inv));
                ini.Set(GS, "bUseVSync", s.VSync ? "True" : "False");
                ini.Set(GS, "bMotionBlur", s.MotionBlur ? "True" : "False");
                ini.Set(GS, "bShowGrass", s.Grass ? "True" : "False");
                ini.Set(GS, "bShowFPS", s.ShowFps ? "True" : "False");
                // The same mode goes into all three keys, so Read, which prefers
                // PreferredFullscreenMode, reads back what was written.
                ini.Set(GS, "FullscreenMode", s.Window.ToString(inv));
                ini.Set(GS, "LastConfirmedFullscreenMode", s.Window.ToString(inv));
                ini.Set(GS, "PreferredFullscreenMode", s.Window.ToString(inv));
                ini.Set(SG, "sg.ResolutionQuality", s.Res3D.ToString("0.000000", inv));
                ini.Set(SG, "sg.ViewDistanceQuality", s.View.ToString(inv));
                ini.Set(SG, "sg.TextureQuality", s.Textures.ToString(inv));
                // One Effects value fans out to nine quality keys. Read maps back only
                // sg.EffectsQuality, so that key is what round-trips.
                foreach (string k in new[] { "sg.AntiAliasingQuality", "sg.ShadowQuality", "sg.GlobalIlluminationQuality",
                    "sg.ReflectionQuality", "sg.PostProcessQuality", "sg.EffectsQuality", "sg.FoliageQuality", "sg.ShadingQuality", "sg.LandscapeQuality" })
                    ini.Set(SG, k, s.Effects.ToString(inv));
                // In Performance Mode, MeshQuality is 1 when Effects is 2 or more, otherwise 0.
                // For example, Effects 3 gives "1" and Effects 1 gives "0".
                if (s.Perf) ini.Set("PerformanceMode", "MeshQuality", s.Effects >= 2 ? "1" : "0");

                // A negative Reflex (key absent when read) leaves LatencyTweak2 as it was.
                if (s.Reflex >= 0) ini.Set(GS, "LatencyTweak2", s.Reflex.ToString(inv));
                ini.Set(GS, "FrontendFrameRateLimit", s.LobbyFps.ToString(inv));
                ini.Set(GS, "bAllowMultithreadedRendering", s.MultiThread ? "True" : "False");
                ini.Set(GS, "bDisableMouseAcceleration", s.MouseAccelOff ? "True" : "False");
                // Resolution keys are written only for at least 800x600. Read defaults both to 0,
                // so an unknown resolution leaves these keys untouched.
                if (s.ResX >= 800 && s.ResY >= 600)
                {
                    foreach (string pre in new[] { "ResolutionSize", "LastUserConfirmedResolutionSize" })
                    { ini.Set(GS, pre + "X", s.ResX.ToString(inv)); ini.Set(GS, pre + "Y", s.ResY.ToString(inv)); }
                    ini.Set(GS, "DesiredScreenWidth", s.ResX.ToString(inv));
                    ini.Set(GS, "DesiredScreenHeight", s.ResY.ToString(inv));
                    ini.Set(GS, "LastUserConfirmedDesiredScreenWidth", s.ResX.ToString(inv));
                    ini.Set(GS, "LastUserConfirmedDesiredScreenHeight", s.ResY.ToString(inv));
                }

                // chaves que o Fortnite grava sozinho
                ini.Set(GS, "bEnableDLSSFrameGeneration", "False");     // gera quadros falsos e adiciona input lag
                // These keys are forced off on every save, whatever the FnSettings holds.
                ini.Set(GS, "bUseDynamicResolution", "False");
                ini.Set(GS, "bUseGPUCrashDebugging", "False");
                ini.Set(GS, "bLatencyFlash", "False");
                ini.Set(GS, "bUseHeadphoneMode", s.Headphones3D ? "True" : "False");    // 3D pra quem usa fone
                ini.Set(GS, "bUseHDRDisplayOutput", s.Hdr ? "True" : "False");          // HDR só pra quem quer; na dúvida fica desligado
                // Anti-aliasing is disabled only with Effects 0 outside Performance Mode;
                // otherwise the key keeps its current value.
                if (s.Effects == 0 && !s.Perf) ini.Set(GS, "FortAntiAliasingMethod", "Disabled");

                if (s.Effects <= 1)     // efeitos baixos: tudo isso some e ainda ganha FPS
                {
                    ini.Set(GS, "bUseNanite", "False");
                    ini.Set(GS, "bRayTracing", "False");
                    ini.Set("RayTracing", "r.RayTracing.EnableInGame", "False");
                    ini.Set(GS, "bAllowUIParallax", "False");
                }
                ini.Save();
            }
            finally { if (wasRo) ReadOnly = true; }
            // Reached only when the save succeeded, since any earlier exception propagates after
            // the finally block.
            Log.Write("Fortnite config salva (perf=" + s.Perf + ", fps=" + s.Fps + ")");
        }

        /// <summary>
        /// Copies the backup over the config and keeps the backup, so it can be restored again
        /// later.
        /// </summary>
        public static void RestoreBackup()
        {
            if (!HasBackup) throw new Exception("Não existe backup da config.");
            if (Running()) throw new Exception("Feche o Fortnite antes de restaurar.");
            // Cleared first because File.Copy with overwrite fails on a read-only destination. The
            // restored file is left writable.
            if (ReadOnly) ReadOnly = false;     // querendo restaurar, pode soltar
            File.Copy(BackupPath, ConfigPath, true);
        }
        #endregion

        #region Lasso: processos e prioridades

        static readonly object tweaksLock = new object();
        static List<Tweak> tweaks;
        /// <summary>
        /// Built once under tweaksLock, then the same list and Tweak objects are shared by all
        /// callers. ExePath is captured at build time.
        /// </summary>
        public static List<Tweak> Tweaks
        {
            get
            {
                if (tweaks != null) return tweaks;
                lock (tweaksLock) { if (tweaks == null) tweaks = BuildTweaks(); return tweaks; }
            }
        }

        static List<Tweak> BuildTweaks()
        {
            var list = GameOpt.BuildFor("fn", ExeName, ExePath(), true);

            // disco na frente do resto
            var io = new Tweak { Id = "fn_io", Cat = "game", Level = 0, Risk = 1, Name = "Prioridade alta de disco (E/S)",
                Desc = "O Fortnite passa na frente na fila do SSD/HD: carrega mapa, skins e texturas mais rápido." };
            // Keyed by the exe file name under Image File Execution Options, so it applies
            // wherever the game is installed.
            io.Ops.Add(new RegOp("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + ExeName + @"\PerfOptions",
                "IoPriority", 3, RegistryValueKind.DWord));
            // Placed right after the first entry from GameOpt.BuildFor; Insert at index 1 needs
            // that list to hold at least one entry.
            list.Insert(1, io);

            // Power Throttling é por processo
            var nt = new Tweak { Id = "fn_nothrottle", Cat = "game", Level = 0, Risk = 1,
                Name = "Fortnite sem economia de energia",
                Desc = "Tira o Fortnite do 'Power Throttling' (modo eco do Windows pra apps em segundo plano). Útil em notebook e quando dá Alt+Tab." };
            string exe = ExePath();
            // When the exe path is unknown, this tweak is added with no operations.
            if (!String.IsNullOrEmpty(exe))
                nt.Ops.Add(new FuncOp(() => ThrottleState(exe),
                    () => Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling disable /path \"" + exe + "\""),
                    () => Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling reset /path \"" + exe + "\"")));
            list.Add(nt);

            var focus = new Tweak { Id = "fn_focus", Cat = "game", Level = 0, Risk = 1,
                Name = "Modo Foco no Fortnite",
                Desc = "Com o jogo aberto: Fortnite em prioridade alta e fora do modo eficiência; app de fundo que começar a pesar fica em prioridade baixa até se acalmar. Fechou o jogo, tudo volta." };
            focus.Ops.Add(new FuncOp(() => Lasso.Focus ? OpState.On : OpState.Off,
                delegate { Lasso.Focus = true; }, delegate { Lasso.Focus = false; }));
            list.Add(focus);

            var launch = new Tweak { Id = "fn_launchers", Cat = "game", Level = 0, Risk = 1,
                Name = "Epic Launcher quieto durante o jogo",
                Desc = "Com o Modo Foco: Epic Games Launcher e outros launchers ficam em prioridade baixa e modo eficiência enquanto você joga." };
            // Reports On only when both flags are set. Enabling also turns on Focus, which this
            // depends on; disabling leaves Focus as it was.
            launch.Ops.Add(new FuncOp(() => (Lasso.CalmLaunchers && Lasso.Focus) ? OpState.On : OpState.Off,
                delegate { Lasso.CalmLaunchers = true; Lasso.Focus = true; }, delegate { Lasso.CalmLaunchers = false; }));
            list.Add(launch);

            // Added only on hybrid CPUs, so the list length and order vary by machine.
            if (Cpu.Hybrid)
            {
                var eco = new Tweak { Id = "fn_pcores", Cat = "game", Level = 0, Risk = 1,
                    Name = "Fortnite só nos núcleos de desempenho",
                    Desc = "Processador híbrido (Intel 12ª geração+): com o Modo Foco, o jogo fica nos núcleos P, longe dos de eficiência." };
                // Same pattern as the launcher tweak: enabling also turns on Focus, disabling
                // clears only FocusPcores.
                eco.Ops.Add(new FuncOp(() => (Lasso.FocusPcores && Lasso.Focus) ? OpState.On : OpState.Off,
                    delegate { Lasso.FocusPcores = true; Lasso.Focus = true; }, delegate { Lasso.FocusPcores = false; }));
                list.Add(eco);
            }

            // Added only when an NVIDIA profile is available. State, Apply and Revert are passed
            // through as method groups.
            if (NvProfile.Available)
            {
                var nv = new Tweak { Id = "fn_nvidia", Cat = "game", Level = 0, Risk = 1,
                    Name = "Painel NVIDIA no modo competitivo",
                    Desc = "No perfil do Fortnite dentro do driver NVIDIA: placa sempre no desempenho máximo (sem baixar o clock no meio da troca), baixa latência ligada, filtro de textura em alto desempenho e sempre a taxa de atualização mais alta do monitor. Só no Fortnite: os outros jogos ficam como estão." };
                nv.Ops.Add(new FuncOp(NvProfile.State, NvProfile.Apply, NvProfile.Revert));
                list.Add(nv);
            }

            // textos específicos deste jogo + desenho inicial (Refresh) de TODOS os cartões: o perfil aparece certo já
            // no primeiro quadro, e não só depois de mexer na aba ou trocar de jogo
            foreach (var t in list)
            {
                // fn_qos comes from the base list and gets a Fortnite-specific name here.
                if (t.Id == "fn_qos") t.Name = "Prioridade de rede pro Fortnite (QoS)";
                t.Refresh();
            }
            return list;
        }

        public static OpState ThrottleState(string exe)
        {
            // Runs powercfg on every call. A failed command gives NA.
            ShellResult r = Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling list");
            if (!r.Ok) return OpState.NA;
            // On when the exe path appears anywhere in the output, as a case-insensitive
            // substring.
            return (r.Output ?? "").IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0 ? OpState.On : OpState.Off;
        }
        #endregion

        #region Presets

        // texto entre aspas simples, com ' escapado
        static string Q(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        // pasta do jogo validada: nunca raiz de drive nem pasta do sistema ou do usuário
        static string SafeGameDir()
        {
            string d = InstallDir();
            // Null when the install folder is unknown or the shipping exe isn't there.
            if (String.IsNullOrEmpty(d) || ExePath() == null) return null;
            try
            {
                // The trailing backslash is trimmed so "D:\" becomes "D:". That is why a length of
                // 3 or less catches any drive root.
                string full = Path.GetFullPath(d).TrimEnd('\\');
                if (full.Length <= 3) return null;     // raiz de drive
                foreach (Environment.SpecialFolder sf in new[] {
                    Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop })
                    if (full.Equals(Environment.GetFolderPath(sf).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
                return full;
            }
            catch { return null; }
        }

        // presets more-fps (perf / balanced / max)
        public static FnSettings Preset(int which)
        {
            // The cap follows the monitor: at 144 Hz, fps is 144; below 60 Hz it is 0, which Audit
            // treats as uncapped.
            int hz = Display.RefreshRate();
            int fps = (hz >= 60) ? hz : 0;
            // Reflex em "Ligado + Boost" só em placa NVIDIA
            int reflex = (SysInfo.Gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) ? 2 : -1;
            // renderização multithread só com 6 threads ou mais
            bool mt = SysInfo.Threads >= 6;
            switch (which)
            {
                // In this preset the lobby cap falls back to 60 when the monitor reports under 60
                // Hz.
                case 0: return new FnSettings { Perf = true,  Fps = 0,   Res3D = 100, View = 0, Effects = 0, Textures = 0, Window = 0, Reflex = reflex, MultiThread = mt, LobbyFps = (hz >= 60 ? hz : 60), Headphones3D = true };
                case 1: return new FnSettings { Perf = false, Fps = fps, Res3D = 100, View = 2, Effects = 0, Textures = 1, Window = 0, Reflex = reflex, MultiThread = mt, Headphones3D = true };
                // Any value other than 0 or 1 gets this preset.
                default:return new FnSettings { Perf = false, Fps = fps, Res3D = 100, View = 3, Effects = 2, Textures = 2, Window = 0, Grass = true, Reflex = reflex, MultiThread = mt };
            }
        }

        // serviço do Easy Anti-Cheat desativado (Start = 4)
        public static string EacProblem()
        {
            // Returns the message for the first service whose Start value is 4 (disabled). A
            // missing value defaults to 3, so it counts as fine.
            foreach (string name in new[] { "EasyAntiCheat_EOS", "EasyAntiCheat" })
            {
                string key = @"SYSTEM\CurrentControlSet\Services\" + name;
                if (Reg.KeyExists("HKLM", key) && Reg.GetInt("HKLM", key, "Start", 3) == 4)
                    return "Easy Anti-Cheat desativado";
            }
            return null;
        }

        public static void FixEac()
        {
            foreach (string name in new[] { "EasyAntiCheat_EOS", "EasyAntiCheat" })
            {
                string key = @"SYSTEM\CurrentControlSet\Services\" + name;
                // Every disabled service is reset to Start 3 (manual) and logged, unlike
                // EacProblem, which stops at the first one.
                if (Reg.KeyExists("HKLM", key) && Reg.GetInt("HKLM", key, "Start", 3) == 4)
                { Reg.Set("HKLM", key, "Start", 3, RegistryValueKind.DWord); Log.Write("Easy Anti-Cheat religado: " + name); }
            }
        }

        #endregion

        #region Auditoria da config

        public static string SavedDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"FortniteGame\Saved"); }
        }

        // problemas da config, cada um com conserto em FixIssues
        public static List<CfgIssue> Audit(FnSettings c)
        {
            // An empty list for null input. Each check here has a matching rule in FixIssues.
            var r = new List<CfgIssue>();
            if (c == null) return r;
            int hz = Display.RefreshRate();
            bool nv = SysInfo.Gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
            int tier = SysInfo.GpuTier;

            // GPU tier 0 is treated as an entry-level card, for which Performance Mode is
            // suggested.
            if (!c.Perf && tier == 0) r.Add(new CfgIssue("DirectX 12 numa placa de entrada", "O Modo Desempenho roda muito mais leve nela."));
            if (c.VSync) r.Add(new CfgIssue("VSync ligado", "Adiciona input lag. Com Reflex e FPS travado não precisa."));
            if (c.MotionBlur) r.Add(new CfgIssue("Desfoque de movimento ligado", "Borra a tela ao virar a mira e custa FPS."));
            // Reflex 0 is reported as off and 1 as without Boost. -1 (key absent) is never
            // flagged.
            if (nv && c.Reflex >= 0 && c.Reflex < 2) r.Add(new CfgIssue(c.Reflex == 0 ? "NVIDIA Reflex desligado" : "Reflex sem o Boost",
                "Ligado + Boost corta a fila de quadros da placa."));
            // For example, Fps 60 on a 144 Hz monitor is flagged, while Fps 0 never is.
            if (c.Fps > 0 && hz >= 60 && c.Fps < hz) r.Add(new CfgIssue("FPS travado em " + c.Fps + " num monitor de " + hz + " Hz", "Você está desperdiçando a taxa do monitor."));
            // 1 is reported as borderless and any other nonzero value as windowed.
            if (c.Window != 0) r.Add(new CfgIssue(c.Window == 1 ? "Janela sem borda" : "Modo janela", "Tela cheia tem o menor input lag."));
            if (c.Effects >= 2) r.Add(new CfgIssue("Efeitos e sombras no alto", "Sombras e efeitos pesam e escondem inimigo."));
            if (!c.MultiThread && SysInfo.Threads >= 6) r.Add(new CfgIssue("Renderização multithread desligada", "Seu processador tem " + SysInfo.Threads + " threads: ligar dá mais FPS."));   // o preset liga
            if (!c.MouseAccelOff) r.Add(new CfgIssue("Aceleração do mouse no jogo", "A mira muda conforme a velocidade da mão."));
            if (c.Grass) r.Add(new CfgIssue("Grama ligada", "Mais coisa pra desenhar e pra esconder inimigo."));
            // Only flagged on tier 1 or higher; on tier 0, scaling below 100% is left alone.
            if (c.Res3D < 100 && tier >= 1) r.Add(new CfgIssue("Resolução 3D em " + c.Res3D + "%", "Sua placa aguenta 100%: imagem nítida sem perder FPS."));   // só escala se a placa não aguenta
            if (!c.Headphones3D) r.Add(new CfgIssue("Áudio 3D desligado", "Com fone, o áudio 3D mostra de que lado vem o passo e o tiro. Todo pro usa."));
            if (c.Hdr) r.Add(new CfgIssue("HDR ligado", "Pesa um pouco e muda as cores; no competitivo quase ninguém usa."));
            if (c.FrameGen) r.Add(new CfgIssue("Geração de quadros (DLSS) ligada", "O FPS do contador sobe, mas a mira responde pior: cada quadro gerado soma input lag."));
            return r;
        }

        // aplica os consertos apontados por Audit
        public static void FixIssues(FnSettings c)
        {
            // Changes the object in place and writes nothing; the caller still has to call Write
            // to apply it.
            if (c == null) return;
            int hz = Display.RefreshRate();
            bool nv = SysInfo.Gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
            int tier = SysInfo.GpuTier;
            // Only on a tier 0 GPU outside Performance Mode; a higher tier keeps DirectX 12.
            if (!c.Perf && tier == 0) c.Perf = true;
            c.VSync = false; c.MotionBlur = false; c.Grass = false;
            c.MouseAccelOff = true;
            // An absent Reflex (-1) stays absent, and non-NVIDIA cards are not touched.
            if (nv && c.Reflex >= 0) c.Reflex = 2;
            if (c.Fps > 0 && hz >= 60 && c.Fps < hz) c.Fps = hz;
            c.Window = 0;
            // High effects drop straight to 0, not to 1. For example, Effects 3 becomes 0.
            if (c.Effects >= 2) c.Effects = 0;
            // MultiThread is only turned on, never off; below 6 threads the current value is kept.
            if (SysInfo.Threads >= 6) c.MultiThread = true;
            if (c.Res3D < 100 && tier >= 1) c.Res3D = 100;   // placa fraca: mantém abaixo de 100
            c.FrameGen = false;
            c.Headphones3D = true;
            c.Hdr = false;
        }
        #endregion
    }
}
