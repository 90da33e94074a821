/*
 * Derives a machine fingerprint by reading hardware identifiers through WMI, dropping placeholder
 * values, and hashing the tagged remainder with SHA-256. The hash becomes a 16-character code from
 * a 16-letter alphabet, grouped in fours. Get caches the result for the process; Normalize and
 * LooksValid bring typed codes into the same shape.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Ixnero
{
    // Stable machine fingerprint, formatted like a license key (XXXX-XXXX-XXXX-XXXX).
    public static class Hwid
    {
        /// <summary>
        /// Exactly 16 letters, so each 4-bit nibble indexes one character.
        /// </summary>
        const string Alphabet = "ACDEFHJKMNPRTWXY";
        static string cached;

        /// <summary>
        /// Returns the first non-empty trimmed value across all instances, or empty when the query
        /// fails or finds none.
        /// </summary>
        static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v != null) { string t = v.ToString().Trim(); if (t.Length > 0) return t; }
                    }
            }
            catch { }
            return string.Empty;
        }

        static bool Junk(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return true;
            string u = v.Trim().ToUpperInvariant();
            string[] junk = { "DEFAULT STRING", "TO BE FILLED BY O.E.M.", "NONE", "NOT APPLICABLE", "0",
                              "SYSTEM SERIAL NUMBER", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
                              "00000000-0000-0000-0000-000000000000", "03000200-0400-0500-0006-000700080009", "N/A", "123456789" };
            // Also treats any value made only of '0', '-' and 'F' as filler, e.g. 'FFFF-0000'.
            return junk.Contains(u) || u.Trim('0','-','F').Length == 0;
        }

        public static string Get()
        {
            if (cached != null) return cached;
            var raw = new StringBuilder();
            string board = Wmi("Win32_ComputerSystemProduct", "UUID");
            string baseSerial = Wmi("Win32_BaseBoard", "SerialNumber");
            string baseProduct = Wmi("Win32_BaseBoard", "Product");
            string cpu = Wmi("Win32_Processor", "ProcessorId");
            if (!Junk(board)) raw.Append("U:").Append(board.ToUpperInvariant()).Append('|');
            if (!Junk(baseSerial)) raw.Append("B:").Append(baseSerial.ToUpperInvariant()).Append('|');
            if (!Junk(baseProduct)) raw.Append("P:").Append(baseProduct.ToUpperInvariant()).Append('|');
            if (!Junk(cpu)) raw.Append("C:").Append(cpu.ToUpperInvariant()).Append('|');
            // Under 12 characters means at most one short identifier survived, e.g. only 'P:X1|',
            // so the registry MachineGuid is added.
            if (raw.Length < 12)
            {
                // Fallback registry GUID (resets on reinstall, but better than nothing).
                try
                {
                    using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string g = k == null ? null : k.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrEmpty(g)) raw.Append("G:").Append(g.ToUpperInvariant()).Append('|');
                    }
                }
                catch { }
            }
            // The machine name is the last resort, so the hash input is never empty.
            if (raw.Length == 0) raw.Append("N:").Append(Environment.MachineName.ToUpperInvariant());
            byte[] digest;
            // Any change in which identifiers survive, or in their text, changes the whole code.
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes("PTR-HWID-v1|" + raw));
            cached = Encode(digest, 16);
            return cached;
        }

        static string Encode(byte[] data, int chars)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (sb.Length < chars)
            {
                // Each byte yields two characters, high nibble first, so 16 characters use the
                // first 8 digest bytes; e.g. 0x3A gives 'E' then 'P'.
                sb.Append(Alphabet[data[i] >> 4]);
                if (sb.Length < chars) sb.Append(Alphabet[data[i] & 0xF]);
                i++;
            }
            string s = sb.ToString();
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }

        public static string Normalize(string s)
        {
            if (s == null) return string.Empty;
            var sb = new StringBuilder();
            // Drops dashes, spaces and any character outside the alphabet, e.g. 'acde fhjk-mnpr
            // twxy' becomes 'ACDE-FHJK-MNPR-TWXY'; other lengths come back without dashes.
            foreach (char c in s.ToUpperInvariant()) if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
            string t = sb.ToString();
            if (t.Length != 16) return t;
            return t.Substring(0, 4) + "-" + t.Substring(4, 4) + "-" + t.Substring(8, 4) + "-" + t.Substring(12, 4);
        }

        /// <summary>
        /// A 16-letter code becomes 19 characters with its three dashes.
        /// </summary>
        public static bool LooksValid(string s) { return Normalize(s).Length == 19; }
    }

}
