using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

namespace Ixnero
{
    /// <summary>Pastas de arquivos descartáveis: temporários, relatórios de erro, cache de atualização e dumps.</summary>
    public static class Cleaner
    {
        public class Item
        {
            public string Id;
            public Func<string[]> Folders;
            public long Size;
        }

        static string Win(string sub) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), sub); }
        static string Local(string sub) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sub); }
        static string Common(string sub) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), sub); }

        public static readonly List<Item> Items = new List<Item>
        {
            new Item { Id = "temp_user", Folders = () => new[] { Path.GetTempPath() } },
            new Item { Id = "temp_win", Folders = () => new[] { Win("Temp") } },
            new Item { Id = "wer", Folders = () => new[] { Common(@"Microsoft\Windows\WER\ReportArchive"), Common(@"Microsoft\Windows\WER\ReportQueue"), Local(@"Microsoft\Windows\WER") } },
            new Item { Id = "delivery", Folders = () => new[] { Win(@"SoftwareDistribution\Download") } },
            new Item { Id = "dumps", Folders = () => new[] { Win("Minidump"), Local("CrashDumps") } },
        };

        // só pasta com caminho absoluto: um caminho relativo cairia na pasta atual do app
        static IEnumerable<string> Roots(Item it)
        {
            foreach (string f in it.Folders())
                if (!string.IsNullOrEmpty(f) && Path.IsPathRooted(f) && Directory.Exists(f)) yield return f;
        }

        public static long Scan(Item it)
        {
            long total = 0;
            foreach (string root in Roots(it))
                try { foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)) try { total += f.Length; } catch { } }
                catch { }
            it.Size = total;
            return total;
        }

        /// <summary>Apaga o que der (arquivo em uso fica) e devolve os bytes liberados.</summary>
        public static long Clean(Item it)
        {
            long freed = 0;
            foreach (string root in Roots(it))
            {
                var dir = new DirectoryInfo(root);
                try
                {
                    foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories))
                        try { long n = f.Length; f.Attributes = FileAttributes.Normal; f.Delete(); freed += n; } catch { }
                    foreach (var d in dir.EnumerateDirectories())
                        try { d.Delete(true); } catch { }
                }
                catch { }
            }
            it.Size = Math.Max(0, it.Size - freed);
            Log.Write("Limpeza " + it.Id + ": " + Fmt.Size(freed));
            return freed;
        }
    }

    public static class NetTools
    {
        public static void FlushDns()
        {
            var r = Shell.Run(Shell.Sys("ipconfig.exe"), "/flushdns", 15000);
            if (!r.Ok) throw new Exception("ipconfig falhou: " + r.Output.Trim());
        }
    }

    public static class RestorePoint
    {
        /// <summary>Cria um ponto de restauração do Windows. Devolve o erro, ou null quando deu certo.</summary>
        public static string Create(string desc)
        {
            var r = Shell.PowerShell("Checkpoint-Computer -Description '" + (desc ?? "Hippo Optimizer").Replace("'", "''") + "' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop", 180000);
            return r.Ok ? null : "Não deu pra criar o ponto de restauração: " + r.Output.Trim();
        }
    }

    /// <summary>Pausa durante o Boost os serviços opcionais que pesam em segundo plano.</summary>
    public static class GameMode
    {
        static readonly string[] Optional = { "SysMain", "WSearch", "DiagTrack", "Spooler", "MapsBroker", "wisvc", "PcaSvc" };
        static readonly List<string> paused = new List<string>();

        public static bool Enabled
        {
            get { return Settings.GetBool("gamemode", false); }
            set { Settings.SetBool("gamemode", value); }
        }

        public static int Pause()
        {
            int n = 0;
            foreach (string name in Optional)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        if (sc.Status != ServiceControllerStatus.Running || !sc.CanStop) continue;
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8));
                        lock (paused) paused.Add(name);
                        n++;
                    }
                }
                catch { }
            }
            return n;
        }

        public static void Resume()
        {
            string[] names;
            lock (paused) { names = paused.ToArray(); paused.Clear(); }
            foreach (string name in names)
                try { using (var sc = new ServiceController(name)) if (sc.Status == ServiceControllerStatus.Stopped) sc.Start(); }
                catch (Exception e) { Log.Write("Modo Jogo: " + name + ": " + e.Message); }
        }
    }
}
