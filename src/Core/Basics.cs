using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixnero
{
    /// <summary>Uma linha com data e hora por evento, no arquivo de log do app. Nunca derruba nada.</summary>
    public static class Log
    {
        static readonly object L = new object();

        public static void Write(string msg)
        {
            try
            {
                lock (L)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile));
                    File.AppendAllText(Paths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    /// <summary>Onde o Hippo guarda o que é dele: tudo sob as pastas do perfil do usuário.</summary>
    public static class Paths
    {
        public static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hippo Optimizer"); } }
        public static string User { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Hippo Optimizer"); } }
        public static string BackupFile { get { return Path.Combine(Data, "backup.txt"); } }
        public static string LicenseFile { get { return Path.Combine(User, "licenca.key"); } }
        public static string AuthFile { get { return Path.Combine(User, "discord.bin"); } }
        public static string WebViewDir { get { return Path.Combine(Data, "WebView2"); } }
        public static string LogFile { get { return Path.Combine(Data, "hippo.log"); } }
    }

    /// <summary>Preferências do app: um arquivo chave=valor, lido uma vez e gravado a cada mudança.</summary>
    public static class Settings
    {
        static readonly object L = new object();
        static Dictionary<string, string> map;
        static string FilePath { get { return Path.Combine(Paths.Data, "config.txt"); } }

        static void Load()
        {
            if (map != null) return;
            map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
        }

        public static string Get(string key, string def)
        {
            lock (L) { Load(); string v; return map.TryGetValue(key, out v) ? v : def; }
        }

        public static void Set(string key, string value)
        {
            lock (L)
            {
                Load();
                map[key] = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                try
                {
                    Directory.CreateDirectory(Paths.Data);
                    var lines = new List<string>();
                    foreach (var kv in map) lines.Add(kv.Key + "=" + kv.Value);
                    File.WriteAllLines(FilePath, lines, Encoding.UTF8);
                }
                catch (Exception e) { Log.Write("Settings save: " + e.Message); }
            }
        }

        public static bool GetBool(string key, bool def)
        {
            string v = Get(key, null);
            return v == null ? def : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetBool(string key, bool value) { Set(key, value ? "1" : "0"); }
    }

    /// <summary>Datas pro painel: milissegundos desde 1970 (o Date do JavaScript).</summary>
    public static class J
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static long ToMs(DateTime d) { return (long)((d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Local) : d).ToUniversalTime() - Epoch).TotalMilliseconds; }
    }

    public static class Updater
    {
        public const string Ver = "4.5.1";
    }
}
