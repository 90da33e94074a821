/*
 * Finds a Valorant install and its per-account settings files, rewrites them to a chosen graphics
 * profile, and measures network latency to regional data centers. Install and client paths come
 * from Riot metadata files under ProgramData, with fixed drive folders as a fallback, and the
 * install folder is cached after the first lookup. Read takes the most recently written account's
 * GameUserSettings.ini and its RiotUserSettings.ini and fills a VlSettings. Write and
 * RestoreBackup go through every account file, keep a one-time ".ixnero-backup" copy, and refuse
 * to run while the game process exists. The latency tests share the static Regions list and the
 * Testing guard flag, and a final group of checks reads Vanguard, Secure Boot and TPM state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Ixnero {
public static class Valorant {
    // Valorant (Riot Games) -- otimizador de config, rede e jogo.
    // So mexe na config do jogo, rede e Windows (reversivel). O Vanguard (anti-cheat) fica intacto.
    public const string ExeName = "VALORANT-Win64-Shipping.exe";
    public const string ProcName = "VALORANT-Win64-Shipping";

    // ---------- localizar a instalacao ----------
    static readonly string PD = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>
    /// searched is set only after installDir is assigned, and it is volatile, so the lock-free
    /// check in InstallDir never sees a half-finished result.
    /// </summary>
    static string installDir; static volatile bool searched;
    static readonly object dirLock = new object();
    public static string InstallDir() {
        if (searched) return installDir;
        // Double-checked lock: FindInstall runs at most once per process. A null result is cached
        // as well, so an install made later is not seen until restart.
        lock (dirLock) { if (searched) return installDir; installDir = FindInstall(); searched = true; return installDir; }
    }
    static string FindInstall() {
        try {
            string manifest = Path.Combine(PD, @"Riot Games\Metadata\valorant.live\valorant.live.product_settings.yaml");
            if (File.Exists(manifest)) {
                // Captures the value after the key, with or without surrounding quotes, up to the
                // next quote or line break. For example, product_install_full_path: "C:/Riot
                // Games/VALORANT/live" gives C:/Riot Games/VALORANT/live, and the next line turns
                // it into C:\Riot Games\VALORANT\live.
                Match m = Regex.Match(File.ReadAllText(manifest), @"product_install_full_path:\s*""?([^""\r\n]+)""?");
                if (m.Success) { string p = m.Groups[1].Value.Trim().Replace('/', '\\'); if (Directory.Exists(p)) return p; }
            }
        } catch { }
        // Fallback when the manifest is missing, unreadable or points to a missing folder. Drives
        // are tried in order C to F, with all three layouts checked on one drive before the next.
        // The first folder that exists wins.
        foreach (string drv in new[] { "C", "D", "E", "F" })
            foreach (string rel in new[] { @":\Riot Games\VALORANT\live", @":\Games\Riot Games\VALORANT\live", @":\Program Files\Riot Games\VALORANT\live" })
                if (Directory.Exists(drv + rel)) return drv + rel;
        return null;
    }
    /// <summary>
    /// The install folder alone is not enough. The shipping executable must exist at its fixed
    /// relative path, otherwise null.
    /// </summary>
    public static string ExePath() { string d = InstallDir(); if (d == null) return null; string e = Path.Combine(d, @"ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"); return File.Exists(e) ? e : null; }
    /// <summary>
    /// Returns the Riot Client executable path or null. It checks rc_default before rc_live in
    /// RiotClientInstalls.json, then a fixed path on drives C to E.
    /// </summary>
    public static string RiotClient() {
        try {
            string f = Path.Combine(PD, @"Riot Games\RiotClientInstalls.json");
            if (File.Exists(f)) {
                string j = File.ReadAllText(f);
                foreach (string key in new[] { "rc_default", "rc_live" }) {
                    Match m = Regex.Match(j, "\"" + key + "\"\\s*:\\s*\"([^\"]+)\"");
                    // The JSON string holds escaped backslashes, so "C:\\Riot Games\\..." is
                    // unescaped to single backslashes and forward slashes are converted. A path is
                    // returned only if the file really exists.
                    if (m.Success) { string p = m.Groups[1].Value.Replace("\\\\", "\\").Replace('/', '\\'); if (File.Exists(p)) return p; }
                }
            }
        } catch { }
        foreach (string root in new[] { "C", "D", "E" }) { string p = root + @":\Riot Games\Riot Client\RiotClientServices.exe"; if (File.Exists(p)) return p; }
        return null;
    }
    /// <summary>
    /// Counts as installed if either the install folder was found or the per-user config folder
    /// exists, so a config left behind from an earlier install also makes this true.
    /// </summary>
    public static bool Installed { get { return InstallDir() != null || Directory.Exists(ConfigRoot); } }
    /// <summary>
    /// Every Process handle returned is disposed. Any failure during enumeration reports "not
    /// running".
    /// </summary>
    public static bool Running() { try { Process[] ps = Process.GetProcessesByName(ProcName); bool r = ps.Length > 0; foreach (var p in ps) p.Dispose(); return r; } catch { return false; } }
    /// <summary>
    /// Throws when no Riot Client is found. Otherwise it starts Valorant through a shortcut in
    /// %TEMP%, falling back to starting the client directly.
    /// </summary>
    public static void Launch() {
        string rc = RiotClient();
        if (rc == null) throw new Exception("Riot Client não encontrado. Abra o Valorant pelo atalho da Riot.");
        // Cria um atalho limpo no TEMP e usa o Explorer pra abrir.
        string link = Path.Combine(Path.GetTempPath(), "Ixnero Valorant.lnk");
        // Wraps a value as a PowerShell single-quoted literal by doubling embedded quotes, e.g.
        // C:\O'Neil becomes 'C:\O''Neil', so paths cannot break out of the script string. A null
        // value becomes ''.
        Func<string, string> q = delegate(string v) { return "'" + (v ?? string.Empty).Replace("'", "''") + "'"; };
        Shell.PowerShell(
            "$s=(New-Object -ComObject WScript.Shell).CreateShortcut(" + q(link) + "); " +
            "$s.TargetPath=" + q(rc) + "; " +
            "$s.Arguments='--launch-product=valorant --launch-patchline=live'; $s.Save()", 30000);
        // The shortcut's existence is the only success signal from the PowerShell step. If it was
        // not written, the client is started with the same launch arguments through the shell.
        if (File.Exists(link))
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + link + "\"") { UseShellExecute = false });
        else
            Process.Start(new ProcessStartInfo(rc, "--launch-product=valorant --launch-patchline=live") { UseShellExecute = true });
    }

    // ---------- config: %LocalAppData%\VALORANT\Saved\Config\<contaId>\Windows\GameUserSettings.ini ----------
    public static string ConfigRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VALORANT\Saved\Config"); } }
    /// <summary>
    /// Collects each account's Windows\GameUserSettings.ini plus one directly under Config\Windows.
    /// Any exception during the scan returns what was gathered so far.
    /// </summary>
    public static List<string> ConfigFiles() {
        var list = new List<string>();
        try {
            if (!Directory.Exists(ConfigRoot)) return list;
            foreach (string contaDir in Directory.GetDirectories(ConfigRoot)) {
                string f = Path.Combine(contaDir, @"Windows\GameUserSettings.ini");
                if (File.Exists(f)) list.Add(f);
            }
            string pub = Path.Combine(ConfigRoot, @"Windows\GameUserSettings.ini");
            // The Contains test keeps the root-level file from being listed twice.
            if (File.Exists(pub) && !list.Contains(pub)) list.Add(pub);
        } catch { }
        // a conta ativa e a que teve a config gravada por ultimo
        return list.OrderByDescending(delegate(string f) { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).ToList();
    }
    /// <summary>
    /// Scans the folders on every access. Nothing is cached.
    /// </summary>
    public static bool ConfigExists { get { return ConfigFiles().Count > 0; } }
    /// <summary>
    /// Parses with invariant culture after turning a decimal comma into a dot, then rounds to even.
    /// "2,6" gives 3, "2.5" gives 2, and null or "abc" gives def.
    /// </summary>
    static int I(string s, int def) { double d; return s != null && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)Math.Round(d) : def; }
    // RiotUserSettings.ini (em Config\<id>\) guarda a qualidade gráfica EAresIntSettingName::*Quality
    const string RS = "Settings";
    /// <summary>
    /// Keys in the Settings section of RiotUserSettings.ini. Read uses only the material key, and
    /// WriteRiot writes all four to the same value.
    /// </summary>
    const string KMat = @"EAresIntSettingName::MaterialQuality", KTex = @"EAresIntSettingName::TextureQuality",
                 KDet = @"EAresIntSettingName::DetailQuality", KUi = @"EAresIntSettingName::UIQuality";
    /// <summary>
    /// Looks for RiotUserSettings.ini first beside the given GameUserSettings.ini, then one folder
    /// up in the account folder. Returns null if neither exists.
    /// </summary>
    public static string RiotFileFor(string gus) {
        try {
            string contaDir = Path.GetDirectoryName(gus);        // Config\<id>\Windows
            string parent = Path.GetDirectoryName(contaDir);     // Config\<id>
            foreach (string c in new[] { Path.Combine(contaDir, "RiotUserSettings.ini"), Path.Combine(parent, "RiotUserSettings.ini") })
                if (File.Exists(c)) return c;
        } catch { }
        return null;
    }
    /// <summary>
    /// Only files[0], the most recently written account, is read, while Accounts records how many
    /// were found. With no files the defaults come back with Accounts = 0.
    /// </summary>
    public static VlSettings Read() {
        var s = new VlSettings();
        var files = ConfigFiles();
        s.Accounts = files.Count;
        if (files.Count == 0) return s;
        try {
            var ini = IniFile.Load(files[0]);
            const string GS = "/Script/ShooterGame.ShooterGameUserSettings", SG = "ScalabilityGroups";
            // qualidade: RiotUserSettings (EAres) é mais preciso; fallback sg.*
            s.Quality = I(ini.Get(SG, "sg.ShadingQuality") ?? ini.Get(SG, "sg.TextureQuality"), 0);
            s.ResX = I(ini.Get(GS, "ResolutionSizeX"), 0); s.ResY = I(ini.Get(GS, "ResolutionSizeY"), 0);
            // The last confirmed mode wins over FullscreenMode. Audit treats 0 as fullscreen and 1
            // as borderless.
            s.Window = I(ini.Get(GS, "LastConfirmedFullscreenMode") ?? ini.Get(GS, "FullscreenMode"), 0);
            // Letterbox is on unless the value is literally "False", so a missing key counts as
            // on. VSync is the opposite: it counts as on only when the value is "True".
            s.Letterbox = !"False".Equals(ini.Get(GS, "bShouldLetterbox"), StringComparison.OrdinalIgnoreCase);
            s.VSync = "True".Equals(ini.Get(GS, "bUseVSync"), StringComparison.OrdinalIgnoreCase);
            string rf = RiotFileFor(files[0]);
            if (rf != null) {
                s.RiotFile = true;
                var riot = IniFile.Load(rf);
                string m = riot.Get(RS, KMat);
                if (m != null) s.Quality = I(m, s.Quality);
                // Extras is true only when bloom is exactly "0" and distortion is disabled. A
                // missing key in either case makes it false.
                s.Extras = "0".Equals(riot.Get(RS, "EAresIntSettingName::BloomQuality")) &&
                    "True".Equals(riot.Get(RS, "EAresBoolSettingName::DisableDistortion"), StringComparison.OrdinalIgnoreCase);
            }
        } catch (Exception ex) { Log.Write("Valorant read: " + ex.Message); }
        return s;
    }
    // READ-ONLY: o Valorant sobrescreve o GameUserSettings.ini ao fechar, entao a
    // config fica protegida entre sessoes. Entra e sai de jogo sem perder nada.
    public static bool ReadOnly {
        // True only when at least one config exists and every one carries the read-only attribute.
        // An attribute read error reports false.
        get { var fs = ConfigFiles(); try { return fs.Count > 0 && fs.All(delegate(string x) { return (File.GetAttributes(x) & FileAttributes.ReadOnly) != 0; }); } catch { return false; } }
        // Applies or clears the attribute on every account file, leaving other attributes as they
        // were. It does not touch RiotUserSettings.ini.
        set { foreach (string f in ConfigFiles()) { FileAttributes a = File.GetAttributes(f); File.SetAttributes(f, value ? a | FileAttributes.ReadOnly : a & ~FileAttributes.ReadOnly); } }
    }
    /// <summary>
    /// True when any one account has a backup. It does not require all of them to have one.
    /// </summary>
    public static bool HasBackup { get { return ConfigFiles().Any(delegate(string f) { return File.Exists(f + ".ixnero-backup"); }); } }
    /// <summary>
    /// Returns how many GameUserSettings.ini files were saved. A file whose write throws is logged
    /// and skipped, while the others are still processed.
    /// </summary>
    public static int Write(VlSettings s) {
        var files = ConfigFiles();
        if (files.Count == 0) throw new Exception("Abra o Valorant uma vez e feche, pra ele criar a configuração.");
        // Refused while the game runs, because the game overwrites the file when it closes.
        if (Running()) throw new Exception("Feche o Valorant antes de salvar (ele sobrescreve a config ao fechar).");
        const string GS = "/Script/ShooterGame.ShooterGameUserSettings", SG = "ScalabilityGroups";
        var inv = CultureInfo.InvariantCulture;
        int done = 0;
        foreach (string f in files) {
            try {
                // The backup is made only if none exists, so it keeps the state from before the
                // first Write and later writes never replace it.
                if (!File.Exists(f + ".ixnero-backup")) File.Copy(f, f + ".ixnero-backup", false);
                FileAttributes attr = File.GetAttributes(f);
                bool ro = (attr & FileAttributes.ReadOnly) != 0;
                // A read-only file is unlocked for the save and locked again at the end. If the
                // save throws, the lock is not put back.
                if (ro) File.SetAttributes(f, attr & ~FileAttributes.ReadOnly);       // se estava travado, libera, grava, retrava
                var ini = IniFile.Load(f);
                // The scalability groups are clamped to 0..3, e.g. Quality 5 gives "3" and -1
                // gives "0". All eight groups get the same level.
                string q = Math.Max(0, Math.Min(3, s.Quality)).ToString(inv);
                foreach (string k in new[] { "sg.ViewDistanceQuality", "sg.AntiAliasingQuality", "sg.ShadowQuality",
                                             "sg.PostProcessQuality", "sg.TextureQuality", "sg.EffectsQuality", "sg.FoliageQuality", "sg.ShadingQuality" })
                    ini.Set(SG, k, q);
                ini.Set(SG, "sg.ResolutionQuality", "100.000000");
                ini.Set(GS, "bUseVSync", s.VSync ? "True" : "False");
                ini.Set(GS, "bUseDynamicResolution", "False");          // resolucao fixa = menos jitter
                ini.Set(GS, "FullscreenMode", s.Window.ToString(inv));
                ini.Set(GS, "LastConfirmedFullscreenMode", s.Window.ToString(inv));
                ini.Set(GS, "PreferredFullscreenMode", s.Window.ToString(inv));
                ini.Set(GS, "bShouldLetterbox", s.Letterbox ? "True" : "False");
                ini.Set(GS, "bLastConfirmedShouldLetterbox", s.Letterbox ? "True" : "False");
                // The resolution is written only when it is at least 800x600. A VlSettings with
                // 0x0, such as one from a failed Read, leaves the existing resolution alone.
                if (s.ResX >= 800 && s.ResY >= 600) {
                    foreach (string p in new[] { "ResolutionSize", "LastUserConfirmedResolutionSize" }) {
                        ini.Set(GS, p + "X", s.ResX.ToString(inv)); ini.Set(GS, p + "Y", s.ResY.ToString(inv));
                    }
                    ini.Set(GS, "bShouldLetUserSetResolution", "True");
                }
                ini.Save();
                if (ro) File.SetAttributes(f, File.GetAttributes(f) | FileAttributes.ReadOnly);
                // The Riot file is handled after the main file is saved. WriteRiot logs its own
                // errors, so a failure there still counts this account as done.
                WriteRiot(RiotFileFor(f), s);
                done++;
            } catch (Exception ex) { Log.Write("Valorant write " + f + ": " + ex.Message); }
        }
        Log.Write("Valorant config salva em " + done + " conta(s) (qualidade " + s.Quality + ")");
        return done;
    }
    // aponta o que na config custa FPS ou input lag
    public static List<CfgIssue> Audit(VlSettings v) {
        var issues = new List<CfgIssue>();
        if (v == null || v.Accounts == 0) return issues;
        if (v.Quality >= 1) issues.Add(new CfgIssue("Qualidade gráfica " + (v.Quality == 1 ? "Média" : "Alta"), "Baixa dá mais FPS e deixa o visual mais limpo pra ver inimigo."));
        if (v.VSync) issues.Add(new CfgIssue("VSync ligado", "Adiciona input lag. Use o Reflex e o limite de FPS no lugar."));
        if (v.Window != 0) issues.Add(new CfgIssue(v.Window == 1 ? "Janela sem borda" : "Modo janela", "Tela cheia tem o menor input lag."));
        // Bloom and distortion are flagged only if the Riot file exists, because without it Extras
        // is always false in Read.
        if (v.RiotFile && !v.Extras) issues.Add(new CfgIssue("Bloom e distorção ligados", "Efeitos que embaçam a tela em tiro e habilidade."));
        return issues;
    }
    /// <summary>
    /// Does nothing for a null path. Otherwise it keeps the same one-time backup and read-only
    /// handling as Write.
    /// </summary>
    static void WriteRiot(string rf, VlSettings s) {
        if (rf == null) return;
        try {
            if (!File.Exists(rf + ".ixnero-backup")) File.Copy(rf, rf + ".ixnero-backup", false);
            FileAttributes attr = File.GetAttributes(rf);
            bool ro = (attr & FileAttributes.ReadOnly) != 0;
            if (ro) File.SetAttributes(rf, attr & ~FileAttributes.ReadOnly);
            var ini = IniFile.Load(rf);
            // The Riot quality settings are clamped to 0..2, so the Quality 3 that Write stores as
            // "3" in the scalability groups becomes "2" here.
            string q = Math.Max(0, Math.Min(2, s.Quality)).ToString(CultureInfo.InvariantCulture);   // enum: 0,1,2
            foreach (string k in new[] { KMat, KTex, KDet, KUi }) ini.Set(RS, k, q);
            // Extras only ever sets these values. With Extras false, the effect settings already
            // in the file are kept, not reverted.
            if (s.Extras) {
                ini.Set(RS, "EAresIntSettingName::BloomQuality", "0");
                ini.Set(RS, "EAresBoolSettingName::DisableDistortion", "True");
                ini.Set(RS, "EAresBoolSettingName::VignetteEnabled", "False");
                // Reflex is set only when the GPU description contains "NVIDIA", in any letter
                // case.
                if (SysInfo.Gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) ini.Set(RS, "EAresIntSettingName::NvidiaReflexLowLatencySetting", "2");
                // Frame rate is capped at 120 in menus and 30 in the background.
                ini.Set(RS, "EAresBoolSettingName::LimitFramerateInMenu", "True");  ini.Set(RS, "EAresFloatSettingName::MaxFramerateInMenu", "120.000000");
                ini.Set(RS, "EAresBoolSettingName::LimitFramerateInBackground", "True"); ini.Set(RS, "EAresFloatSettingName::MaxFramerateInBackground", "30.000000");
            }
            ini.Save();
            if (ro) File.SetAttributes(rf, File.GetAttributes(rf) | FileAttributes.ReadOnly);
        } catch (Exception ex) { Log.Write("Valorant RiotUserSettings: " + ex.Message); }
    }
    // perfil competitivo: qualidade baixa, tela cheia, sem VSync, sem bloom/distorção
    public static VlSettings Competitive(VlSettings cur) {
        // Fixed competitive values. Resolution, letterbox and account count are carried over from
        // cur, so Write keeps the user's own resolution.
        var s = new VlSettings { Quality = 0, Window = 0, VSync = false, Letterbox = true, Extras = true };
        if (cur != null) { s.ResX = cur.ResX; s.ResY = cur.ResY; s.Letterbox = cur.Letterbox; s.Accounts = cur.Accounts; }
        return s;
    }
    /// <summary>
    /// Copies each backup back over its file, clearing read-only first so the overwrite is allowed.
    /// The count includes only restored GameUserSettings.ini files, not Riot files.
    /// </summary>
    public static int RestoreBackup() {
        if (Running()) throw new Exception("Feche o Valorant antes de restaurar.");
        int done = 0;
        foreach (var f in ConfigFiles()) {
            foreach (string tgt in new[] { f, RiotFileFor(f) }) {
                if (tgt == null) continue;
                string b = tgt + ".ixnero-backup";
                if (!File.Exists(b)) continue;
                // A failure on one file is ignored silently, so a partial restore still returns
                // the count of the files that worked.
                try { File.SetAttributes(tgt, File.GetAttributes(tgt) & ~FileAttributes.ReadOnly); File.Copy(b, tgt, true); if (tgt == f) done++; } catch { }
            }
        }
        // Throws when no GameUserSettings.ini backup was restored, even if some Riot file was.
        if (done == 0) throw new Exception("Não existe backup da config.");
        return done;
    }

    // ====================================================================
    //  OTIMIZACOES (catalogo comum de GameOpt, tweaks especificos do Valorant)
    // ====================================================================
    const string SvcKey = @"SYSTEM\CurrentControlSet\Services\";
    static List<Tweak> tweaks; static readonly object tweaksLock = new object();
    public static List<Tweak> Tweaks {
        // The list is built lazily, once, under a lock. ExePath and InstallDir are therefore
        // resolved at first access, and the list is not rebuilt afterwards.
        get { if (tweaks != null) return tweaks; lock (tweaksLock) { if (tweaks == null) tweaks = BuildTweaks(); return tweaks; } }
    }
    static List<Tweak> BuildTweaks() {
        string exe = ExePath();
        // The shared catalog from GameOpt is the base, and Valorant-specific entries are added to
        // it.
        var all = GameOpt.BuildFor("vl", ExeName, exe, true);
        // prioridade de disco alta pro processo do jogo (IoPriority 3 = alto, so via IFEO)
        const string ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + ExeName + @"\PerfOptions";
        var io = new Tweak { Id = "vl_io", Cat = "game", Level = 0, Risk = 1, Name = "Prioridade alta de disco (E/S)",
            Desc = "O Valorant passa na frente na fila do SSD/HD: troca de mapa e agentes carregam mais rápido." };
        // IoPriority 3 is written under the executable's PerfOptions key in Image File Execution
        // Options.
        io.Ops.Add(new RegOp("HKLM", ifeo, "IoPriority", 3, RegistryValueKind.DWord, null));
        // Inserted at position 1 so it appears near the top of the shared list.
        all.Insert(1, io);
        // o cliente/lancador VALORANT.exe tambem na GPU dedicada (so se ele existir)
        var gpuClient = new Tweak { Id = "vl_gpu_client", Cat = "game", Level = 0, Risk = 1, Name = "Cliente do Valorant na GPU dedicada",
            Desc = "O VALORANT.exe (que abre o jogo) também usa a placa de vídeo dedicada." };
        string client = InstallDir() != null ? Path.Combine(InstallDir(), "VALORANT.exe") : null;
        // The registry operation is added only when VALORANT.exe exists. The tweak is still added
        // to the list without it.
        if (client != null && File.Exists(client))
            gpuClient.Ops.Add(new RegOp("HKCU", @"Software\Microsoft\DirectX\UserGpuPreferences", client, "GpuPreference=2;", RegistryValueKind.String, null));
        all.Add(gpuClient);
        var noThrottle = new Tweak { Id = "vl_nothrottle", Cat = "game", Level = 0, Risk = 1, Name = "Valorant sem economia de energia",
            Desc = "Tira o Valorant do 'Power Throttling' (modo eco do Windows). Útil em notebook e quando dá Alt+Tab." };
        // Power throttling is turned off with powercfg for the exact executable path, and "reset"
        // undoes it. State is read through Fortnite.ThrottleState. Without an executable path the
        // tweak has no operation.
        if (!string.IsNullOrEmpty(exe)) noThrottle.Ops.Add(new FuncOp(
            delegate { return Fortnite.ThrottleState(exe); },
            delegate { Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling disable /path \"" + exe + "\"", 15000, false, null); },
            delegate { Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling reset /path \"" + exe + "\"", 15000, false, null); }));
        all.Add(noThrottle);
        // os nomes do catalogo comum passam a dizer Valorant
        foreach (var t in all) {
            // vl_qos gets a fixed name, and every other name has "o jogo" replaced. Refresh runs
            // after renaming, for every tweak.
            t.Name = t.Id == "vl_qos" ? "Prioridade de rede pro Valorant (QoS)" : t.Name.Replace("o jogo", "o Valorant");
            t.Refresh();
        }
        return all;
    }

    static string SafeDir(string dir) {
        if (string.IsNullOrEmpty(dir)) return null;
        try {
            string full = Path.GetFullPath(dir).TrimEnd('\\');
            if (full.Length <= 3) return null;
            foreach (var sf in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop })
                if (full.Equals(Environment.GetFolderPath(sf).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
            return full;
        } catch { return null; }
    }
    // ---------- servidor ----------
    // o ping ate cada data center e o q importa -- medir e mostrar.
    public static volatile int QualityProgress = -1;  // -1 = parado, senao 0..100
    /// <summary>
    /// 0 or 1, and changed only through Interlocked in TestRegions, so only one region test runs at
    /// a time.
    /// </summary>
    static volatile int testing;
    public static bool Testing { get { return testing != 0; } }
    static IPAddress Resolve(string host) {
        // Returns the first IPv4 address, or null if lookup fails or only IPv6 exists, because
        // ConnectMs opens only IPv4 sockets.
        try { return Dns.GetHostAddresses(host).FirstOrDefault(delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; }); }
        catch { return null; }
    }
    /// <summary>
    /// Times a TCP connect to measure round trip. Returns -1 on timeout or error, and otherwise at
    /// least 1 ms, so callers can treat any positive value as a success.
    /// </summary>
    static int ConnectMs(IPAddress ip, int port, int timeout) {
        try {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                // A zero linger timeout makes the close at disposal drop the connection at once
                // instead of waiting.
                s.NoDelay = true; s.LingerState = new LingerOption(true, 0);
                var sw = Stopwatch.StartNew();
                IAsyncResult ar = s.BeginConnect(ip, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeout)) return -1;
                s.EndConnect(ar);
                sw.Stop();
                return (int)Math.Max(1, Math.Round(sw.Elapsed.TotalMilliseconds));
            }
        } catch { return -1; }
    }
    /// <summary>
    /// Best of several tries, with 1500 ms each. Results of 42, -1 and 38 give 38. If all fail, or
    /// the host does not resolve, the result is -1.
    /// </summary>
    public static int TcpRtt(string host, int port = 443, int tries = 3) {
        IPAddress ip = Resolve(host);
        if (ip == null) return -1;
        int best = -1;
        for (int i = 0; i < tries; i++) {
            int ms = ConnectMs(ip, port, 1500);
            if (ms > 0 && (best < 0 || ms < best)) best = ms;
        }
        return best;
    }
    /// <summary>
    /// A shared, mutable list. TestRegions writes each entry's Ms, BestHost and Testing flag, and
    /// Best and Quality read them.
    /// </summary>
    public static readonly List<FnRegion> Regions = new List<FnRegion> {
        // data centers AWS (DynamoDB) de cada regiao
        new FnRegion { Id="br",   Name="Brasil",     City="São Paulo",            Hosts=new[]{"dynamodb.sa-east-1.amazonaws.com"} },
        new FnRegion { Id="naw",  Name="NA-Oeste",   City="Oregon / Califórnia",  Hosts=new[]{"dynamodb.us-west-2.amazonaws.com","dynamodb.us-west-1.amazonaws.com"} },
        new FnRegion { Id="nac",  Name="NA-Central", City="Ohio",                 Hosts=new[]{"dynamodb.us-east-2.amazonaws.com"} },
        new FnRegion { Id="nae",  Name="NA-Leste",   City="Virgínia",             Hosts=new[]{"dynamodb.us-east-1.amazonaws.com"} },
        new FnRegion { Id="eu",   Name="Europa",     City="Frankfurt / Paris / Londres", Hosts=new[]{"dynamodb.eu-central-1.amazonaws.com","dynamodb.eu-west-3.amazonaws.com","dynamodb.eu-west-2.amazonaws.com"} },
        new FnRegion { Id="asia", Name="Ásia",       City="Tóquio / Singapura",   Hosts=new[]{"dynamodb.ap-northeast-1.amazonaws.com","dynamodb.ap-southeast-1.amazonaws.com"} },
        new FnRegion { Id="oce",  Name="Oceania",    City="Sydney",               Hosts=new[]{"dynamodb.ap-southeast-2.amazonaws.com"} },
    };
    /// <summary>
    /// Holds the most recent Quality result. It is replaced on each call.
    /// </summary>
    public static ConnQuality Last;
    // jitter/perda: conexoes TCP rapidas espacadas
    public static ConnQuality Quality(FnRegion region, int count = 30) {
        // Uses the host that won the last TestRegions run, or the region's first host if none has
        // been measured.
        string host = region.BestHost ?? region.Hosts[0];
        var rtts = new List<int>();
        QualityProgress = 0;
        try {
            IPAddress ip = Resolve(host);
            for (int i=0;i<count;i++){
                // With DNS failure every sample is -1, so all count as lost. Each connect waits at
                // most 1200 ms, with 90 ms between attempts.
                int ms = ip==null ? -1 : ConnectMs(ip,443,1200);
                if (ms>0) rtts.Add(ms);
                // Integer percent. With count 30, the fifteenth sample (i = 14) gives 15*100/30 =
                // 50.
                QualityProgress = (i+1)*100/count;
                Thread.Sleep(90);
            }
        } finally { QualityProgress = -1; }
        // Lost is attempts minus successful samples. FnNet.Judge is then given the successful
        // round-trip times.
        var q = new ConnQuality { Region=region.Name, Host=host, Sent=count, Lost=count - rtts.Count };
        FnNet.Judge(q, rtts);
        if (q.Level == 3) q.Tip = "Conexão de competitivo. A Riot escolhe o servidor sozinha; com esse ping você joga liso.";
        else if (q.Verdict == "Alta") q.Tip = "Ping alto é distância ou rota da operadora até o data center. Use cabo e veja a rota na aba Rede.";
        else if (q.Verdict == "Sem resposta") q.Tip = "O data center não respondeu. Confira a internet ou se algum firewall bloqueia conexões.";
        Last = q;
        Log.Write("Conexão Valorant " + region.Id + ": " + q.Avg + " ms, jitter " + q.Jitter + ", perda " + q.LossPct.ToString("0.#") + "%");
        return q;
    }
    // Pod que a Riot designou pra esse PC (das prefs locais do jogo).
    public static string LastPodRegion() {
        try {
            foreach (var f in ConfigFiles()) {
                string rf = RiotFileFor(f);
                if (rf == null) continue;
                string pods = IniFile.Load(rf).Get("Settings", "EAresStringSettingName::PreferredGamePods") ?? "";
                if (pods.Length == 0) continue;
                // Lowercases the pod list and takes the first "rclusterprod-" code. Letters and
                // one digit are joined, so "...rclusterprod-apse2..." gives "apse" + "2" =
                // "apse2", which maps to "oce".
                Match m = Regex.Match(pods.ToLowerInvariant(), @"rclusterprod-([a-z]+)(\d)");
                if (!m.Success) continue;
                // A code that is not listed falls through, and the next account file is tried.
                // Null comes back if no file gives a known code.
                switch (m.Groups[1].Value + m.Groups[2].Value) {
                    case "sae1": return "br";
                    case "usw1": case "usw2": return "naw";
                    case "use2": return "nac";
                    case "use1": return "nae";
                    case "euc1": case "euw1": case "euw2": case "euw3": case "eun1": return "eu";
                    case "apse2": return "oce";
                    case "apne1": case "apne2": case "apne3": case "apse1": case "aps1": return "asia";
                }
            }
        } catch { }
        return null;
    }
    /// <summary>
    /// The lowest positive ping. Regions with failed (-1) or unmeasured (0) results are skipped,
    /// and null comes back when none were measured.
    /// </summary>
    public static FnRegion Best { get { return Regions.Where(delegate(FnRegion r) { return r.Ms > 0; }).OrderBy(delegate(FnRegion r) { return r.Ms; }).FirstOrDefault(); } }
    public static void TestRegions(Action onUpdate) {
        // A second caller while a test is running returns at once, without running the callback.
        if (Interlocked.CompareExchange(ref testing, 1, 0) != 0) return;
        try {
            foreach (var r in Regions) { r.Testing = true; r.Ms = 0; }
            // onUpdate runs here, and again from thread-pool work items that may run at the same
            // time, and once more at the end.
            if (onUpdate != null) onUpdate();
            int pending = Regions.Count;
            var done = new ManualResetEvent(false);
            foreach (var region in Regions) {
                var r = region;
                // Each region is measured on a thread-pool item, taking the fastest of its hosts.
                // Ms is -1 when every host fails.
                ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        int best = -1; string bestHost = null;
                        foreach (string h in r.Hosts) {
                            int ms = TcpRtt(h, 443, 3);
                            if (ms > 0 && (best < 0 || ms < best)) { best = ms; bestHost = h; }
                        }
                        r.Ms = best; r.BestHost = bestHost ?? r.Hosts[0];
                    } catch { r.Ms = -1; }
                    r.Testing = false;
                    try { if (onUpdate != null) onUpdate(); } catch { }
                    // The last item to finish signals the event, and the counter is only changed
                    // through Interlocked.
                    if (Interlocked.Decrement(ref pending) == 0) done.Set();
                });
            }
            // Waits at most 25 seconds. Items still running afterwards keep writing their results
            // into Regions later, while the finally block has already cleared Testing and the
            // guard.
            done.WaitOne(25000);
            Log.Write("Ping Valorant: " + string.Join(", ", Regions.Select(delegate(FnRegion r) { return r.Id + "=" + r.Ms; })));
        } finally { foreach (var r in Regions) r.Testing = false; Interlocked.Exchange(ref testing, 0); }
        if (onUpdate != null) onUpdate();
    }
    // ---------- Vanguard (anti-cheat) -- a parte que mais derruba quem entende pouco ----------
    public class VgCheck { public string Title; public string Detail; public bool Ok; public Action Fix; public string FixText; }
    /// <summary>
    /// Builds the Vanguard status list. If neither service key exists, it returns only the "not
    /// installed" entry.
    /// </summary>
    public static List<VgCheck> VanguardChecks() {
        var outp = new List<VgCheck>();
        bool hasVgc = Reg.KeyExists("HKLM", SvcKey + "vgc");
        bool hasVgk = Reg.KeyExists("HKLM", SvcKey + "vgk");
        if (!hasVgc && !hasVgk) {
            // Ok is true when the game itself is not installed, so a missing Vanguard is flagged
            // only when Valorant is present.
            outp.Add(new VgCheck { Title = "Vanguard não instalado", Detail = "Abra o Valorant pelo Riot Client: ele instala o Vanguard e pede pra reiniciar.", Ok = !Installed }); return outp;
        }
        // When Start is missing, vgc is treated as manual (3) and vgk as system (1). Only the
        // value 4 is reported as disabled.
        int svcStart = Reg.GetInt("HKLM", SvcKey + "vgc", "Start", 3);   // 2 auto, 3 manual, 4 desativado
        int krnStart = Reg.GetInt("HKLM", SvcKey + "vgk", "Start", 1);   // vgk precisa de 1/2
        // The fix sets Start back to manual (3).
        if (svcStart == 4)
            outp.Add(new VgCheck { Title = "Serviço do Vanguard (vgc) desativado", FixText = "Religar", Fix = delegate { Reg.Set("HKLM", SvcKey + "vgc", "Start", 3, RegistryValueKind.DWord); Log.Write("Vanguard: vgc religado (manual)"); },
                Detail = "Algum otimizador desligou. Dá erro VAN -81 / VAN 0 / VAN 1 ao abrir o jogo." });
        else outp.Add(new VgCheck { Title = "Serviço do Vanguard (vgc)", Detail = svcStart == 2 ? "Automático" : "Manual (o jogo liga quando abre)", Ok = true });
        // The fix sets the driver's Start back to 1.
        if (krnStart == 4)
            outp.Add(new VgCheck { Title = "Driver do Vanguard (vgk) desativado", FixText = "Religar", Fix = delegate { Reg.Set("HKLM", SvcKey + "vgk", "Start", 1, RegistryValueKind.DWord); Log.Write("Vanguard: vgk religado (sistema)"); },
                Detail = "Sem ele o Valorant não abre. Religar pede reiniciar o PC." });
        else outp.Add(new VgCheck { Title = "Driver do Vanguard (vgk)", Detail = "Carrega junto com o Windows", Ok = true });
        // Secure Boot -- exigencia dura no Windows 11
        if (SysInfo.Win11) {
            // Checked only on Windows 11. Secure Boot counts as on only when the value is a
            // DWORD-sized int equal to 1.
            object sb = Reg.Get("HKLM", @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            bool sbOn = sb is int && (int)sb == 1;
            outp.Add(sbOn ? new VgCheck { Title = "Secure Boot", Ok = true, Detail = "Ligado" }
                          : new VgCheck { Title = "Secure Boot desligado (VAN 9003)", Detail = "No Windows 11 o Vanguard exige. Ligue na BIOS (modo UEFI). Se usa BitLocker, anote a chave antes." });
            // TpmState returns null when the TPM is fine. Otherwise it returns the text to show.
            string tpm = TpmState();
            outp.Add(tpm == null ? new VgCheck { Title = "TPM 2.0", Ok = true, Detail = "Ativo" }
                                 : new VgCheck { Title = "TPM 2.0 (VAN 9001)", Detail = tpm });
        }
        // Core Isolation / Integridade da memoria
        bool hvci = Insights.HvciOn();
        // Always marked Ok. Only the detail text changes with HVCI state.
        outp.Add(new VgCheck { Title = "Integridade da memória (VBS)", Ok = true, Detail = hvci ? "Ligada: custa um pouco de FPS. Só desligue se o Vanguard não pedir (VAN 9005)." : "Desligada: mais FPS. Se o Vanguard pedir (VAN 9005), ligue de novo." });
        // modo de teste do Windows bloqueia o anti-cheat
        string cmd = (Reg.GetStr("HKLM", @"SYSTEM\CurrentControlSet\Control", "SystemStartOptions") ?? "").ToUpperInvariant();
        // Flagged when the boot options contain either test-signing marker, compared
        // case-insensitively after uppercasing.
        if (cmd.Contains("TESTSIGNING") || cmd.Contains("DISABLE_INTEGRITY_CHECKS"))
            outp.Add(new VgCheck { Title = "Windows em modo de teste (VAN 128)", Detail = "Drivers sem assinatura liberados: o Vanguard bloqueia. Peça ajuda no suporte pra desligar com segurança." });
        return outp;
    }
    /// <summary>
    /// Queries WMI for the TPM, and only the first instance returned is checked. The spec version
    /// must start with "2", and the initial-enabled flag must be true.
    /// </summary>
    static string TpmState() {
        try {
            var sc = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm");
            using (var s = new ManagementObjectSearcher(sc, new ObjectQuery("SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm"))) {
                foreach (ManagementObject o in s.Get()) {
                    string spec = (o["SpecVersion"] ?? "").ToString();
                    bool en = o["IsEnabled_InitialValue"] is bool && (bool)o["IsEnabled_InitialValue"];
                    if (!spec.StartsWith("2")) return "O TPM deste PC não é 2.0. O Valorant no Windows 11 precisa de TPM 2.0.";
                    if (!en) return "Desligado. Ative na BIOS (Intel: PTT · AMD: fTPM).";
                    return null;
                }
            }
            // Reached when the query returns no instance. A WMI exception gives a separate "could
            // not check" message instead.
            return "Não encontrado. Ative na BIOS (Intel: PTT · AMD: fTPM).";
        } catch { return "Não deu pra conferir. Veja na BIOS se está ativo (Intel: PTT · AMD: fTPM)."; }
    }
    // Destrava o Riot Client: fecha so os processos do jogo e da Riot.
    public static int KillRiot() {
        // Counts processes actually killed across all the listed names. Access and exit errors for
        // single processes are skipped.
        int n = 0;
        foreach (string name in new[] { ProcName, "VALORANT", "RiotClientUx", "RiotClientUxRender", "RiotClientServices", "RiotClientCrashHandler", "Riot Client" }) {
            try { foreach (var p in Process.GetProcessesByName(name)) { try { p.Kill(); n++; } catch { } p.Dispose(); } } catch { }
        }
        Log.Write("Riot Client destravado: " + n + " processos");
        return n;
    }
    /// <summary>
    /// Only builds the path. It does not check that the folder exists.
    /// </summary>
    public static string LogsDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VALORANT\Saved"); } }
}
}
