/*
 * Creates and checks activation keys that are tied to one PC. A key is built from a short payload
 * holding a version tag, an expiry counter and a flags byte. That payload is signed with Ecc
 * together with the normalized PC ID, and the result is written as URL-safe Base64 after the
 * prefix. Check reverses these steps, verifies the signature and then compares the expiry with the
 * current time. A second key form, Hippo, is only normalized, masked and hashed here. The chosen
 * key is read from, saved to or deleted from Paths.LicenseFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

namespace Ixnero {
// ============== Chave de ativação ==============
public static class License {
    // A key assina o ID do PC junto com o payload, permitindo verificação offline.
    public const string Prefix = "IXNERO-";

    /// <summary>
    /// Both expiry counters count from this UTC instant: version 1 keys count days and version 2
    /// keys count minutes.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The signed bytes bind the payload to the normalized PC ID, so a key fails verification on
    /// any PC whose ID normalizes differently.
    /// </summary>
    private static byte[] Message(string hwid, byte[] payload) {
        byte[] prefix = Encoding.UTF8.GetBytes("IXNERO-VIP|" + Hwid.Normalize(hwid) + "|");
        byte[] msg = new byte[prefix.Length + payload.Length];
        Buffer.BlockCopy(prefix, 0, msg, 0, prefix.Length);
        Buffer.BlockCopy(payload, 0, msg, prefix.Length, payload.Length);
        return msg;
    }

    /// <summary>
    /// The encoding uses no padding. A 70-byte blob gives 94 characters, and FromB64Url adds "=="
    /// back because 94 is not a multiple of 4.
    /// </summary>
    public static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static byte[] FromB64Url(string s) {
        s = s.Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += "=";
        return Convert.FromBase64String(s);
    }
    /// <summary>
    /// All whitespace is removed first, then a leading prefix in any letter case, so " ixnero-AB
    /// CD" becomes "ABCD". A null key gives an empty string.
    /// </summary>
    public static string Clean(string key) {
        if (key == null) return string.Empty;
        StringBuilder sb = new StringBuilder();
        foreach (char c in key) if (!char.IsWhiteSpace(c)) sb.Append(c);
        string x = sb.ToString();
        if (x.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) x = x.Substring(Prefix.Length);
        return x;
    }

    // ---- Hippo: 20 caracteres de um alfabeto sem ambiguidade ----
    public const string HippoPrefix = "HIPPO-";
    private const string CodeAlphabet = "ACDEFHJKMNPRTWXY34679";

    public static bool IsHippo(string key) {
        return key != null && key.Trim().StartsWith("HIPPO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Letters are upper-cased and the leading "HIPPO" is dropped. Any character outside
    /// CodeAlphabet, such as a dash or space, is discarded. Exactly 20 characters must remain, or
    /// the result is empty. Otherwise it is rebuilt as HIPPO- followed by four groups of five.
    /// </summary>
    public static string NormalizeHippo(string key) {
        if (key == null) return string.Empty;
        string x = key.Trim().ToUpperInvariant();
        if (x.StartsWith("HIPPO")) x = x.Substring(5);
        StringBuilder sb = new StringBuilder();
        foreach (char c in x) if (CodeAlphabet.IndexOf(c) >= 0) sb.Append(c);
        string y = sb.ToString();
        if (y.Length != 20) return string.Empty;
        return HippoPrefix + y.Substring(0, 5) + "-" + y.Substring(5, 5)
             + "-" + y.Substring(10, 5) + "-" + y.Substring(15, 5);
    }

    /// <summary>
    /// A Hippo key shows its first group (the first 11 characters) and its last group. Any other
    /// key shows the first 6 and last 4 characters of its cleaned body, but only when the body is
    /// longer than 10.
    /// </summary>
    public static string Masked(string key) {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        if (IsHippo(key)) {
            string h = NormalizeHippo(key);
            return h.Length > 0 ? h.Substring(0, 11) + "-•••••-•••••-" + h.Substring(h.Length - 5) : string.Empty;
        }
        string raw = Clean(key);
        return Prefix + (raw.Length > 10 ? raw.Substring(0, 6) + "•••" + raw.Substring(raw.Length - 4) : raw);
    }

    /// <summary>
    /// The ID is the first 16 bytes of a SHA-256 hash, written as 32 hex characters. A Hippo key
    /// hashes "HIPPO:" plus its 20 code characters, and any other key hashes its cleaned body.
    /// </summary>
    public static string KeyId(string key) {
        if (IsHippo(key)) {
            string h = NormalizeHippo(key);
            using (SHA256 sha = SHA256.Create()) {
                byte[] hh = sha.ComputeHash(Encoding.UTF8.GetBytes("HIPPO:" + h.Replace("-", string.Empty).Substring(5)));
                StringBuilder sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(hh[i].ToString("x2"));
                return sb.ToString();
            }
        }
        using (SHA256 sha = SHA256.Create()) {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Clean(key)));
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// A null expiry means a lifetime key. The time is added only when the local expiry is at least
    /// one minute past midnight.
    /// </summary>
    public static string ValidityText(DateTime? expiresUtc) {
        if (!expiresUtc.HasValue) return "Vitalícia";
        DateTime local = expiresUtc.Value.ToLocalTime();
        return "Até " + local.ToString("dd/MM/yyyy") + (local.TimeOfDay.TotalMinutes >= 1 ? " às " + local.ToString("HH:mm") : string.Empty);
    }

    // Vencimento por instante, com granularidade de 1 minuto.
    public static string CreateUntil(string hwid, DateTime? expiresUtc, int flags, BigInteger privateKey) {
        uint min = 0;
        if (expiresUtc.HasValue) {
            // Rounding up and clamping to the range 1 through uint.MaxValue keeps a given expiry
            // from ever becoming 0, which would mean lifetime. For example, 30 seconds past
            // 2025-01-02 00:00 UTC gives 1440.5, which becomes 1441.
            double m = Math.Ceiling((expiresUtc.Value.ToUniversalTime() - Epoch).TotalMinutes);
            min = (uint)Math.Max(1, Math.Min(4294967295.0, m));
        }
        // The version 2 layout is the tag 2, then the minutes in four big-endian bytes, then the
        // low 8 bits of flags.
        byte[] payload = new byte[] {2, (byte)(min >> 24), (byte)(min >> 16), (byte)(min >> 8), (byte)min, (byte)flags};
        byte[] sig = Ecc.Sign(Message(hwid, payload), privateKey);
        byte[] blob = new byte[payload.Length + sig.Length];
        Buffer.BlockCopy(payload, 0, blob, 0, payload.Length);
        Buffer.BlockCopy(sig, 0, blob, payload.Length, sig.Length);
        return Prefix + B64Url(blob);
    }

    public static string Create(string hwid, int days, int flags, BigInteger privateKey) {
        ushort day = 0;
        if (days > 0) {
            // The expiry is midnight UTC on the day days+1 after today. For example, starting
            // 2025-01-10 with 30 days gives 2025-02-10, which is day 40. A days value of zero or
            // less leaves the counter at 0, which means lifetime.
            DateTime exp = DateTime.UtcNow.Date.AddDays(days + 1);
            day = (ushort)Math.Min(65535, Math.Max(1, (int)(exp - Epoch).TotalDays));
        }
        byte[] payload = new byte[] { 0x01, (byte)(day >> 8), (byte)(day & 0xFF), (byte)flags };
        byte[] sig = Ecc.Sign(Message(hwid, payload), privateKey);
        byte[] blob = new byte[payload.Length + sig.Length];
        Buffer.BlockCopy(payload, 0, blob, 0, payload.Length);
        Buffer.BlockCopy(sig, 0, blob, payload.Length, sig.Length);
        return Prefix + B64Url(blob);
    }

    public static LicenseInfo Check(string key, string hwid, BigInteger qx, BigInteger qy) {
        LicenseInfo info = new LicenseInfo();
        info.Key = key ?? string.Empty;
        byte[] all;
        try { all = FromB64Url(Clean(key)); }
        catch { info.Error = "Key em formato inválido. Copie e cole a key completa."; return info; }
        // The blob length must equal the payload plus a 64-byte signature: 68 bytes with tag 1, or
        // 70 bytes with tag 2. Any other length is rejected before verification.
        int pl = all.Length == 68 && all[0] == 1 ? 4 : (all.Length == 70 && all[0] == 2 ? 6 : 0);
        if (pl == 0) { info.Error = "Key em formato inválido. Copie e cole a key completa."; return info; }
        byte[] payload = new byte[pl]; Buffer.BlockCopy(all, 0, payload, 0, pl);
        // Ecc.Verify receives the whole blob and uses pl as the offset where the signature starts.
        if (!Ecc.Verify(Message(hwid, payload), all, pl, qx, qy)) { info.Error = "Essa key não é válida para este PC. Confira se o ID do PC que você mandou está certo."; return info; }
        info.Version = payload[0];
        if (info.Version == 1) {
            int day = (payload[1] << 8) | payload[2]; info.Flags = payload[3];
            if (day != 0) info.Expires = Epoch.AddDays(day);
        } else {
            uint m = ((uint)payload[1] << 24) | ((uint)payload[2] << 16) | ((uint)payload[3] << 8) | (uint)payload[4];
            info.Flags = payload[5];
            if (m != 0) info.Expires = Epoch.AddMinutes(m);
        }
        // An expired key still returns its Version, Flags and Expires values, but Valid stays
        // false.
        if (info.Expires.HasValue && DateTime.UtcNow > info.Expires.Value) { info.Error = "Sua licença venceu em " + info.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "."; return info; }
        info.Valid = true; return info;
    }
    public static LicenseInfo Check(string key) { return Check(key, Hwid.Get(), LicenseKeys.Qx, LicenseKeys.Qy); }

    public static string Stored() { try { return File.Exists(Paths.LicenseFile) ? File.ReadAllText(Paths.LicenseFile).Trim() : null; } catch { return null; } }
    /// <summary>
    /// A Hippo key is stored in its normalized form, and any other key is stored with the prefix
    /// added back to its cleaned body.
    /// </summary>
    public static void Save(string key) { Directory.CreateDirectory(Path.GetDirectoryName(Paths.LicenseFile)); File.WriteAllText(Paths.LicenseFile, IsHippo(key) ? NormalizeHippo(key) : Prefix + Clean(key)); }
    public static void Remove() { try { File.Delete(Paths.LicenseFile); } catch { } }
}

}
