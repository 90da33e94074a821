/*
 * Builds registry, boot-configuration, device and scheduled-task tweaks, either as RegOp lists or
 * as FuncOp triples of detect, apply and revert, and pushes some saved input settings live through
 * SystemParametersInfo. Most builders first look at what exists on the machine, such as USB
 * instances, TCP/IP interfaces with an address, physical adapters, the HPET device or matching
 * tasks, and create operations only for those, so an empty result makes the item N/A. Apply steps
 * record prior state in Backup under prefixed keys, and revert steps restore from those entries.
 * Some revert steps fall back to a fixed value when no entry exists. The static nvCache keeps the
 * matched task list for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Ixnero {
public static class Dyn {
    private const string NetClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    private const string DxPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string DxName = "DirectXUserGlobalSettings";
    private const string HpetEnum = @"SYSTEM\CurrentControlSet\Enum\ACPI\PNP0103";

    /// <summary>
    /// Filled on the first NvidiaTelemetry detect, apply or revert and shared by every FuncOp that
    /// method returns. Nothing here clears it, so tasks created later in the same process are not
    /// seen.
    /// </summary>
    private static List<string> nvCache;
    /// <summary>
    /// Only names that already exist as DWORDs under a USB instance get an operation; none are
    /// created.
    /// </summary>
    private static readonly string[] UsbVals = new[] { "EnhancedPowerManagementEnabled", "AllowIdleIrpInD3", "SelectiveSuspendEnabled", "DeviceSelectiveSuspended" };
    /// <summary>
    /// NIC advanced-property keywords that UsbPower-style probing checks per adapter; each is
    /// touched only when it already exists as a string value.
    /// </summary>
    private static readonly string[] SaveKeywords = new[] { "*EEE", "EEELinkAdvertisement", "AdvancedEEE", "EnableGreenEthernet", "GigaLite", "PowerSavingMode", "*SelectiveSuspend", "ULPMode", "EnableSavePowerNow", "AutoPowerSaveModeEnabled" };

    // Agrega várias operacoes 1:1 sob um unico item (estado estavel e backup ficam determinísticos).
    public static FuncOp Group(Func<List<RegOp>> build) {
        // build() runs again on every detect, apply and revert, so the list always reflects the
        // current registry. An empty list means N/A, and any single op not Applied makes the whole
        // group NotApplied.
        return new FuncOp(() => {
            var ops = build();
            if (ops.Count == 0) return OpState.NA;
            return ops.All(o => o.Detect() == OpState.Applied) ? OpState.Applied : OpState.NotApplied;
        }, () => {
            // Ops already in the Applied state are skipped, so applying twice does not rewrite
            // them.
            foreach (var o in build()) if (o.Detect() != OpState.Applied) o.Apply();
        }, () => {
            // Only ops with a Backup entry under "REG|hive|path|name" are reverted, leaving values
            // this item never changed untouched.
            foreach (var o in build()) { string ig; if (Backup.TryGet("REG|" + o.Hive + "|" + o.Path + "|" + o.Name, out ig)) o.Revert(); }
        });
    }

    // -------------------- enumeração de subchaves --------------------
    private static IEnumerable<string> SubKeys(string hive, string path) {
        // A missing key or any exception yields an empty sequence, so callers just iterate nothing
        // instead of handling errors.
        try { using (RegistryKey root = Reg.Root(hive)) using (RegistryKey k = root.OpenSubKey(path, false)) return k == null ? new string[0] : k.GetSubKeyNames(); }
        catch { return new string[0]; }
    }
    private static bool HasValue(string hive, string path, string name) { return Reg.Get(hive, path, name) != null; }

    // ---------------------------------------------------------- dispositivos --------
    public static List<RegOp> UsbPower() {
        var ops = new List<RegOp>();
        // Walks two levels, device ID and then instance, because the Device Parameters key sits
        // under each instance.
        foreach (string iface in SubKeys("HKLM", @"SYSTEM\CurrentControlSet\Enum\USB")) {
            foreach (string inst in SubKeys("HKLM", @"SYSTEM\CurrentControlSet\Enum\USB\" + iface)) {
                string baseP = @"SYSTEM\CurrentControlSet\Enum\USB\" + iface + @"\" + inst + @"\Device Parameters";
                foreach (string n in UsbVals) {
                    object cur = Reg.Get("HKLM", baseP, n);
                    // The `cur is int` test skips both absent values and values of other kinds.
                    // The target is 0, and 1 is passed as the last argument.
                    if (cur is int) ops.Add(new RegOp("HKLM", baseP, n, 0, RegistryValueKind.DWord, 1));
                }
            }
        }
        return ops;
    }

    // ---------------------------------------------------------- rede ------------------
    public static List<RegOp> Nagle() {
        var ops = new List<RegOp>();
        foreach (string iface in SubKeys("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces")) {
            string p = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + iface;
            string dhcp = Reg.GetStr("HKLM", p, "DhcpIPAddress");
            string[] staticIps = Reg.Get("HKLM", p, "IPAddress") as string[];
            bool hasIp = (!string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0") || (staticIps != null && staticIps.Any(x => !string.IsNullOrEmpty(x) && x != "0.0.0.0"));
            if (!hasIp) continue;
            ops.Add(new RegOp("HKLM", p, "TcpAckFrequency", 1, RegistryValueKind.DWord, null));
            ops.Add(new RegOp("HKLM", p, "TCPNoDelay", 1, RegistryValueKind.DWord, null));
            ops.Add(new RegOp("HKLM", p, "TcpDelAckTicks", 0, RegistryValueKind.DWord, null));
        }
        return ops;
    }

    /// <summary>
    /// Returns full registry paths of class subkeys that are real adapters, meaning they have a PCI
    /// or USB device instance and a NetCfgInstanceId.
    /// </summary>
    public static List<string> PhysicalNics() {
        var paths = new List<string>();
        foreach (string sub in SubKeys("HKLM", NetClass)) {
            // Instance subkeys are four digits such as "0001"; other names such as "Properties"
            // fail this test and are skipped.
            if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
            string p = NetClass + @"\" + sub;
            // A missing DeviceInstanceID becomes an empty string, which then fails both prefix
            // tests.
            string dev = (Reg.GetStr("HKLM", p, "DeviceInstanceID") ?? string.Empty).ToUpperInvariant();
            if (!dev.StartsWith("PCI\\") && !dev.StartsWith("USB\\")) continue;   // adaptadores virtuais (Hyper-V/VPN) têm outro prefixo
            if (Reg.Get("HKLM", p, "NetCfgInstanceId") == null) continue;
            paths.Add(p);
        }
        return paths;
    }
    public static List<RegOp> NicPower() {
        var ops = new List<RegOp>();
        foreach (string p in PhysicalNics()) {
            // PnPCapabilities is added for every physical adapter whether or not it exists yet,
            // unlike the keywords below.
            ops.Add(new RegOp("HKLM", p, "PnPCapabilities", 24, RegistryValueKind.DWord, null));
            // Keywords are written as the string "0", matching how these properties are stored as
            // string values.
            foreach (string name in SaveKeywords) if (Reg.Get("HKLM", p, name) is string) ops.Add(new RegOp("HKLM", p, name, "0", RegistryValueKind.String, "1"));
        }
        return ops;
    }
    /// <summary>
    /// Generic form of the keyword loop: sets each listed keyword that already exists as a string
    /// on each physical adapter to value, passing def as the last argument.
    /// </summary>
    public static List<RegOp> NicProps(string[] keywords, string value, string def) {
        var ops = new List<RegOp>();
        foreach (string p in PhysicalNics())
            foreach (string name in keywords)
                if (Reg.Get("HKLM", p, name) is string) ops.Add(new RegOp("HKLM", p, name, value, RegistryValueKind.String, def));
        return ops;
    }
    /// <summary>
    /// Same pattern as NicProps for a single keyword, with "0" as target and "1" as the last
    /// argument.
    /// </summary>
    public static List<RegOp> InterruptModeration() { var ops = new List<RegOp>(); foreach (string p in PhysicalNics()) if (Reg.Get("HKLM", p, "*InterruptModeration") is string) ops.Add(new RegOp("HKLM", p, "*InterruptModeration", "0", RegistryValueKind.String, "1")); return ops; }

    // ---------------------------------------------------------- DirectX preferences ---
    private static Dictionary<string, string> ParseDx(string s) {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splits "key=value;" pairs. A part with no '=' or with '=' first (i == 0) is dropped, and
        // a repeated key keeps its last value. Example: "A=1;=x;B=2" gives {A:1, B:2}.
        foreach (string part in (s ?? string.Empty).Split(';')) { int i = part.IndexOf('='); if (i > 0) d[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim(); }
        return d;
    }
    /// <summary>
    /// Writes every pair with a trailing ';', so {A:1, B:2} becomes "A=1;B=2;" in dictionary order.
    /// </summary>
    private static string JoinDx(Dictionary<string, string> d) { return string.Concat(d.Select(kv => kv.Key + "=" + kv.Value + ";")); }

    /// <summary>
    /// Apply saves the whole raw string once under DXSTR, or the "\x01absent" marker when it is
    /// missing, then merges in SwapEffectUpgradeEnable=1 and keeps the other pairs.
    /// </summary>
    public static FuncOp WindowedGames() {
        // Only the exact value "1" counts as applied; a missing key or any other value is
        // NotApplied.
        return new FuncOp(() => { string v = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)).TryGetValue("SwapEffectUpgradeEnable", out string o) ? o : null; return v == "1" ? OpState.Applied : OpState.NotApplied; },
        () => { string raw = Reg.GetStr("HKCU", DxPath, DxName); Backup.Keep("DXSTR", raw ?? "\x01absent"); var d = ParseDx(raw); d["SwapEffectUpgradeEnable"] = "1"; Reg.Set("HKCU", DxPath, DxName, JoinDx(d), RegistryValueKind.String); },
        () => { if (Backup.TryGet("DXSTR", out string orig)) { var cur = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)); if (ParseDx(orig).TryGetValue("SwapEffectUpgradeEnable", out string o)) cur["SwapEffectUpgradeEnable"] = o; else cur.Remove("SwapEffectUpgradeEnable");
            // Only SwapEffectUpgradeEnable is restored from the saved string, so other keys
            // changed since apply survive. If the marker was saved, parsing it yields no pairs and
            // the key is removed. If the dictionary is then empty, the whole registry value is
            // deleted.
            if (cur.Count == 0) Reg.Delete("HKCU", DxPath, DxName); else Reg.Set("HKCU", DxPath, DxName, JoinDx(cur), RegistryValueKind.String); Backup.Remove("DXSTR"); return; }
            // With no backup, revert does not remove the key; it writes SwapEffectUpgradeEnable=0.
            var d = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)); d["SwapEffectUpgradeEnable"] = "0"; Reg.Set("HKCU", DxPath, DxName, JoinDx(d), RegistryValueKind.String); });
    }
    public static FuncOp DxKey(string key, string value) {
        // Each key gets its own backup slot, so several DxKey items can share the one registry
        // string without overwriting each other's saved values.
        string bkey = "DXKEY|" + key;
        // Detect compares the string exactly with value after the key lookup, which ignores case.
        return new FuncOp(() => { string v = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)).TryGetValue(key, out string o) ? o : null; return v == value ? OpState.Applied : OpState.NotApplied; },
        () => { var d = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)); Backup.Keep(bkey, d.TryGetValue(key, out string o) ? o : "\x01absent"); d[key] = value; Reg.Set("HKCU", DxPath, DxName, JoinDx(d), RegistryValueKind.String); },
        () => { var d = ParseDx(Reg.GetStr("HKCU", DxPath, DxName)); if (Backup.TryGet(bkey, out string orig)) { if (orig == "\x01absent") d.Remove(key); else d[key] = orig; Backup.Remove(bkey); } else d.Remove(key);
            // Revert removes the key when no backup exists or when the marker was saved, and
            // deletes the registry value entirely once no pairs remain.
            if (d.Count == 0) Reg.Delete("HKCU", DxPath, DxName); else Reg.Set("HKCU", DxPath, DxName, JoinDx(d), RegistryValueKind.String); });
    }

    // ---------------------------------------------------------- boot ------------------
    public static FuncOp BcdFlag(string element) {
        // Detect treats only an explicit true as applied, so null and false both read as
        // NotApplied. Apply runs Probe.ForgetBcd before checking r.Ok, so it happens even when the
        // call then throws.
        return new FuncOp(() => Probe.BcdFlag(element) == true ? OpState.Applied : OpState.NotApplied,
        () => { ShellResult r = Shell.Run(Shell.Sys("bcdedit.exe"), "/set " + element + " yes", 15000); Probe.ForgetBcd(); if (!r.Ok) throw new Exception("bcdedit falhou: " + r.Output.Trim()); },
        () => { Shell.Run(Shell.Sys("bcdedit.exe"), "/deletevalue " + element, 15000); Probe.ForgetBcd(); });
    }
    public static FuncOp PlatformClockDefault() {
        // Blank BCD output makes the item N/A. The logic is inverted: the item is Applied when
        // useplatformclock is not set to true.
        return new FuncOp(() => { if (string.IsNullOrWhiteSpace(Probe.Bcd())) return OpState.NA; return Probe.BcdFlag("useplatformclock") == true ? OpState.NotApplied : OpState.Applied; },
        () => { if (Probe.BcdFlag("useplatformclock") != true) return;
            // The backup is written before bcdedit runs, so revert can restore the flag even if a
            // later step fails.
            Backup.Keep("BCD|useplatformclock", "yes");
            ShellResult r = Shell.Run(Shell.Sys("bcdedit.exe"), "/deletevalue useplatformclock", 15000); Probe.ForgetBcd();
            if (!r.Ok) throw new Exception("bcdedit falhou: " + r.Output.Trim()); },
        () => { if (!Backup.TryGet("BCD|useplatformclock", out string v)) return;
            // Revert runs only if apply recorded the flag, and sets it back with "true".
            Shell.Run(Shell.Sys("bcdedit.exe"), "/set useplatformclock true", 15000); Backup.Remove("BCD|useplatformclock"); Probe.ForgetBcd(); });
    }

    // ---------------------------------------------------------- mouse / teclado -------
    // Aplica ao vivo (SPI 113) a sensibilidade do mouse gravada no registro, limitada a 1..20.
    public static void ApplyMouseSpeed() {
        // A missing or non-numeric value falls back to 10, then the value is clamped. For example
        // 0 becomes 1 and 35 becomes 20.
        int raw = ParseInt(Reg.GetStr("HKCU", @"Control Panel\Mouse", "MouseSensitivity"), 10);
        try { Native.SystemParametersInfoInt(0x0071, 0, (IntPtr)Math.Max(1, Math.Min(20, raw)), 0x2); } catch {}
    }
    public static void ApplyMouse() {
        // Defaults 6, 10 and 1 apply when a value is missing or not an integer; the three are
        // passed together as one array.
        int t1 = ParseInt(Reg.GetStr("HKCU", @"Control Panel\Mouse", "MouseThreshold1"), 6);
        int t2 = ParseInt(Reg.GetStr("HKCU", @"Control Panel\Mouse", "MouseThreshold2"), 10);
        int sp = ParseInt(Reg.GetStr("HKCU", @"Control Panel\Mouse", "MouseSpeed"), 1);
        try { Native.SystemParametersInfo(0x0004, 0, new[] { t1, t2, sp }, 0x2); } catch {}   // SPI_SETMOUSE pode falhar em silêncio
    }
    public static void ApplyKeyboard() {
        // Delay and speed are read from the registry with defaults 1 and 31; one try covers both
        // calls, so a failure in the first skips the second.
        try {
            Native.SystemParametersInfoInt(0x0017, ParseInt(Reg.GetStr("HKCU", @"Control Panel\Keyboard", "KeyboardDelay"), 1), IntPtr.Zero, 0x2);
            Native.SystemParametersInfoInt(0x000B, ParseInt(Reg.GetStr("HKCU", @"Control Panel\Keyboard", "KeyboardSpeed"), 31), IntPtr.Zero, 0x2);
        } catch {}
    }
    /// <summary>
    /// MenuShowDelay falls back to 400 when missing or non-numeric.
    /// </summary>
    public static void ApplyMenuDelay() { try { Native.SystemParametersInfoInt(0x006B, ParseInt(Reg.GetStr("HKCU", @"Control Panel\Desktop", "MenuShowDelay"), 400), IntPtr.Zero, 0x2); } catch {} }

    // ---------------------------------------------------------- opções condicionais ---

    // Operacao registry so se aplica quando a CHAVE existe; caso contrario eh N/A (nao fabrica).
    public static FuncOp RegIfKey(string hive, string path, string name, int value, int def) {
        var op = new RegOp(hive, path, name, value, RegistryValueKind.DWord, def);
        // Key existence is checked on every call, so if the key disappears after apply, revert
        // becomes a silent no-op.
        return new FuncOp(() => Reg.KeyExists(hive, path) ? op.Detect() : OpState.NA,
                          () => { if (Reg.KeyExists(hive, path)) op.Apply(); },
                          () => { if (Reg.KeyExists(hive, path)) op.Revert(); });
    }
    // Mascara de bits em valor DWORD.
    public static FuncOp DwordBits(string hive, string path, string name, int bits) {
        string key = "BITS|" + hive + "|" + path + "|" + name;
        // A missing or non-DWORD value counts as 0. Detect requires every bit of the mask, so
        // value 0x11 with bits 0x3 is NotApplied.
        return new FuncOp(() => { object o = Reg.Get(hive, path, name); int v = o is int ? (int)o : 0; return ((v & bits) == bits) ? OpState.Applied : OpState.NotApplied; },
        () => { object o = Reg.Get(hive, path, name); Backup.Keep(key, o is int ? ((int)o).ToString() : "absent"); int v = o is int ? (int)o : 0; Reg.Set(hive, path, name, v | bits, RegistryValueKind.DWord); },
        () => { if (Backup.TryGet(key, out string orig)) { if (orig == "absent") Reg.Delete(hive, path, name); else { int ov; if (int.TryParse(orig, out ov)) Reg.Set(hive, path, name, ov, RegistryValueKind.DWord); } Backup.Remove(key); }
            else { object o = Reg.Get(hive, path, name); if (o is int) Reg.Set(hive, path, name, (int)o & ~bits, RegistryValueKind.DWord); } });
    }

    /// <summary>
    /// Returns the first instance subkey under the HPET enum key, or null when none exist.
    /// </summary>
    private static string HpetInstance() { foreach (string k in SubKeys("HKLM", HpetEnum)) return @"ACPI\PNP0103\" + k; return null; }
    /// <summary>
    /// Treats bit 0x1 of ConfigFlags as disabled; a missing value means enabled.
    /// </summary>
    private static bool DeviceDisabled(string instance) { string p = @"SYSTEM\CurrentControlSet\Enum\" + instance; object o = Reg.Get("HKLM", p, "ConfigFlags"); return o is int && ((int)o & 0x1) != 0; }
    private static bool SetDevice(string instance, bool enable) {
        ShellResult r = Shell.Run(Shell.Sys("pnputil.exe"), (enable ? "/enable-device \"" : "/disable-device \"") + instance + "\"", 30000, false, null);
        // The registry state is rechecked instead of trusting pnputil's result; PowerShell is
        // tried only when that state is still wrong.
        if (DeviceDisabled(instance) == !enable) return true;
        // Single quotes are doubled so the instance ID stays inside PowerShell's single-quoted
        // string.
        Shell.PowerShell((enable ? "Enable-PnpDevice" : "Disable-PnpDevice") + " -InstanceId '" + instance.Replace("'", "''") + "' -Confirm:$false -ErrorAction SilentlyContinue", 60000);
        return DeviceDisabled(instance) == !enable;
    }
    public static FuncOp HpetDevice() {
        // Applied means the device is already disabled. Apply records "enabled" before disabling
        // and throws if neither tool worked. Revert enables it regardless of any backup entry.
        return new FuncOp(() => { string i = HpetInstance(); if (i == null) return OpState.NA; return DeviceDisabled(i) ? OpState.Applied : OpState.NotApplied; },
        () => { string i = HpetInstance(); if (i == null || DeviceDisabled(i)) return;
            Backup.Keep("DEV|" + i, "enabled");
            if (!SetDevice(i, false)) throw new Exception("O Windows não deixou desativar o HPET."); },
        () => { string i = HpetInstance(); if (i == null) return; SetDevice(i, true); Backup.Remove("DEV|" + i); });
    }
    private static List<string> NvTasks() {
        var list = new List<string>();
        // Lists all tasks as CSV without a header, then keeps names that contain one of four
        // substrings, ignoring case.
        ShellResult r = Shell.Run(Shell.Sys("schtasks.exe"), "/Query /FO CSV /NH", 30000);
        foreach (string line in (r.Output ?? string.Empty).Split('\n')) {
            string L = line.Trim();
            // Task rows start with a quoted path beginning with a backslash; other lines, such as
            // blanks, are skipped.
            if (!L.StartsWith("\"\\")) continue;
            // Takes the text between the first quote and the next one. Example:
            // "\"\\Folder\\NvTmMon_1\",\"N/A\"" gives "\Folder\NvTmMon_1".
            string name = L.Substring(1, L.IndexOf('"', 1) - 1);
            if (name.IndexOf("NvTmRep", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("NvTmMon", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("NvProfileUpdater", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("NvDriverUpdateCheck", StringComparison.OrdinalIgnoreCase) >= 0)
                if (!list.Contains(name)) list.Add(name);
        }
        return list;
    }
    public static FuncOp NvidiaTelemetry() {
        // Lazily fills the shared static cache on first use.
        Func<List<string>> list = () => nvCache ?? (nvCache = NvTasks());
        return new FuncOp(() => {
            List<string> tasks = list(); if (tasks.Count == 0) return OpState.NA;
            // Tasks whose own detect reports N/A are ignored; if every task is N/A, the whole item
            // is N/A.
            var states = tasks.Select(x => new TaskOp(x)).Select(o => o.Detect()).Where(x => x != OpState.NA).ToList();
            if (states.Count == 0) return OpState.NA;
            return states.All(x => x == OpState.Applied) ? OpState.Applied : OpState.NotApplied;
        }, () => { foreach (string t in list()) new TaskOp(t).Apply(); },
           () => { foreach (string t in list()) { string ig; if (Backup.TryGet("TASK|" + t, out ig)) new TaskOp(t).Revert(); } });
    }

    /// <summary>
    /// Null, empty and non-numeric text all return def.
    /// </summary>
    private static int ParseInt(string s, int def) { int v; return int.TryParse(s, out v) ? v : def; }
}
}   // namespace Ixnero
