using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ixnero;
using Microsoft.Win32;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // Automações e processos: os comandos, o agendador, o Guard e o Lasso
    public class AutoTests
    {
        public AutoTests() { TestEnv.Init(); }

        static void ResetTick() { typeof(Automations).GetField("lastTick", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue); }
        static void MakeDue(string id) { Settings.Set("auto." + id + ".last", DateTime.UtcNow.AddDays(-30).Ticks.ToString()); }

        [Fact]
        public void SetEveryAndListShowTheSchedule()
        {
            Data("auto.set", A("id", "dns", "on", true));
            Data("auto.every", A("id", "dns", "min", 60));
            var dns = ((List<Dictionary<string, object>>)((Dictionary<string, object>)Data("auto.list"))["all"]).First(x => (string)x["id"] == "dns");
            Assert.True((bool)dns["on"]);
            Assert.Equal(60, dns["every"]);
            Assert.True((long)dns["next"] - (long)dns["last"] == 3600000L);
            var bad = TestEnv.Call("auto.every", A("id", "dns", "min", 7));
            Assert.Equal("Intervalo inválido.", bad["error"]);
            Assert.Equal(60, Automations.Every(Automations.Find("dns")));
            Settings.Set("auto.dns.min", "999");   // valor fora das opções: volta ao padrão
            Assert.Equal(360, Automations.Every(Automations.Find("dns")));
            Data("auto.set", A("id", "dns", "on", false));
        }

        [Fact]
        public void ProAutomationAnswersTheProNotice()
        {
            var r = TestEnv.Call("auto.set", A("id", "game_boost", "on", true));
            Assert.Equal("pro", r["code"]);
            Assert.False(Booster.AutoGame);
            Assert.False((bool)TestEnv.Call("auto.run", A("id", "after_game"))["ok"]);
        }

        [Fact]
        public void RunNowOfTempFreesTheTemporaryFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lixo");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "a.tmp"), new byte[5000]);
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "b.tmp"), new byte[3000]);
            string msg = (string)Data("auto.run", A("id", "temp"));
            Assert.EndsWith("apagados", msg);
            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "b.tmp")));
            var hist = (List<string[]>)((Dictionary<string, object>)Data("auto.list"))["history"];
            Assert.Equal("Limpar arquivos temporários", hist[0][1]);
            Assert.True(File.Exists(Path.Combine(Paths.Data, "automacoes.log")));
        }

        [Fact]
        public void CleanerSkipsFoldersThatAreNotAbsolute()
        {
            string cwd = Path.Combine(TestEnv.Root, "tmp", "cwd");
            Directory.CreateDirectory(Path.Combine(cwd, "Temp"));
            File.WriteAllText(Path.Combine(cwd, "Temp", "fica.txt"), "x");
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = cwd;
            try
            {
                var it = new Cleaner.Item { Id = "rel", Folders = () => new[] { "Temp" } };
                Assert.Equal(0, Cleaner.Scan(it));
                Assert.Equal(0, Cleaner.Clean(it));
                Assert.Equal(0, Cleaner.Clean(Cleaner.Items.First(i => i.Id == "temp_win")));
            }
            finally { Environment.CurrentDirectory = old; }
            Assert.True(File.Exists(Path.Combine(cwd, "Temp", "fica.txt")));
        }

        [Fact]
        public void TickRunsWhatIsDueAndLeavesHeavyOnesWhileAGameRuns()
        {
            Automations.SetOn(Automations.Find("dns"), true);
            Automations.SetOn(Automations.Find("guard"), true);
            MakeDue("dns"); MakeDue("guard");
            var guardBefore = Automations.Last(Automations.Find("guard"));
            var p = Sleeper("cs2");
            try
            {
                Thread.Sleep(2200);
                ResetTick();
                Automations.Tick();
                Assert.True(Automations.Last(Automations.Find("dns")) > DateTime.UtcNow.AddMinutes(-1));
                Assert.Equal(guardBefore, Automations.Last(Automations.Find("guard")));   // pesada: espera o jogo fechar
            }
            finally { p.Kill(); Automations.SetOn(Automations.Find("dns"), false); Automations.SetOn(Automations.Find("guard"), false); }
        }

        [Fact]
        public void GuardReappliesWhatWindowsUndidButNotWhatTheUserReverted()
        {
            var menu = Catalog.All.First(t => t.Id == "menu_delay");
            var kb = Catalog.All.First(t => t.Id == "keyboard_fast");
            var vl = Valorant.Tweaks.First(t => t.Id == "vl_cpu");
            const string ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\VALORANT-Win64-Shipping.exe\PerfOptions";
            Assert.True(menu.Apply()); Assert.True(kb.Apply()); Assert.True(vl.Apply());
            Reg.Set("HKCU", @"Control Panel\Desktop", "MenuShowDelay", "400", RegistryValueKind.String);   // "o Windows Update desfez"
            Reg.Delete("HKLM", ifeo, "CpuPriorityClass");
            kb.Revert();                                                                                 // o usuário desligou
            Guard.Mark("ipv4_pref", true);                                                               // nível 4: no plano grátis fica de fora
            string msg = (string)Data("auto.run", A("id", "guard"));
            Assert.Equal("2 ajuste(s) reaplicado(s)", msg);
            Assert.Equal("0", Reg.Get("HKCU", @"Control Panel\Desktop", "MenuShowDelay"));
            Assert.Equal(3, Reg.Get("HKLM", ifeo, "CpuPriorityClass"));
            Assert.Null(Reg.Get("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents"));
            Assert.Equal(TweakState.NotApplied, kb.State);
            menu.Revert(); vl.Revert(); Guard.Mark("ipv4_pref", false);
        }

        [Fact]
        public void RecommendedSwitchesOnTheFreeOnes()
        {
            int n = (int)Data("auto.recommended");
            Assert.True(Automations.IsOn(Automations.Find("ram")));
            Assert.False(Automations.IsOn(Automations.Find("game_boost")));   // PRO
            Assert.True(n >= 6);
            foreach (var id in new[] { "ram", "temp", "guard", "after_game", "ram_low", "timer" }) Automations.SetOn(Automations.Find(id), false);
        }

        [Fact]
        public void LassoRuleWritesIfeoSetsPriorityAndRemovesBack()
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\hippo-lasso.exe\PerfOptions";
            var p = Sleeper("hippo-lasso");
            try
            {
                Thread.Sleep(200);
                Data("lasso.set", A("exe", "hippo-lasso", "priority", 5, "cpu", 0, "io", true, "noEco", false));
                Assert.Equal(5, Reg.Get("HKLM", key, "CpuPriorityClass"));
                Assert.Equal(3, Reg.Get("HKLM", key, "IoPriority"));
                p.Refresh();
                Assert.Equal(ProcessPriorityClass.BelowNormal, p.PriorityClass);
                var rules = (List<Dictionary<string, object>>)((Dictionary<string, object>)Data("lasso.get"))["rules"];
                Assert.Equal("Abaixo do normal", rules.Single(r => (string)r["exe"] == "hippo-lasso.exe")["priorityName"]);
                Assert.Contains("hippo-lasso.exe|5|0|1|0", Settings.Get("lasso.rules", ""));
                Data("lasso.remove", A("exe", "hippo-lasso"));
                Assert.Null(Reg.Get("HKLM", key, "CpuPriorityClass"));
                Assert.False(Reg.KeyExists("HKLM", key));
                p.Refresh();
                Assert.Equal(ProcessPriorityClass.Normal, p.PriorityClass);
                Assert.False((bool)TestEnv.Call("lasso.set", A("exe", "a|b.exe"))["ok"]);   // quebraria a regra guardada
                Assert.False((bool)TestEnv.Call("lasso.remove", A("exe", "nada"))["ok"]);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void LassoOptionsAreSettings()
        {
            Data("lasso.option", A("key", "launchers", "on", false));
            Data("lasso.option", A("key", "focus", "on", true));
            Assert.False(Lasso.CalmLaunchers);
            Assert.True((bool)((Dictionary<string, object>)Data("lasso.get"))["focus"]);
            Data("lasso.option", A("key", "focus", "on", false));
            Data("lasso.option", A("key", "launchers", "on", true));
            Assert.False((bool)TestEnv.Call("lasso.option", A("key", "x", "on", true))["ok"]);
        }
    }
}
