using System;
using System.Collections.Generic;
using System.IO;
using Ixnero;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hippo.Tests
{
    // O test.runsettings põe HOME, MONO_REGISTRY_PATH e TMPDIR em /tmp/hippo-tests; aqui eles
    // começam vazios e os comandos da Bridge são registrados como o Program faz.
    public static class TestEnv
    {
        public const string Root = "/tmp/hippo-tests";
        public static readonly string Repo;

        static TestEnv()
        {
            foreach (var v in new[] { "HOME", "MONO_REGISTRY_PATH", "TMPDIR" })
                if (!(Environment.GetEnvironmentVariable(v) ?? "").StartsWith(Root))
                    throw new InvalidOperationException(v + " fora de " + Root + ": rode com tests/test.runsettings.");
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            foreach (var d in new[] { "home", "reg", "tmp", "standin" }) Directory.CreateDirectory(Path.Combine(Root, d));
            // as ferramentas do Windows vêm de stubs/bin
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent;
            Repo = dir.FullName;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Commands.Register();
        }

        public static void Init() { }

        /// <summary>Arquivo de estado inicial de um substituto de stubs/bin (tarefas, pacotes, boot).</summary>
        public static void Standin(string file, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Root, "standin", file), lines);
        }

        public static Dictionary<string, object> Call(string cmd, Dictionary<string, object> args = null)
        {
            return Bridge.Invoke(cmd, new Args(args));
        }

        // argumentos como o painel manda: A("chave", valor, ...)
        public static Dictionary<string, object> A(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // a resposta de um comando que tem de dar certo
        public static object Data(string cmd, Dictionary<string, object> args = null)
        {
            var r = Call(cmd, args);
            Xunit.Assert.True((bool)r["ok"], cmd + ": " + (r.ContainsKey("error") ? r["error"] : ""));
            return r["data"];
        }

        // um processo com o nome pedido (cópia do sleep), como um jogo ou programa aberto
        public static System.Diagnostics.Process Sleeper(string name)
        {
            string exe = Path.Combine(Root, "tmp", name);
            File.Copy("/bin/sleep", exe, true);
            System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "120") { UseShellExecute = false });
        }
    }
}
