using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>
    /// Escrita de registro com a chance que a oficial não tem: chaves com ACL morta,
    /// nas quais nem o perfil do Administrador abre para escrita. RegCreateKeyEx com
    /// REG_OPTION_BACKUP_RESTORE concede acesso por PRIVILÉGIO (ignora a ACL) —
    /// o mesmo mecanismo de robocopy /B.
    /// </summary>
    public static class ForceReg
    {
        private const int REG_OPTION_BACKUP_RESTORE = 0x4;
        private const int KEY_ALL_ACCESS = 0xF003F;
        private const int KEY_WOW64_64KEY = 0x0100;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, string subKey, int reserved, string cls,
            int options, int sam, IntPtr sec, out UIntPtr result, out int disposition);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(UIntPtr hKey, string name, int reserved, int type, byte[] data, int size);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValue(UIntPtr hKey, string name);
        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(UIntPtr hKey);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(UIntPtr hKey, string name, IntPtr reserved, out int type, byte[] data, ref int size);

        private static UIntPtr HiveHandle(string hive)
        {
            return hive == "HKCU" ? new UIntPtr(0x80000001u) : new UIntPtr(0x80000002u);
        }

        private static bool Open(string hive, string path, out UIntPtr key)
        {
            key = UIntPtr.Zero;
            try
            {
                Native.EnablePrivilege("SeBackupPrivilege");
                Native.EnablePrivilege("SeRestorePrivilege");
                int disp;
                int rc = RegCreateKeyEx(HiveHandle(hive), path, 0, null, REG_OPTION_BACKUP_RESTORE,
                    KEY_ALL_ACCESS | KEY_WOW64_64KEY, IntPtr.Zero, out key, out disp);
                return rc == 0;
            }
            catch { return false; }
        }

        public static bool Set(string hive, string path, string name, object value, RegistryValueKind kind)
        {
            UIntPtr k;
            if (!Open(hive, path, out k)) return false;
            try
            {
                byte[] data; int type;
                switch (kind)
                {
                    case RegistryValueKind.DWord: type = 4; data = BitConverter.GetBytes(Convert.ToInt32(value)); break;
                    case RegistryValueKind.QWord: type = 11; data = BitConverter.GetBytes(Convert.ToInt64(value)); break;
                    case RegistryValueKind.Binary: type = 3; data = (byte[])value; break;
                    case RegistryValueKind.ExpandString: type = 2; data = System.Text.Encoding.Unicode.GetBytes(value + "\0"); break;
                    case RegistryValueKind.MultiString: type = 7; data = System.Text.Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0"); break;
                    default: type = 1; data = System.Text.Encoding.Unicode.GetBytes(value + "\0"); break;
                }
                return RegSetValueEx(k, name, 0, type, data, data.Length) == 0;
            }
            catch { return false; }
            finally { RegCloseKey(k); }
        }

        public static object Get(string hive, string path, string name)
        {
            UIntPtr k;
            if (!Open(hive, path, out k)) return null;
            try
            {
                int type, size = 0;
                if (RegQueryValueEx(k, name, IntPtr.Zero, out type, null, ref size) != 0) return null;
                byte[] data = new byte[Math.Max(size, 1)];
                if (RegQueryValueEx(k, name, IntPtr.Zero, out type, data, ref size) != 0) return null;
                switch (type)
                {
                    case 4: return size >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                    case 11: return size >= 8 ? BitConverter.ToInt64(data, 0) : 0L;
                    case 3: var b = new byte[size]; Buffer.BlockCopy(data, 0, b, 0, size); return b;
                    case 7: return System.Text.Encoding.Unicode.GetString(data, 0, size).TrimEnd('\0').Split('\0');
                    default: return System.Text.Encoding.Unicode.GetString(data, 0, size).TrimEnd('\0');
                }
            }
            catch { return null; }
            finally { RegCloseKey(k); }
        }

        public static bool Delete(string hive, string path, string name)
        {
            UIntPtr k;
            if (!Open(hive, path, out k)) return false;
            try { int rc = RegDeleteValue(k, name); return rc == 0 || rc == 2; }
            catch { return false; }
            finally { RegCloseKey(k); }
        }
    }
}
