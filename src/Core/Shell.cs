using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ixnero
{
    public class ShellResult
    {
        public bool Ok;          // saiu com código 0
        public string Output = string.Empty;   // stdout + stderr
        public int Code = -1;
    }

    /// <summary>Roda as ferramentas do Windows (bcdedit, schtasks, powercfg...) sem janela e devolve a saída.</summary>
    public static class Shell
    {
        // workDir: todos os chamadores passam null, então roda na pasta do próprio Hippo
        public static ShellResult Run(string file, string args, int timeoutMs = 30000, bool log = true, string workDir = null)
        {
            var r = new ShellResult();
            try
            {
                var psi = new ProcessStartInfo(file, args ?? string.Empty)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                var sb = new StringBuilder();
                using (var p = new Process { StartInfo = psi })
                {
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        lock (sb) sb.AppendLine("(tempo esgotado)");
                    }
                    else { p.WaitForExit(); r.Code = p.ExitCode; }
                }
                lock (sb) r.Output = sb.ToString();
                r.Ok = r.Code == 0;
            }
            catch (Exception e) { r.Output = e.Message; }
            if (log) Log.Write("Shell: " + Path.GetFileName(file) + " " + args + " -> " + r.Code);
            return r;
        }

        /// <summary>A ferramenta na pasta do sistema quando ela está lá; senão o nome puro (procurado no PATH).</summary>
        public static string Sys(string exe)
        {
            string dir = Environment.SystemDirectory;
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, exe))) return Path.Combine(dir, exe);
            return exe;
        }

        public static ShellResult PowerShell(string script, int timeoutMs)
        {
            string ps = Path.Combine(Environment.SystemDirectory ?? string.Empty, @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(ps)) ps = "powershell.exe";
            return Run(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"", timeoutMs);
        }

        public static void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e)
            {
                // fora do Windows o Mono nem sempre acha quem abre o endereço: o xdg-open abre o padrão
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }); return; } catch { }
                Log.Write("Abrir " + target + ": " + e.Message);
            }
        }
    }
}
