using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>Memória que entende. O Windows guarda memória em três sabores — uma lista
    /// "todo-mundo-pode-usar" (Standby: lixo útil que vale ouro), uma que precisa voltar
    /// pro disco (Modified) e uma de fato livre. O Task Manager mostra só "em uso".
    /// Aqui o Hippo mostra a verdade, deixa esvaziar o que não serve e CONGELA
    /// processos que ninguém está usando — processo parado não disputa CPU nem página.</summary>
    public static class MemTools
    {
        public class Status
        {
            public long Total, Used, Standby, Modified, Free;
            public int  Pct;
            public string Pressure;        // Saudável/Moderada/Alta
        }

        public static Status Get()
        {
            var s = new Status();
            ulong tot, free; SysInfo.Ram(out tot, out free);
            s.Total = (long)tot;
            long sb, fr, md;
            if (SysInfo.MemoryLists(out sb, out fr, out md)) { s.Standby = sb; s.Free = fr; s.Modified = md; }
            else s.Free = (long)free;
            s.Used = Math.Max(0, (long)(tot - free));
            s.Pct  = tot > 0 ? (int)Math.Round(s.Used * 100.0 / tot) : 0;
            s.Pressure = s.Pct >= 90 ? "Alta" : s.Pct >= 75 ? "Moderada" : "Saudável";
            return s;
        }

        /// <summary>Top processos por RAM real (working set), agregados por nome — igual ao
        /// Gerenciador de Tarefas mostra, mas organizado e com a contagem de instâncias.</summary>
        public class Proc
        {
            public string Exe, Name, Kind;
            public long   Ram;
            public int    Count;
        }

        public static List<Proc> Top(int n)
        {
            var map = new Dictionary<string, Proc>(StringComparer.OrdinalIgnoreCase);
            int mySession;
            using (var me = Process.GetCurrentProcess()) mySession = me.SessionId;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    Proc o;
                    if (!map.TryGetValue(p.ProcessName, out o))
                    {
                        o = new Proc { Exe = p.ProcessName + ".exe", Name = p.ProcessName,
                                       Kind = p.SessionId == 0 ? "Sistema" : "Segundo plano" };
                        map[p.ProcessName] = o;
                    }
                    o.Count++;
                    o.Ram += p.WorkingSet64;
                    try { if (p.MainWindowHandle != IntPtr.Zero) o.Kind = "Aberto"; } catch { }
                }
                catch { }
                finally { p.Dispose(); }
            }
            return map.Values.OrderByDescending(x => x.Ram).Take(n).ToList();
        }

        /// <summary>Retira o working set de todos os processos de usuário que a gente
        /// consegue. O que não está em uso vai pro standby e só volta se alguém realmente
        /// pedir. Não mata processo, não fecha nada; a memória volta na demanda.</summary>
        [DllImport("psapi.dll")]
        static extern bool EmptyWorkingSet(IntPtr h);

        public static int TrimWorkingSets(out long freed)
        {
            ulong tot, before, after;
            SysInfo.Ram(out tot, out before);
            var game = Booster.RunningGame();
            int trimmed = 0, me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id <= 4 || p.Id == me) continue;
                    if (game != null)                        // nunca tira do jogo
                        if (Booster.KnownGames.ContainsKey(p.ProcessName) || p.ProcessName.StartsWith("Fortnite", StringComparison.OrdinalIgnoreCase)) continue;
                    if (EmptyWorkingSet(p.Handle)) trimmed++;
                }
                catch { }
                finally { p.Dispose(); }
            }
            SysInfo.Ram(out tot, out after);
            freed = Math.Max(0, (long)(after - before));
            Log.Write("Memória: working set reduzido em " + trimmed + " processos, " + Fmt.Size(freed));
            return trimmed;
        }

        /// <summary>Lista de páginas MODIFICADAS → lista de standby (grava no pagefile e
        /// libera as frames). Reversível — a memória volta na demanda. Requer
        /// SeProfileSingleProcessPrivilege.</summary>
        public static long FlushModified()
        {
            long sb1, fr1, md1;
            SysInfo.MemoryLists(out sb1, out fr1, out md1);
            try
            {
                Native.EnablePrivilege("SeProfileSingleProcessPrivilege");
                int cmd = 3;                                // SystemFlushModifiedList
                Native.NtSetSystemInformation(80, ref cmd, 4);
            }
            catch { }
            long sb2, fr2, md2;
            SysInfo.MemoryLists(out sb2, out fr2, out md2);
            return Math.Max(0, md1 - md2);
        }

        // ------------------------------------------------------------------
        // CONGELAR: processo parado não queima CPU nem pressiona memória.
        // Idle priority + Efficiency Mode (EcoQoS) — segurável e reversível.
        // ------------------------------------------------------------------
        static readonly object FL = new object();
        static readonly Dictionary<int, int> frozen = new Dictionary<int, int>();  // pid -> prioridade original

        static string FrozenFile { get { return Path.Combine(Paths.Data, "congelados.txt"); } }
        public static int FrozenCount { get { lock (FL) return frozen.Count; } }

        static void Eco(Process p, bool on)
        {
            try
            {
                var st = new Native.POWER_THROTTLING_STATE { Version = 1, ControlMask = (uint)(on ? 1 : 0), StateMask = (uint)(on ? 1 : 0) };
                Native.SetProcessInformation(p.Handle, 4 /*ProcessPowerThrottling*/, ref st, Marshal.SizeOf(typeof(Native.POWER_THROTTLING_STATE)));
            }
            catch { }
        }

        public static int Freeze(IEnumerable<string> exes)
        {
            int n = 0;
            int session;
            using (var me = Process.GetCurrentProcess()) session = me.SessionId;
            var segura = new HashSet<string>(BgKiller.Scan().Where(a => a.Keep == null).Select(a => a.Exe), StringComparer.OrdinalIgnoreCase);
            lock (FL)
            {
                foreach (var nm in exes)
                {
                    if (!segura.Contains(nm)) continue;
                    foreach (var p in Process.GetProcessesByName(nm))
                    {
                        try
                        {
                            if (p.SessionId != session || frozen.ContainsKey(p.Id)) continue;
                            var prev = (int)p.PriorityClass;
                            p.PriorityClass = ProcessPriorityClass.Idle;
                            Eco(p, true);
                            EmptyWorkingSet(p.Handle);
                            frozen[p.Id] = prev; n++;
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                }
                Save();
            }
            Log.Write("Boost: " + n + " processos postos pra dormir");
            return n;
        }

        public static int Unfreeze()
        {
            int n = 0;
            lock (FL)
            {
                foreach (var kv in frozen.ToList())
                {
                    try
                    {
                        using (var p = Process.GetProcessById(kv.Key))
                        {
                            p.PriorityClass = Enum.IsDefined(typeof(ProcessPriorityClass), kv.Value) ? (ProcessPriorityClass)kv.Value : ProcessPriorityClass.Normal;
                            Eco(p, false); n++;
                        }
                    }
                    catch { }
                }
                frozen.Clear(); Save();
            }
            if (n > 0) Log.Write("Boost: " + n + " processos acordados");
            return n;
        }

        /// <summary>Se o app fechou/travou com o Boost ativo, a lista de congelados
        /// sobra no disco — ao abrir, destrava. Ciente de PRIORIDADE (pid|prioridade).</summary>
        public static void RecoverFrozen()
        {
            try
            {
                if (!File.Exists(FrozenFile)) return;
                DateTime salvo = File.GetLastWriteTime(FrozenFile);
                lock (FL)
                {
                    foreach (var ln in File.ReadAllLines(FrozenFile))
                    {
                        var bits = ln.Trim().Split('|');
                        int pid, pr = (int)System.Diagnostics.ProcessPriorityClass.Normal;
                        if (bits.Length > 1) int.TryParse(bits[1], out pr);
                        // pid que nasceu depois da lista é outro processo (PC reiniciou ou o congelado fechou)
                        if (int.TryParse(bits[0], out pid)) try { using (var p = Process.GetProcessById(pid)) if (p.StartTime <= salvo) frozen[pid] = pr; } catch { }
                    }
                }
                Unfreeze();
            }
            catch { }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Paths.Data);
                if (frozen.Count == 0) { if (File.Exists(FrozenFile)) File.Delete(FrozenFile); }
                else File.WriteAllLines(FrozenFile, frozen.Select(x => x.Key + "|" + x.Value).ToArray());
            }
            catch { }
        }
    }
}
