using System;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace Ixnero
{
    public static partial class Reg
    {
        /// <summary>
        /// Uma camada fina sobre o RegistryKey com os recursos que faltavam:
        /// saber se a chave ou o valor EXISTIA antes (o RegistryKey devolve null
        /// nos dois casos), guardar o tipo do valor e serializá-lo. Sem isso não
        /// dá para ter restauração confiável — e sem restauração toda otimização
        /// fica sem volta.
        /// </summary>
        public static RegistryKey Root(string hive)
        {
            RegistryHive h = hive == "HKCU" ? RegistryHive.CurrentUser :
                             hive == "HKCR" ? RegistryHive.ClassesRoot : RegistryHive.LocalMachine;
            return RegistryKey.OpenBaseKey(h, RegistryView.Registry64);
        }

        public static RegistryValueKind Kind(string hive, string path, string name)
        {
            try
            {
                using (var root = Root(hive))
                using (var k = root.OpenSubKey(path, false))
                    return k == null ? RegistryValueKind.Unknown : k.GetValueKind(name);
            }
            catch { return RegistryValueKind.Unknown; }
        }

        public static bool KeyExists(string hive, string path)
        {
            try
            {
                using (var root = Root(hive))
                using (var k = root.OpenSubKey(path, false))
                    return k != null;
            }
            catch { return false; }
        }

        public static int GetInt(string hive, string path, string name, int def)
        {
            object v = Get(hive, path, name);
            if (v is int) return (int)v;
            if (v is long) return (int)(long)v;
            int n;
            if (v is string && int.TryParse((string)v, out n)) return n;
            return def;
        }

        public static string GetStr(string hive, string path, string name)
        {
            object v = Get(hive, path, name);
            return v == null ? null : v.ToString();
        }

        /// <summary>
        /// Remove a subchave pedida e, em seguida, as do caminho acima que ficaram
        /// vazias — até um limite de níveis, nunca chegando à chave de primeiro nível.
        /// </summary>
        public static void DeleteIfEmpty(string hive, string path, int levels)
        {
            try
            {
                using (var root = Root(hive))
                {
                    string p = path;
                    for (int i = 0; i < levels && p.Contains("\\"); i++)
                    {
                        using (var k = root.OpenSubKey(p, false))
                        {
                            if (k == null) { p = p.Substring(0, p.LastIndexOf('\\')); continue; }
                            if (k.ValueCount > 0 || k.SubKeyCount > 0) return;
                        }
                        root.DeleteSubKey(p, false);
                        p = p.Substring(0, p.LastIndexOf('\\'));
                    }
                }
            }
            catch { }
        }

        /// <summary>Quantos níveis de um caminho ainda não existem — ou seja, quantos
        /// um DeleteIfEmpty chamado logo após a criação teria de apagar.</summary>
        public static int MissingLevels(string hive, string path)
        {
            int n = 0;
            string p = path;
            while (p.Length > 0 && !KeyExists(hive, p))
            {
                n++;
                int i = p.LastIndexOf('\\');
                if (i < 0) break;
                p = p.Substring(0, i);
            }
            return n;
        }

        public static string Serialize(object v, RegistryValueKind kind)
        {
            if (v == null) return "absent";
            switch (kind)
            {
                case RegistryValueKind.DWord: return "D|" + Convert.ToInt32(v).ToString(CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return "Q|" + Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture);
                case RegistryValueKind.Binary: return "B|" + Convert.ToBase64String((byte[])v);
                case RegistryValueKind.MultiString: return "M|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\0", (string[])v)));
                case RegistryValueKind.ExpandString: return "E|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(v.ToString()));
                default: return "S|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(v.ToString()));
            }
        }

        public static bool Deserialize(string s, out object value, out RegistryValueKind kind)
        {
            value = null; kind = RegistryValueKind.Unknown;
            if (string.IsNullOrEmpty(s) || s == "absent") return false;
            string d = s.Substring(0, 1), body = s.Length > 2 ? s.Substring(2) : string.Empty;
            switch (d)
            {
                case "D": kind = RegistryValueKind.DWord; value = int.Parse(body, CultureInfo.InvariantCulture); break;
                case "Q": kind = RegistryValueKind.QWord; value = long.Parse(body, CultureInfo.InvariantCulture); break;
                case "B": kind = RegistryValueKind.Binary; value = Convert.FromBase64String(body); break;
                case "M": kind = RegistryValueKind.MultiString; value = Encoding.UTF8.GetString(Convert.FromBase64String(body)).Split('\0'); break;
                case "E": kind = RegistryValueKind.ExpandString; value = Encoding.UTF8.GetString(Convert.FromBase64String(body)); break;
                default: kind = RegistryValueKind.String; value = Encoding.UTF8.GetString(Convert.FromBase64String(body)); break;
            }
            return true;
        }

        /// <summary>Compara sem se perder com int x long x bool gravado como 1/0.</summary>
        public static bool ValueEquals(object cur, object want)
        {
            if (cur == null || want == null) return cur == null && want == null;
            if (want is int) return cur is int ? (int)cur == (int)want
                                    : cur is long ? (int)(long)cur == (int)want
                                    : cur is string && int.TryParse((string)cur, out int n) && n == (int)want;
            if (want is long) return cur is long ? (long)cur == (long)want : false;
            if (want is byte[]) { var c = cur as byte[]; var w = (byte[])want; return c != null && System.Linq.Enumerable.SequenceEqual(c, w); }
            if (want is string[]) { var c = cur as string[]; var w = (string[])want; return c != null && System.Linq.Enumerable.SequenceEqual(c, w); }
            return string.Equals(cur.ToString(), want.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
