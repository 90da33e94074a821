/*
 * Gathers machine facts into static fields: LoadStatic reads quick registry and API values, and
 * LoadSlow runs WMI queries for the GPU, cores, BitLocker and disk type, then sets Loaded. Every
 * probe swallows its own exceptions, so a failed probe leaves that field at its initial
 * placeholder or zero. Tweak reads Build for its MinBuild check and BitLockerOn to skip some
 * tweaks. CpuUsage keeps the previous sample in static fields, so each call measures the interval
 * since the last one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ixnero
{
    public static class SysInfo
    {
        public static string Cpu = "Detectando...";
        public static string Gpu = "Detectando...";
        public static int Cores = 0, Threads = 0;
        public static string Os = "Windows", Board = "";
        public static int Build = 0;
        public static ulong RamTotal = 0;
        public static bool Laptop = false;
        public static bool Win11 = false;
        public static bool? SystemSsd = null;   // null = nao deu pra determinar
        public static bool BitLockerOn = false;

        public static bool Loaded = false;

        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

        /// <summary>
        /// Gives -1 when the name is unknown or not yet detected, otherwise a tier from 0 to 2
        /// taken from the vendor and model number. For NVIDIA GeForce RTX 3060, 3060 % 100 = 60
        /// gives 2, while an RTX 3050 gives 50 and so 1.
        /// </summary>
        public static int GpuTier
        {
            get
            {
                string g = (Gpu ?? "").ToUpperInvariant();
                // PLACA DE VÍDEO is the upper-cased fallback name that LoadSlow stores when no
                // adapter was found.
                if (g.Length == 0 || g.StartsWith("DETECTANDO") || g == "PLACA DE VÍDEO") return -1;
                // Only the first match counts, and \s* also accepts names written without a space,
                // such as RTX3060.
                Match num = Regex.Match(g, @"(RTX|GTX|GT|MX|RX)\s*(\d{3,4})");
                if (g.Contains("NVIDIA"))
                {
                    if (!num.Success) return 1;
                    int n = int.Parse(num.Groups[2].Value);
                    string seg = num.Groups[1].Value;
                    if (seg == "GT" || seg == "MX") return 0;
                    // GTX 1070 to 1599 gives 2, GTX 1060 and the 1600 series give 1, and anything
                    // lower gives 0. For example, GTX 1660 fails the first range and gives 1.
                    if (seg == "GTX") return (n >= 1070 && n < 1600) ? 2 : (n >= 1060 ? 1 : 0);
                    if (seg == "RTX") return (n % 100 >= 60) ? 2 : 1;
                    return 1;
                }
                if (g.Contains("RADEON") || g.Contains("AMD"))
                {
                    if (!num.Success) return 0;
                    int n = int.Parse(num.Groups[2].Value);
                    // Examples: RX 580 is below 1000 and at least 570, so 1. RX 6700 gives 2 and
                    // RX 6500 gives 0. RX 7600 falls to the last line, where 7600 % 1000 = 600
                    // gives 2. RX 9070 has 70 ≥ 60, so 2.
                    if (n < 1000) return n >= 570 ? 1 : 0;
                    if (n >= 5000 && n < 6000) return n >= 5600 ? 1 : 0;
                    if (n >= 6000 && n < 7000) return n >= 6600 ? 2 : (n >= 6500 ? 0 : 1);
                    if (n >= 9000) return (n % 100 >= 60) ? 2 : 1;
                    return (n % 1000 >= 600) ? 2 : 1;
                }
                // Intel Arc gives 1 and other Intel graphics give 0. Unknown vendors give -1.
                if (g.Contains("INTEL")) return (g.Contains(" ARC") || g.Contains("ARC(")) ? 1 : 0;
                return -1;
            }
        }

        public static void LoadStatic()
        {
            try
            {
                // The name comes from the first processor entry in the registry, with runs of
                // whitespace collapsed. Threads is the logical processor count.
                Cpu = (Reg.GetStr("HKLM", @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "Processador").Trim();
                Cpu = Regex.Replace(Cpu, @"\s+", " ");
                Threads = Environment.ProcessorCount;
            }
            catch { }
            try
            {
                string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                // A missing or non-numeric build leaves Build at 0, which Tweak.Refresh treats as
                // unknown rather than as too old.
                int.TryParse(Reg.GetStr("HKLM", cv, "CurrentBuild") ?? "0", out Build);
                Win11 = Build >= 22000;
                string prod = Reg.GetStr("HKLM", cv, "ProductName") ?? "Windows";
                // The product name is rewritten to say Windows 11 whenever the build is 22000 or
                // higher.
                if (Win11) prod = prod.Replace("Windows 10", "Windows 11");
                string disp = Reg.GetStr("HKLM", cv, "DisplayVersion") ?? Reg.GetStr("HKLM", cv, "ReleaseId") ?? "";
                Os = (prod + " " + disp).Trim();
            }
            catch { }
            try
            {
                Native.MEMORYSTATUSEX ms = new Native.MEMORYSTATUSEX();
                if (Native.GlobalMemoryStatusEx(ms)) RamTotal = ms.ullTotalPhys;
            }
            catch { }
            // A laptop is assumed whenever a battery is reported and its charge status is known.
            try { Laptop = SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery && SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.Unknown; } catch { }
        }

        public static void LoadSlow()
        {
            try
            {
                List<string> gpus = new List<string>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = (o["Name"] ?? "").ToString().Trim();
                        // Adapters with Basic Display, Remote, Parsec or Virtual in the name are
                        // left out.
                        if (n.Length > 0 && !n.Contains("Basic Display") && !n.Contains("Remote") && !n.Contains("Parsec") && !n.Contains("Virtual"))
                            gpus.Add(n);
                    }
                // A discrete-looking name wins over the first listed adapter; with Intel and
                // NVIDIA both present, the NVIDIA name is kept.
                string main = gpus.FirstOrDefault(n => n.Contains("NVIDIA") || n.Contains("Radeon RX") || n.Contains("Arc"));
                Gpu = main ?? gpus.FirstOrDefault() ?? "Placa de vídeo";
            }
            catch { Gpu = "Placa de vídeo"; }

            try
            {
                // Cores is summed over every processor row the query returns.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get()) Cores += Convert.ToInt32(o["NumberOfCores"]);
            }
            catch { }

            // BitLocker costuma causar recovery ao mexer em boot.
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                        "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string dl = (o["DriveLetter"] ?? "").ToString();
                        // Only the volume whose drive letter matches the system drive (C: from
                        // C:\) sets BitLockerOn, and a ProtectionStatus of 1 counts as on.
                        if (dl.Equals(Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            BitLockerOn = Convert.ToInt32(o["ProtectionStatus"]) == 1;
                    }
            }
            catch { }

            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                        "SELECT MediaType, DeviceId FROM MSFT_PhysicalDisk"))
                {
                    // A single disk decides directly. With several disks the system disk is not
                    // picked out, so the result is true only if every disk reports 4, otherwise
                    // null; for example, types 4 and 3 give null.
                    List<int> d = new List<int>();
                    foreach (ManagementObject o in s.Get()) d.Add(Convert.ToInt32(o["MediaType"]));
                    // 4=SSD 3=HDD 0=desconhecido.
                    if (d.Count == 1) SystemSsd = d[0] == 4 ? true : (d[0] == 3 ? (bool?)false : null);
                    else if (d.Count > 1) SystemSsd = d.All(t => t == 4) ? (bool?)true : null;
                }
            }
            catch { }
            // Loaded is set even when some or all of the queries above failed.
            Loaded = true;
        }

        /// <summary>
        /// Rounded to whole GiB: for example, 17,045,651,456 bytes is 15.875, which rounds to 16
        /// GB.
        /// </summary>
        public static string RamText { get { return RamTotal == 0 ? "RAM" : Math.Round(RamTotal / 1024.0 / 1024 / 1024) + " GB"; } }
        /// <summary>
        /// If the call throws, the 32-bit tick count is used instead, masked so it is never
        /// negative.
        /// </summary>
        public static TimeSpan Uptime { get { try { return TimeSpan.FromMilliseconds(GetTickCount64()); } catch { return TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue); } } }

        static ulong lastIdle, lastTotal;
        /// <summary>
        /// Busy time is the total delta minus the idle delta, because the kernel time returned by
        /// GetSystemTimes includes idle time. For example, dt 1000 and di 250 give 75%. The first
        /// call compares against zero and so measures since boot.
        /// </summary>
        public static float CpuUsage()
        {
            try
            {
                Native.FILETIME idle, kern, user;
                if (!Native.GetSystemTimes(out idle, out kern, out user)) return 0;
                ulong total = kern.V + user.V, i = idle.V;
                ulong dt = total - lastTotal, di = i - lastIdle;
                lastTotal = total; lastIdle = i;
                if (dt == 0) return 0;
                return Math.Max(0, Math.Min(100, (dt - di) * 100.0f / dt));
            }
            catch { return 0; }
        }
        public static void Ram(out ulong total, out ulong avail)
        {
            total = 0; avail = 0;
            try { Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX(); if (Native.GlobalMemoryStatusEx(m)) { total = m.ullTotalPhys; avail = m.ullAvailPhys; } }
            catch { }
        }
        /// <summary>
        /// Both disk figures are for the drive that holds the system directory and read 0 when the
        /// query fails.
        /// </summary>
        public static long FreeDisk() { try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace; } catch { return 0; } }
        public static long TotalDisk() { try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).TotalSize; } catch { return 0; } }

        // LISTAS DE PÁGINAS DE MEMÓRIA via NtQuerySystemInformation
        public static bool MemoryLists(out long standby, out long free, out long modified)
        {
            // Reads the page counts into a buffer of 24 pointer-sized slots and converts them to
            // bytes with the system page size. Slots 0 and 1 add up to free, slot 2 is modified,
            // and slots 5 to 12 add up to standby. For example, 1000 standby pages of 4096 bytes
            // give 4,096,000.
            standby = free = modified = 0;
            try
            {
                // The result of enabling the privilege is ignored; a failing query then returns
                // false below.
                Native.EnablePrivilege("SeProfileSingleProcessPrivilege");
                const int len = 24;
                int size = IntPtr.Size * len;
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    int ret;
                    if (Native.NtQuerySystemInformation(80, buf, size, out ret) != 0) return false;
                    long ps = Environment.SystemPageSize;
                    // Each slot is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one, so the
                    // read width follows IntPtr.Size.
                    Func<int, long> rd = i => IntPtr.Size == 8 ? Marshal.ReadInt64(buf, i * 8) : Marshal.ReadInt32(buf, i * 4);
                    long zero = rd(0), freeL = rd(1), modL = rd(2);
                    long stby = 0;
                    for (int i = 0; i < 8; i++) stby += rd(5 + i);
                    standby = stby * ps; free = (zero + freeL) * ps; modified = modL * ps;
                    return true;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { return false; }
        }
    }
}
