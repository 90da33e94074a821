using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>
    /// One startup row. The Approved* fields locate the StartupApproved value holding its on/off
    /// flag. For Run entries ApprovedName is the Run value name; for folder entries it is the file
    /// name with extension.
    /// </summary>
    public class StartupEntry
    {
        public string Name, Command, Publisher, Location, ExePath, ApprovedHive, ApprovedPath, ApprovedName;
        public bool Enabled;
        public Bitmap Icon;
    }

    // Programas da inicialização do Windows + o toggle "Ativada/Desativada" do Gerenciador de
    // Tarefas (mesmos registros HKCU/HKLM \Run e StartupApproved). Use com parcimônia:
    // desativar um agente de áudio/mouse tira feature do teclado/mouse.
    public static class StartupMgr
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets "Run", "Run32" and "StartupFolder" be appended directly.
        /// </summary>
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>
        /// Each source swallows its own errors, so an unreadable key or folder adds nothing.
        /// Enabled entries come first, then entries sorted by name, ignoring case.
        /// </summary>
        public static List<StartupEntry> Load()
        {
            var list = new List<StartupEntry>();
            AddRun(list, "HKCU", Run, "HKCU", Approved + @"Run", "Usuário");
            AddRun(list, "HKLM", Run, "HKLM", Approved + @"Run", "Todos os usuários");
            // 32-bit programs register under WOW6432Node, and their flags live in Run32, not Run.
            AddRun(list, "HKLM", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM", Approved + @"Run32", "Todos os usuários");
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "HKCU", "Pasta Inicializar");
            AddFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "HKLM", "Pasta Inicializar (todos)");
            return list.OrderByDescending(e => e.Enabled).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static void AddRun(List<StartupEntry> list, string hive, string path, string apHive, string apPath, string loc)
        {
            try
            {
                using (var root = Reg.Root(hive))
                using (var k = root.OpenSubKey(path, false))
                {
                    if (k == null) return;
                    foreach (var n in k.GetValueNames())
                    {
                        // The unnamed default value and empty commands are not startup entries.
                        if (string.IsNullOrEmpty(n)) continue;
                        var cmd = (k.GetValue(n) ?? string.Empty).ToString();
                        if (cmd.Length == 0) continue;
                        var ent = new StartupEntry { Name = n, Command = cmd, Location = loc, ApprovedHive = apHive, ApprovedPath = apPath, ApprovedName = n };
                        ent.ExePath = ExeFrom(cmd);
                        Fill(ent);
                        list.Add(ent);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every file in the folder becomes an entry whose command and exe path are the file
        /// itself. Only ".exe" files get a publisher or a friendlier name.
        /// </summary>
        static void AddFolder(List<StartupEntry> list, string dir, string apHive, string loc)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir))
                {
                    var fn = Path.GetFileName(f);
                    // desktop.ini is the folder's own shell metadata, not a program.
                    if (fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var ent = new StartupEntry
                    {
                        Name = Path.GetFileNameWithoutExtension(f), Command = f, ExePath = f, Location = loc,
                        ApprovedHive = apHive, ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", ApprovedName = fn
                    };
                    Fill(ent);
                    list.Add(ent);
                }
            }
            catch { }
        }

        static void Fill(StartupEntry e)
        {
            var blob = Reg.Get(e.ApprovedHive, e.ApprovedPath, e.ApprovedName) as byte[];
            // No flag value counts as enabled. Otherwise a set low bit in byte 0 means disabled,
            // which matches SetEnabled writing 0x03 for off and 0x02 for on.
            e.Enabled = blob == null || blob.Length == 0 || (blob[0] & 1) == 0;
            try
            {
                if (!string.IsNullOrEmpty(e.ExePath) && File.Exists(e.ExePath))
                {
                    if (e.ExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        var vi = FileVersionInfo.GetVersionInfo(e.ExePath);
                        e.Publisher = string.IsNullOrWhiteSpace(vi.CompanyName) ? null : vi.CompanyName.Trim();
                        var fd = (vi.FileDescription ?? string.Empty).Trim();
                        // Only a machine-looking name is replaced, and only by a 3–40 character
                        // description, so readable names stay and long descriptions don't take
                        // over the list.
                        if (fd.Length >= 3 && fd.Length <= 40 && LooksTechnical(e.Name)) e.Name = fd;
                    }
                    using (var ic = Icon.ExtractAssociatedIcon(e.ExePath))
                        if (ic != null) e.Icon = ic.ToBitmap();
                }
            }
            catch { }
        }

        /// <summary>
        /// Braces, underscores, a "com." prefix, or 8+ hex digits after "-" or "_" at the end, e.g.
        /// "Updater-1A2B3C4D".
        /// </summary>
        static bool LooksTechnical(string n)
        {
            return n.Contains("{") || n.Contains("_") || n.StartsWith("com.", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(n, @"[-_][0-9A-Fa-f]{8,}$");
        }

        static readonly string[] KeepWords = {
            "realtek","rtkaud","rthdvcpl","nvidia","nvcontainer","nvbackend","amd","radeon","ati ","intel","igfx","igcc",
            "nahimic","dolby","dts","waves","maxxaudio","sonic studio","conexant","synaptics","elan","precision touchpad","securityhealth",
            "logitech","lghub","g hub","razer","synapse","corsair","icue","steelseries","hyperx","ngenuity","redragon","glorious",
            "wooting","armoury","aura","msi center","dragon center","mystic light","gigabyte","aorus","rgb fusion",
            "vanguard","vgtray","riot vanguard","faceit","easyanticheat","battleye","ixnero","onboard","bluetooth","wacom","xp-pen","huion" };

        /// <summary>
        /// True for listed driver, peripheral and anti-cheat words, antivirus words, commands
        /// pointing into an antivirus folder, and any ExePath under the Windows folder.
        /// </summary>
        public static bool IsEssential(StartupEntry e)
        {
            // The " | " separators stop a word from matching across two fields.
            string hay = ((e.Name ?? string.Empty) + " | " + (e.Publisher ?? string.Empty) + " | " + (e.Command ?? string.Empty)).ToLowerInvariant();
            if (KeepWords.Any(w => hay.Contains(w))) return true;
            if (SysGuard.AvWords.Any(w => hay.Contains(w))) return true;
            try
            {
                var p = ExeFrom(e.Command); // também olha o caminho real dentro do comando (rundll32 etc.)
                // Windows paths are filtered out first, so this only fires for antivirus install
                // folders or an empty path. Windows paths are handled below.
                if (p != null && !p.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase) && SysGuard.IsGuardedPath(p)) return true;
            }
            catch { }
            try
            {
                var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // An empty Windows path would be a prefix of every path.
                if (!string.IsNullOrEmpty(e.ExePath) && win.Length > 0 && e.ExePath.StartsWith(win, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Byte 0 carries the state. When disabling, bytes 4–11 hold the FILETIME of the change,
        /// and all other bytes stay zero.
        /// </summary>
        public static void SetEnabled(StartupEntry e, bool enabled)
        {
            var blob = new byte[12];
            if (enabled) blob[0] = 0x02;
            else
            {
                blob[0] = 0x03;
                var ft = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                Buffer.BlockCopy(ft, 0, blob, 4, 8);
            }
            Reg.Set(e.ApprovedHive, e.ApprovedPath, e.ApprovedName, blob, RegistryValueKind.Binary);
            // Enabled is updated only after the write, so if Reg.Set throws the entry keeps its
            // old state.
            e.Enabled = enabled;
            Log.Write("Inicialização: " + e.Name + " -> " + (enabled ? "ligado" : "desligado"));
        }

        /// <summary>
        /// Quoted command: the text inside the first pair of quotes. Unquoted: everything up to and
        /// including the first ".exe", else the first space-separated token. A relative result is
        /// resolved against the system directory if the file exists there. Example: "rundll32.exe
        /// x.dll,Run" gives the system directory plus rundll32.exe. Returns null only when
        /// something throws.
        /// </summary>
        public static string ExeFrom(string cmd)
        {
            try
            {
                cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
                string p;
                if (cmd.StartsWith("\""))
                {
                    int e = cmd.IndexOf('"', 1);
                    // With an unclosed quote, the quotes are stripped from the whole string.
                    p = e > 0 ? cmd.Substring(1, e - 1) : cmd.Trim('"');
                }
                else
                {
                    int e = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    p = e > 0 ? cmd.Substring(0, e + 4) : cmd.Split(' ')[0];
                }
                if (!Path.IsPathRooted(p))
                {
                    var sys = Path.Combine(Environment.SystemDirectory, p);
                    if (File.Exists(sys)) return sys;
                }
                return p;
            }
            catch { return null; }
        }
    }
}
