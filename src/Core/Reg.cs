using System;
using Microsoft.Win32;

namespace Ixnero
{
    // Leitura, escrita e remoção de valores (o resto da classe está em Core/Registry.cs).
    public static partial class Reg
    {
        /// <summary>O valor, ou null quando a chave ou o valor não existem.</summary>
        public static object Get(string hive, string path, string name)
        {
            try
            {
                using (var root = Root(hive))
                using (var k = root.OpenSubKey(path, false))
                    return k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch { return null; }
        }

        /// <summary>Cria a chave se faltar. Se o Windows recusar a escrita normal, tenta pelo privilégio de backup.</summary>
        public static void Set(string hive, string path, string name, object value, RegistryValueKind kind)
        {
            try
            {
                using (var root = Root(hive))
                using (var k = root.CreateSubKey(path))
                    k.SetValue(name, value, kind);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                if (!ForceReg.Set(hive, path, name, value, kind)) throw;
            }
        }

        public static void Delete(string hive, string path, string name)
        {
            try
            {
                using (var root = Root(hive))
                using (var k = root.OpenSubKey(path, true))
                    if (k != null) k.DeleteValue(name, false);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                if (!ForceReg.Delete(hive, path, name)) throw;
            }
        }
    }
}
