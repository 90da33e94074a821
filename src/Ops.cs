/*
 * Defines reversible system changes, each able to report whether it is in effect, to make the
 * change and to undo it. The registry, service, power-setting and scheduled-task variants write a
 * record into Backup under a key prefixed by their kind before changing anything. On undo, the
 * registry, service and power variants restore from that record when one exists, and then remove
 * it. Without a record they fall back to a configured default, or, for power settings and tasks,
 * act only under narrower conditions. FuncOp forwards the three calls to delegates supplied by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>Uma operação atômica: registro, serviço, plano de energia ou tarefa agendada.</summary>
    public abstract class Op
    {
        /// <summary>
        /// Tweak.Refresh drops NA results, and treats a Detect that throws as NA.
        /// </summary>
        public abstract OpState Detect();
        public abstract void Apply();
        public abstract void Revert();
    }

    public class RegOp : Op
    {
        public string Hive, Path, Name;
        /// <summary>
        /// Default is what Revert writes when no backup exists; a null Default makes Revert delete
        /// the value.
        /// </summary>
        public object Value, Default;          // Value == null => aplicar é apagar o valor
        public RegistryValueKind Kind;

        public RegOp(string hive, string path, string name, object value, RegistryValueKind kind, object def = null)
        { Hive = hive; Path = path; Name = name; Value = value; Kind = kind; Default = def; }

        /// <summary>
        /// BKey holds the previous value. KKey holds how many missing key levels Apply created, so
        /// Revert can remove them again.
        /// </summary>
        string BKey { get { return "REG|" + Hive + "|" + Path + "|" + Name; } }
        string KKey { get { return "KEYNEW|" + Hive + "|" + Path + "|" + Name; } }

        public override OpState Detect()
        {
            object cur = Reg.Get(Hive, Path, Name);
            // When Value is null the goal is absence, so a missing value counts as applied.
            if (Value == null) return cur == null ? OpState.Applied : OpState.NotApplied;
            return Reg.ValueEquals(cur, Value) ? OpState.Applied : OpState.NotApplied;
        }

        public override void Apply()
        {
            object cur = Reg.Get(Hive, Path, Name);
            // The prior value is saved before any write, and a missing value is stored as the text
            // absent. In Revert, saved text that Reg.Deserialize cannot turn back into a value
            // leads to deleting the value instead of writing it.
            Backup.Keep(BKey, cur == null ? "absent" : Reg.Serialize(cur, Reg.Kind(Hive, Path, Name)));
            if (Value == null) { Reg.Delete(Hive, Path, Name); return; }
            // The missing levels are counted before Set creates them. For example, if the last two
            // subkeys of Path do not exist, 2 is stored under KKey. The delete branch above
            // returns first and stores nothing here.
            int miss = Reg.MissingLevels(Hive, Path);
            if (miss > 0) Backup.Keep(KKey, miss.ToString());   // chaves que NÓS vamos criar
            Reg.Set(Hive, Path, Name, Value, Kind);
        }

        public override void Revert()
        {
            string bak;
            // With a backup, the exact previous value and kind come back. Without one, Default is
            // written with this op's Kind, or the value is deleted when Default is null.
            if (Backup.TryGet(BKey, out bak))
            {
                object v; RegistryValueKind k;
                if (Reg.Deserialize(bak, out v, out k)) Reg.Set(Hive, Path, Name, v, k);
                else Reg.Delete(Hive, Path, Name);
                Backup.Remove(BKey);
            }
            else
            {
                if (Default == null) Reg.Delete(Hive, Path, Name);
                else Reg.Set(Hive, Path, Name, Default, Kind);
            }
            // This runs after either branch. The level count stored by Apply goes to
            // DeleteIfEmpty, and an unparsable count parses to 0, which skips the cleanup, while
            // the record is still removed.
            string k2;
            if (Backup.TryGet(KKey, out k2))
            {
                int levels; int.TryParse(k2, out levels);
                if (levels > 0) Reg.DeleteIfEmpty(Hive, Path, levels);
                Backup.Remove(KKey);
            }
        }
    }

    public class SvcOp : Op
    {
        public string Name;
        public int Target, DefaultStart;   // inicialização alvo / padrão original

        public SvcOp(string name, int target, int defStart) { Name = name; Target = target; DefaultStart = defStart; }

        string KeyPath { get { return @"SYSTEM\CurrentControlSet\Services\" + Name; } }

        public override OpState Detect()
        {
            // A missing service key, or a Start value that is absent (read as -1), makes the op
            // NA, and Apply and Revert then do nothing.
            if (!Reg.KeyExists("HKLM", KeyPath)) return OpState.NA;
            int cur = Reg.GetInt("HKLM", KeyPath, "Start", -1);
            if (cur < 0) return OpState.NA;
            // Disabled(4) -> só conta aplicado se estiver em 4. Outros alvos -> valor igual ou maior já é meta atingida.
            bool ok = Target == 4 ? cur == 4 : cur >= Target;
            // So with Target 3, a current value of 4 counts as applied, while Target 4 needs
            // exactly 4.
            return ok ? OpState.Applied : OpState.NotApplied;
        }

        /// <summary>Muda a inicialização via SCM.</summary>
        static bool SetStart(string name, int start)
        {
            // Each handle is closed in its own finally block, the service handle before the
            // manager handle, even when the config call fails.
            IntPtr scm = Native.OpenSCManager(null, null, 1u);   // SC_MANAGER_CONNECT
            if (scm == IntPtr.Zero) return false;
            try
            {
                IntPtr svc = Native.OpenService(scm, name, 2u);   // SERVICE_CHANGE_CONFIG
                if (svc == IntPtr.Zero) return false;
                try
                {
                    const uint NO = 0xFFFFFFFF;   // SERVICE_NO_CHANGE
                    // Only the start type is changed. The no-change constant and the null
                    // arguments leave every other setting of the service as it is.
                    return Native.ChangeServiceConfig(svc, NO, (uint)start, NO, null, null, IntPtr.Zero, null, null, null, null);
                }
                finally { Native.CloseServiceHandle(svc); }
            }
            finally { Native.CloseServiceHandle(scm); }
        }

        public override void Apply()
        {
            // NA means there is no service key or Start value, so nothing is saved or changed.
            if (Detect() == OpState.NA) return;
            int curStart = Reg.GetInt("HKLM", KeyPath, "Start", DefaultStart);
            int curDelayed = Reg.GetInt("HKLM", KeyPath, "DelayedAutostart", 0);
            // The record is stored as start|delayed, for example 2|1, and Revert splits it on the
            // bar.
            Backup.Keep("SVC|" + Name, curStart + "|" + curDelayed);

            bool ok = false;
            try { ok = SetStart(Name, Target); } catch { }
            // If the SCM call fails or throws, the Start value is written straight into the
            // service's registry key instead.
            if (!ok) Reg.Set("HKLM", KeyPath, "Start", Target, RegistryValueKind.DWord);

            if (Target == 4)
            {
                // serviço já rodando não desliga sozinho -> para na hora
                try
                {
                    // The wait is capped at six seconds; a timeout or any other failure is
                    // swallowed, and the start type stays changed.
                    using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(Name))
                        if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running && sc.CanStop)
                        { sc.Stop(); sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(6)); }
                }
                catch { }
            }
        }

        public override void Revert()
        {
            if (Detect() == OpState.NA) return;
            // Without a backup, DefaultStart is restored and delayed stays 0. A backup whose first
            // field is not a number gives start 0, because int.TryParse writes 0 on failure.
            int start = DefaultStart; int delayed = 0;
            string bak;
            if (Backup.TryGet("SVC|" + Name, out bak))
            {
                string[] p = bak.Split('|');
                int.TryParse(p[0], out start);
                if (p.Length > 1) int.TryParse(p[1], out delayed);
                Backup.Remove("SVC|" + Name);
            }
            bool ok = false;
            try { ok = SetStart(Name, start); } catch { }
            if (!ok) Reg.Set("HKLM", KeyPath, "Start", start, RegistryValueKind.DWord);
            // Only a saved delay of 1 is written back; a 0 leaves the existing DelayedAutostart
            // value in place.
            try { if (delayed == 1) Reg.Set("HKLM", KeyPath, "DelayedAutostart", 1, RegistryValueKind.DWord); } catch { }
            // Start value 2 is the automatic mode named in the note below; a stopped service is
            // started without waiting for it.
            if (start == 2)
            {
                // volta ao padrão automático -> sobe de novo se estiver parado
                try { using (var sc = new System.ServiceProcess.ServiceController(Name)) if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) sc.Start(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Thin wrappers over the Win32 power scheme functions, which turn failures into Guid.Empty or
    /// false instead of exceptions.
    /// </summary>
    public static class PowerApi
    {
        public static Guid Active()
        {
            // A nonzero return means failure. The buffer the API returns is copied into a Guid and
            // then released with LocalFree.
            IntPtr p; if (Native.PowerGetActiveScheme(IntPtr.Zero, out p) != 0) return Guid.Empty;
            try { return (Guid)Marshal.PtrToStructure(p, typeof(Guid)); }
            finally { Native.LocalFree(p); }
        }
        public static bool Read(Guid scheme, Guid sub, Guid setting, out uint value)
        {
            value = 0;
            // Only the AC value index is read or written, so the battery value of the same setting
            // is not touched.
            try { return Native.PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref sub, ref setting, out value) == 0; }
            catch { return false; }
        }
        public static bool Write(Guid scheme, Guid sub, Guid setting, uint value)
        {
            try
            {
                if (Native.PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref sub, ref setting, value) != 0) return false;
                // The scheme is activated again so the written value takes effect. The result of
                // that call is not checked, so true only reflects the write.
                Native.PowerSetActiveScheme(IntPtr.Zero, ref scheme);
                return true;
            }
            catch { return false; }
        }
    }

    public class PowerOp : Op
    {
        public Guid Sub, Setting;
        public uint Value, Default;

        /// <summary>
        /// The GUID strings are parsed here, so a malformed one throws when the op is built.
        /// </summary>
        public PowerOp(string sub, string setting, uint value, uint def)
        { Sub = new Guid(sub); Setting = new Guid(setting); Value = value; Default = def; }

        public override OpState Detect()
        {
            Guid sch = PowerApi.Active(); if (sch == Guid.Empty) return OpState.NA;
            uint v; if (!PowerApi.Read(sch, Sub, Setting, out v)) return OpState.NA;
            return v == Value ? OpState.Applied : OpState.NotApplied;
        }
        public override void Apply()
        {
            Guid sch = PowerApi.Active(); if (sch == Guid.Empty) return;
            uint cur; if (!PowerApi.Read(sch, Sub, Setting, out cur)) return;
            // No backup is made when the setting already matches, so reverting an untouched
            // setting takes the path that has no backup.
            if (cur == Value) return;
            // The key includes the active scheme, so a value saved under one plan is only restored
            // while that same plan is active.
            Backup.Keep("PWR|" + sch + "|" + Setting, cur.ToString());
            if (!PowerApi.Write(sch, Sub, Setting, Value)) throw new Exception("Não foi possível alterar o plano de energia.");
        }
        public override void Revert()
        {
            Guid sch = PowerApi.Active(); if (sch == Guid.Empty) return;
            string bak; uint def = Default;
            string k = "PWR|" + sch + "|" + Setting;
            // A saved value that does not parse becomes 0, not Default. The result of the write is
            // ignored.
            if (Backup.TryGet(k, out bak)) { uint.TryParse(bak, out def); Backup.Remove(k); PowerApi.Write(sch, Sub, Setting, def); return; }
            // sem backup deste plano: se o plano ativo não é o nosso, o que o usuário escolheu vale mais
            string ours = Plans.FindOurs();
            // Without a backup, Default is written only when the active plan is the one
            // Plans.FindOurs returns.
            if (ours != null && new Guid(ours) == sch) PowerApi.Write(sch, Sub, Setting, Default);
        }
    }

    public class TaskOp : Op
    {
        public string TaskPath;     // ex: "\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector"
        public TaskOp(string path) { TaskPath = path; }

        public override OpState Detect()
        {
            bool? en = Probe.TaskEnabled(TaskPath);
            if (en == null) return OpState.NA;
            // A disabled task is the applied state; a task that cannot be queried is NA.
            return en.Value ? OpState.NotApplied : OpState.Applied;
        }
        public override void Apply()
        {
            // Only an enabled task is changed. The stored 1 is just a marker, and Revert does not
            // read it.
            if (Detect() != OpState.NotApplied) return;
            Backup.Keep("TASK|" + TaskPath, "1");
            Shell.Run(Shell.Sys("schtasks.exe"), "/Change /TN \"" + TaskPath + "\" /Disable", 20000, false, null);
            // Clears the cached Probe answer so the next Detect runs schtasks again rather than
            // returning the state from before the change.
            Probe.ForgetTask(TaskPath);
        }
        public override void Revert()
        {
            if (Detect() != OpState.Applied) return;     // já estava ligada -> deixa como está
            // The schtasks result is not checked. The cache is cleared so Refresh reads the real
            // state afterwards.
            Shell.Run(Shell.Sys("schtasks.exe"), "/Change /TN \"" + TaskPath + "\" /Enable", 20000, false, null);
            Backup.Remove("TASK|" + TaskPath);
            Probe.ForgetTask(TaskPath);
        }
    }

    /// <summary>
    /// Each call goes to the delegate given at construction, so a null delegate throws a
    /// NullReferenceException when that call is made.
    /// </summary>
    public class FuncOp : Op
    {
        readonly Func<OpState> detect; readonly Action apply, revert;
        public FuncOp(Func<OpState> d, Action a, Action r) { detect = d; apply = a; revert = r; }
        public override OpState Detect() { return detect(); }
        public override void Apply() { apply(); }
        public override void Revert() { revert(); }
    }
}
