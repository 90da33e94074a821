/*
 * Decides whether a process or path must be left alone: anything under the Windows folder, any
 * path that can't be read, and anything under an antivirus install folder reported by WMI
 * SecurityCenter2. LoadAv refreshes the antivirus folders and words under lock L at most every 10
 * minutes, and IsGuardedPath and AvWords call it before reading them. IsGuardedCached memoizes
 * IsGuarded per process, which resolves the executable path through PathOf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ixnero
{
    // Proteção da ferramenta: caminhos do Windows e dos antivírus instalados são tratados como
    // protegidos, para que nada ligado a eles seja alterado ou encerrado.
    public static class SysGuard
    {
        static readonly object L = new object();
        static List<string> avDirs;             // pastas de instalação do(s) antivírus
        static List<string> avWords;            // palavras do antivírus (nome, pasta)
        static DateTime avAt = DateTime.MinValue;
        static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

        // Consulta o SecurityCenter2: cache de 10 min.
        static void LoadAv()
        {
            lock (L)
            {
                // Reloads only on first use or once the last load is 10 or more minutes old.
                if (avDirs != null && (DateTime.UtcNow - avAt).TotalMinutes < 10) return;
                var dirs = new List<string>();
                var words = new List<string>();
                try
                {
                    using (var s = new System.Management.ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, pathToSignedProductExe FROM AntiVirusProduct"))
                    using (var col = s.Get())
                        foreach (System.Management.ManagementObject mo in col)
                        {
                            using (mo)
                            {
                                var disp = Convert.ToString(mo["displayName"]);
                                var path = Environment.ExpandEnvironmentVariables(Convert.ToString(mo["pathToSignedProductExe"]) ?? string.Empty);
                                if (!string.IsNullOrWhiteSpace(disp)) words.Add(disp.Trim().ToLowerInvariant());
                                try
                                {
                                    var d = Path.GetDirectoryName(path);
                                    // Skips drive roots such as "C:\" (length 3) and folders
                                    // inside Windows, which are already guarded; the trailing
                                    // backslash keeps "C:\AV\" from matching "C:\AVX\...".
                                    if (!string.IsNullOrEmpty(d) && d.Length > 3 && !d.StartsWith(Win, StringComparison.OrdinalIgnoreCase))
                                        dirs.Add(d.TrimEnd('\\') + "\\");
                                    var nm = Path.GetFileNameWithoutExtension(path);
                                    // Executable names shorter than 3 characters are dropped as
                                    // too short to be useful words.
                                    if (!string.IsNullOrEmpty(nm) && nm.Length >= 3) words.Add(nm.ToLowerInvariant());
                                }
                                catch { }
                            }
                        }
                }
                catch { }
                // Stamped even when the query failed, so the lists are never null after the first
                // call and a failure is not retried for 10 minutes.
                avDirs = dirs; avWords = words; avAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns a copy, so callers never touch the shared list.
        /// </summary>
        public static List<string> AvWords { get { LoadAv(); lock (L) return avWords.ToList(); } }

        public static bool IsGuardedPath(string path)
        {
            // PathOf returns null when the module path can't be read, so such processes count as
            // guarded.
            if (string.IsNullOrEmpty(path)) return true; // sem caminho legível (proteção do sistema): fica
            if (path.StartsWith(Win, StringComparison.OrdinalIgnoreCase)) return true; // caminho do Windows
            LoadAv();
            lock (L) return avDirs.Any(d => path.StartsWith(d, StringComparison.OrdinalIgnoreCase));
        }

        public static string PathOf(Process p) { try { return p.MainModule.FileName; } catch { return null; } }
        public static bool IsGuarded(Process p) { return IsGuardedPath(PathOf(p)); }

        // Mesmo resultado, mas por nome+PID: caso várias vezes, evita reconsultar se é da segurança.
        static readonly Dictionary<string, bool> seen = new Dictionary<string, bool>();
        public static bool IsGuardedCached(Process p)
        {
            var key = p.Id + "|" + p.ProcessName;
            lock (seen)
            {
                bool v;
                if (seen.TryGetValue(key, out v)) return v;
                // The memo is emptied wholesale past 4000 entries to bound its size.
                if (seen.Count > 4000) seen.Clear();
                v = IsGuarded(p);
                seen[key] = v;
                return v;
            }
        }
    }
}
