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

        static TestEnv()
        {
            foreach (var v in new[] { "HOME", "MONO_REGISTRY_PATH", "TMPDIR" })
                if (!(Environment.GetEnvironmentVariable(v) ?? "").StartsWith(Root))
                    throw new InvalidOperationException(v + " fora de " + Root + ": rode com tests/test.runsettings.");
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            foreach (var d in new[] { "home", "reg", "tmp" }) Directory.CreateDirectory(Path.Combine(Root, d));
            Commands.Register();
        }

        public static void Init() { }

        public static Dictionary<string, object> Call(string cmd, Dictionary<string, object> args = null)
        {
            return Bridge.Invoke(cmd, new Args(args));
        }
    }
}
