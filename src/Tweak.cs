using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixnero
{
    /// <summary>Um ajuste = lista de operações + metadados.</summary>
    public class Tweak
    {
        public string Id;
        public string Cat;        // DEF, BOOT, GPU, CPU, INPUT, LAT, API, RSRC, PWR, SSD, STOR, GAME, KNOB, SEC, OPT
        public string Name;
        public string Desc;
        public string Warn;       // aviso rápido (aparece em vermelho no card)
        public int Level;         // 1 obrigatório, 2 recomendado, 3 avançado(ON), 4 experimental(OFF)
        public int Risk;          // 0 nenhum, 1 baixo, 2 médio, 3 alto(BIOS/boot)
        public bool Reboot;       // precisa reiniciar pra fazer efeito
        public bool LaptopSkip;   // para notebook, desmarca sozinho e não aplica
        public bool HddSkip;      // só se aplica a SSD: aplicado num HDD (ou disco desconhecido) vira NA
        public bool BitLockerSkip;// bloqueia a aplicação se BitLocker estiver ativo (causa recovery em boot/registry de SYSTEM)
        public int MinBuild;      // build mínima do Windows pra valer (0 = qualquer)

        public List<Op> Ops = new List<Op>();
        public Action After;      // efeito extra ao aplicar/reverter (ex: reiniciar serviço)

        public volatile TweakState State;
        public volatile bool Busy;
        public string LastError;

        public bool IsOn { get { return State == TweakState.Applied; } }

        public void Refresh()
        {
            // Build 0 means unknown, so MinBuild is not enforced.
            if (MinBuild > 0 && SysInfo.Build > 0 && SysInfo.Build < MinBuild) { State = TweakState.NA; return; }
            List<OpState> st = new List<OpState>();
            // A Detect that throws counts as NA.
            foreach (Op o in Ops) { try { st.Add(o.Detect()); } catch { st.Add(OpState.NA); } }
            List<OpState> eff = st.Where(s => s != OpState.NA).ToList();
            // NA ops are ignored. For example, Applied, NA and NotApplied give Partial, and all NA
            // gives NA.
            if (eff.Count == 0) State = TweakState.NA;
            else if (eff.All(s => s == OpState.Applied)) State = TweakState.Applied;
            else if (eff.Any(s => s == OpState.Applied)) State = TweakState.Partial;
            else State = TweakState.NotApplied;
        }

        public bool Apply()
        {
            LastError = null;
            if (BitLockerSkip && SysInfo.BitLockerOn)
            {
                LastError = "BitLocker ativo no disco do sistema: ajuste pulado pra não pedir chave de recuperação.";
                return false;
            }
            // Every op is attempted even after one fails. LastError keeps only the last message.
            foreach (Op o in Ops)
                try { o.Apply(); }
                catch (Exception e) { LastError = e.Message; Log.Write("Apply " + Id + ": " + e.Message); }
            // After runs even when ops failed, and before Refresh so its effect is detected.
            try { if (After != null) After(); } catch { }
            Refresh();
            // Only a fully applied state is marked. Partial is not.
            if (State == TweakState.Applied) { try { Guard.Mark(Id, true); } catch { } }
            Log.Write("Aplicado: " + Id + " -> " + State);
            // Reflects op exceptions only, not the resulting State.
            return LastError == null;
        }

        public bool Revert()
        {
            LastError = null;
            // Ops are undone in reverse order of application.
            foreach (Op o in Ops.AsEnumerable().Reverse())
                try { o.Revert(); }
                catch (Exception e) { LastError = e.Message; Log.Write("Revert " + Id + ": " + e.Message); }
            try { if (After != null) After(); } catch { }
            Refresh();
            // Unmarked regardless of the result.
            try { Guard.Mark(Id, false); } catch { }
            Log.Write("Revertido: " + Id + " -> " + State);
            return LastError == null;
        }
    }

    /// <summary>Leituras pesadas: bcdedit (entrada atual) e estado das tarefas.</summary>
    public static class Probe
    {
        static readonly object L = new object();
        static string bcd;
        static readonly Dictionary<string, bool?> tasks = new Dictionary<string, bool?>();

        public static void Reset() { lock (L) { bcd = null; tasks.Clear(); } }
        public static void ForgetTask(string p) { lock (L) tasks.Remove(p); }
        public static void ForgetBcd() { lock (L) bcd = null; }

        public static string Bcd()
        {
            lock (L)
            {
                // Cached until ForgetBcd or Reset. A failed run caches "", so every flag reads
                // null.
                if (bcd == null) bcd = Shell.Run(Shell.Sys("bcdedit.exe"), "/enum {current}", 15000, false, null).Output ?? "";
                return bcd;
            }
        }

        // Flag de boot: a ausência na saída do bcdedit significa que a flag está na configuração padrão.
        public static bool? BcdFlag(string element)
        {
            foreach (string line in Bcd().Split('\n'))
            {
                string t = line.Trim();
                // The trailing space stops a longer element name with the same prefix from
                // matching.
                if (t.StartsWith(element + " ", StringComparison.OrdinalIgnoreCase))
                {
                    string v = t.Substring(element.Length).Trim().ToLowerInvariant();
                    // Values starting with no, não or nao are false. Any other value is true.
                    return !(v.StartsWith("no") || v.StartsWith("não") || v.StartsWith("nao"));
                }
            }
            return null;
        }

        public static bool? TaskEnabled(string path)
        {
            // The cache check and the fill use separate locks, so two threads may both query, and
            // the last write wins.
            lock (L) { bool? c; if (tasks.TryGetValue(path, out c)) return c; }
            bool? r = null;
            ShellResult q = Shell.Run(Shell.Sys("schtasks.exe"), "/Query /TN \"" + path + "\" /XML", 15000, false, null);
            if (q.Ok && q.Output.Contains("<Task"))
            {
                // The non-greedy match takes the first Enabled inside Settings.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(q.Output,
                    @"<Settings>[\s\S]*?<Enabled>(true|false)</Enabled>[\s\S]*?</Settings>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Task XML with no Enabled in Settings counts as enabled. A failed query caches
                // null.
                r = m.Success ? m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : true;
            }
            lock (L) tasks[path] = r;
            return r;
        }
    }

    // Classes do desinstalador.
    public class InstalledApp
    {
        public string Key, Hive, RegPath, Name, Publisher, Version, InstallLocation;
        public string UninstallString, QuietUninstall, DisplayIcon, MsiCode;
        public long Size;
        public DateTime? Installed;
        public bool SystemComponent;
        public System.Drawing.Image Icon;
        public volatile bool Busy;
    }
    public class StoreApp
    {
        public string Name, FullName, Display, Publisher, Version, Location;
        public bool NonRemovable, Framework;
        public volatile bool Busy;
    }
    public class Leftover
    {
        public string Kind, Path;
        public long Size;
        public bool Selected;
        public string Why;
    }
}
