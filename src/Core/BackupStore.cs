using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Ixnero
{
    /// <summary>
    /// Estado original de cada item alterado, guardado em arquivo próprio
    /// (uma linha "chave\tvalor" por item). O original é gravado uma vez,
    /// na primeira vez, e sobrevive.
    /// </summary>
    public static class Backup
    {
        private static readonly object L = new object();
        private static Dictionary<string, string> map;

        private static void Load()
        {
            if (map != null) return;
            map = new Dictionary<string, string>();
            try
            {
                if (File.Exists(Paths.BackupFile))
                    foreach (var line in File.ReadAllLines(Paths.BackupFile, Encoding.UTF8))
                    {
                        int t = line.IndexOf('\t');
                        if (t > 0) map[line.Substring(0, t)] = line.Substring(t + 1);
                    }
            }
            catch { }
        }

        public static bool TryGet(string key, out string val) { lock (L) { Load(); return map.TryGetValue(key, out val); } }

        /// <summary>Só guarda se ainda não existe — o original não pode ser sobrescrito.</summary>
        public static void Keep(string key, string val)
        {
            lock (L) { Load(); if (!map.ContainsKey(key)) { map[key] = val; Save(); } }
        }

        public static void Remove(string key)
        {
            lock (L) { Load(); if (map.Remove(key)) Save(); }
        }

        public static int Count { get { lock (L) { Load(); return map.Count; } } }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Paths.Data);
                string tmp = Paths.BackupFile + ".tmp";
                File.WriteAllLines(tmp, map.Select(kv => kv.Key + "\t" + kv.Value), Encoding.UTF8);
                if (File.Exists(Paths.BackupFile))
                {
                    try { File.Replace(tmp, Paths.BackupFile, null); }
                    catch { File.Copy(tmp, Paths.BackupFile, true); File.Delete(tmp); }
                }
                else File.Move(tmp, Paths.BackupFile);
            }
            catch (Exception ex) { Log.Write("Backup save: " + ex.Message); }
        }
    }

    public static class Fmt
    {
        public static string Size(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double k = bytes / 1024.0;
            if (k < 1024) return k.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " KB";
            k /= 1024;
            if (k < 1024) return k.ToString(k < 10 ? "0.0" : "0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";
            k /= 1024;
            return k.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " GB";
        }
    }

    public static class Bg
    {
        public static void Run(Action work)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { work(); } catch (Exception ex) { Log.Write("Bg: " + ex); } });
        }
    }
}
