using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ixnero;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // Boost e memória: os comandos e as regras do Booster, BgKiller e GameSession
    public class BoostTests
    {
        public BoostTests() { TestEnv.Init(); }

        [Fact]
        public void BoostOnIsProAndOffSwitchesOff()
        {
            var r = TestEnv.Call("boost.on");
            Assert.False((bool)r["ok"]);
            Assert.Equal("pro", r["code"]);
            Assert.False(Booster.Active);
            Booster.Active = true;
            Data("boost.off");
            Assert.False(Booster.Active);
        }

        [Fact]
        public void BoostGetOptionsAndTargets()
        {
            Data("boost.option", A("key", "boost.killall", "on", false));
            Data("boost.option", A("key", "keepPeriph", "on", false));
            Data("boost.target", A("id", "spotify", "on", true));
            var d = (Dictionary<string, object>)Data("boost.get");
            var opts = (Dictionary<string, bool>)d["options"];
            Assert.False(opts["boost.killall"]);
            Assert.False(BgKiller.KeepPeripherals);
            Assert.True(Booster.Targets.First(t => t.Id == "spotify").Selected);
            Assert.False((bool)TestEnv.Call("boost.option", A("key", "licenca", "on", true))["ok"]);
            Assert.False((bool)TestEnv.Call("boost.target", A("id", "nada", "on", true))["ok"]);
            Data("boost.option", A("key", "boost.killall", "on", true));
            Data("boost.option", A("key", "keepPeriph", "on", true));
        }

        [Fact]
        public void ScanKeepAndCloseFollowTheRules()
        {
            using (var p = Sleeper("hippo-bg-test"))
            {
                try
                {
                    Thread.Sleep(200);
                    var list = (List<BgApp>)Data("bg.scan");
                    Assert.Null(list.First(a => a.Exe == "hippo-bg-test").Keep);   // fora da pasta do Windows: pode fechar
                    Data("bg.keep", A("exe", "hippo-bg-test", "keep", true));
                    Assert.True(((List<BgApp>)Data("bg.scan")).First(a => a.Exe == "hippo-bg-test").UserKeep);
                    var closed = (Dictionary<string, object>)Data("bg.close", A("exes", new[] { "hippo-bg-test" }));
                    Assert.Equal(0, closed["closed"]);   // mantido: o Close recusa
                    Assert.False(p.HasExited);
                    Assert.Equal(0, Data("bg.freeze", A("exes", new[] { "hippo-bg-test" })));
                    Data("bg.keep", A("exe", "hippo-bg-test", "keep", false));
                    Assert.Equal(1, ((Dictionary<string, object>)Data("bg.close", A("exes", new[] { "hippo-bg-test" })))["closed"]);
                    Assert.True(p.HasExited);
                }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }

        [Fact]
        public void GameTickFollowsTheGame()
        {
            Booster.AutoGame = true;
            Settings.SetBool("boost.kill", false);   // sob o Mono o "fechar tudo" fecharia os programas desta máquina
            var p = Sleeper("cs2");
            try
            {
                Thread.Sleep(2200);
                Booster.GameTick();
                Assert.True(Booster.Active);
                Assert.Equal("Counter-Strike 2", Booster.AutoGameName);
                p.Kill(); p.WaitForExit();
                Thread.Sleep(2200);
                Booster.GameTick();
                Assert.False(Booster.Active);
            }
            finally { Booster.AutoGame = false; Booster.Active = false; Settings.SetBool("boost.kill", true); if (!p.HasExited) p.Kill(); }
        }

        [Fact]
        public void StartOnTheFreePlanLeavesTheAutoBoostOffWhenAGameOpens()
        {
            // o programa como o README inicia, com um perfil só dele e "autogame=1" de um PRO que venceu
            string home = Path.Combine(Root, "start"), data = Path.Combine(home, ".local", "share", "Hippo Optimizer");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "config.txt"), "autogame=1\n");
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "src", "bin", "Debug", "net48", "HippoOptimizer.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            si.EnvironmentVariables["HOME"] = home;
            si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            si.EnvironmentVariables["HIPPO_WEBVIEW_PORT"] = "47830";
            var game = Sleeper("TheFinals");
            var app = Process.Start(si);
            try
            {
                Assert.Contains("127.0.0.1:47830", app.StandardOutput.ReadLine());
                Thread.Sleep(6000);
                Assert.DoesNotContain("Boost ativado", File.ReadAllText(Path.Combine(data, "hippo.log")));
            }
            finally { app.Kill(); game.Kill(); }
        }

        [Fact]
        public void SessionVerdictsComeFromTheSamples()
        {
            Func<int[][], SessionReport> finish = samples =>
            {
                var t = typeof(GameSession);
                var f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                t.GetField("game", f).SetValue(null, "Teste");
                t.GetField("start", f).SetValue(null, DateTime.UtcNow.AddMinutes(-3));
                var list = (List<int[]>)t.GetField("samples", f).GetValue(null);
                list.Clear(); list.AddRange(samples);
                t.GetMethod("Finish", f).Invoke(null, null);
                t.GetField("game", f).SetValue(null, null);
                return GameSession.History()[0];
            };
            int[][] six(int cpu, int core, int gpu, int ram, int clk) { return Enumerable.Range(0, 6).Select(_ => new[] { cpu, core, gpu, ram, clk }).ToArray(); }
            Assert.Equal("thermal", finish(six(50, 60, 70, 50, 20)).Key);
            Assert.Equal("ram", finish(six(50, 60, 70, 95, 0)).Key);
            Assert.Equal("gpu", finish(six(40, 50, 95, 50, 0)).Key);
            Assert.Equal("cpu", finish(six(60, 95, 50, 50, 0)).Key);
            Assert.Equal("cap", finish(six(20, 40, 40, 50, 0)).Key);
            Assert.Equal("ok", finish(six(50, 75, 75, 50, -1)).Key);
            var d = (Dictionary<string, object>)Data("sessions.get");
            var hist = (List<Dictionary<string, object>>)d["history"];
            Assert.Equal("ok", hist[0]["key"]);
            Assert.False((bool)d["fpsSupported"]);
            Assert.Contains("Sem gargalo claro", File.ReadAllText(Path.Combine(Paths.Data, "partidas.log")));
        }

        [Fact]
        public void SessionOptionsSwitch()
        {
            Data("sessions.option", A("key", "fps", "on", false));
            Data("sessions.option", A("key", "enabled", "on", false));
            Assert.False(GameSession.FpsOn);
            Assert.False(GameSession.Enabled);
            GameSession.Enabled = true; GameSession.FpsOn = true;
        }
    }
}
