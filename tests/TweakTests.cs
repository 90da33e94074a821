using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixnero;
using Microsoft.Win32;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // Otimizações: os comandos e as regras do catálogo
    public class TweakTests
    {
        const string Iface = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{hippo-test}";
        public TweakTests() { TestEnv.Init(); }

        static Tweak Find(string id) { return Catalog.All.First(t => t.Id == id); }
        static void WaitIdle(Tweak t) { for (int i = 0; i < 200 && (t.Busy || t.State == TweakState.NA && i < 5); i++) Thread.Sleep(25); Thread.Sleep(50); for (int i = 0; i < 200 && t.Busy; i++) Thread.Sleep(25); }

        [Fact]
        public void ListShowsCatalogWithPermissions()
        {
            var d = (Dictionary<string, object>)TestEnv.Call("tweaks.list")["data"];
            var list = (List<Dictionary<string, object>>)d["tweaks"];
            Assert.Contains(list, t => (string)t["id"] == "nagle_off" && (bool)t["allowed"]);
            Assert.Contains(list, t => (string)t["id"] == "int_moderation_off" && !(bool)t["allowed"]);
            Assert.Equal(27, list.Count);
        }

        [Fact]
        public void ToggleNagleWritesEachInterfaceAndRestoresAbsent()
        {
            Reg.Set("HKLM", Iface, "DhcpIPAddress", "192.168.0.10", RegistryValueKind.String);
            var t = Find("nagle_off"); t.Refresh();
            TestEnv.Call("tweaks.toggle", A("id", "nagle_off"));
            WaitIdle(t);
            Assert.Equal(TweakState.Applied, t.State);
            Assert.Equal(1, Reg.Get("HKLM", Iface, "TCPNoDelay"));
            Assert.Equal(0, Reg.Get("HKLM", Iface, "TcpDelAckTicks"));
            TestEnv.Call("tweaks.toggle", A("id", "nagle_off"));
            WaitIdle(t);
            Assert.Null(Reg.Get("HKLM", Iface, "TCPNoDelay"));
            Assert.Null(Reg.Get("HKLM", Iface, "TcpAckFrequency"));
        }

        [Fact]
        public void ProTweakAnswersUpsellAndChangesNothing()
        {
            var sent = new List<string>();
            var old = Bridge.Send;
            Bridge.Send = s => { lock (sent) sent.Add(s); };
            var t = Find("int_moderation_off"); var before = t.State;
            try { Assert.True((bool)TestEnv.Call("tweaks.toggle", A("id", "int_moderation_off"))["ok"]); }
            finally { Bridge.Send = old; }
            Assert.Contains(sent, s => s.Contains("\"evt\":\"upsell\""));
            Assert.Equal(before, t.State);
            Assert.False((bool)TestEnv.Call("tweaks.toggle", A("id", "nao_existe"))["ok"]);
        }

        [Fact]
        public void BatchSkipsProAndLaptopAndRunsAStepPerTweak()
        {
            SysInfo.Laptop = true;
            try
            {
                var r = TestEnv.Call("tweaks.apply", A("ids", new[] { "menu_delay", "int_moderation_off", "usb_power", "fn_gpu" }));
                Assert.True((bool)r["ok"]);
                while (Job.Busy) Thread.Sleep(20);
                var j = Job.Current;
                Assert.Equal(new[] { "Ponto de restauração", Find("menu_delay").Name, "Placa de vídeo dedicada para o jogo" }, j.Steps.Select(s => s.Name).ToArray());
                Assert.All(j.Steps, s => Assert.Equal(2, s.State));
                Assert.Equal("não se aplica neste PC", j.Steps[2].Detail);   // sem o Fortnite instalado
                Assert.Equal("1 de 2 ajustes aplicados.", j.Summary);
                Assert.Equal(2, j.Notes.Count);
                Assert.Equal("0", Reg.Get("HKCU", @"Control Panel\Desktop", "MenuShowDelay"));
            }
            finally { SysInfo.Laptop = false; Find("menu_delay").Revert(); }
            Assert.Null(Reg.Get("HKCU", @"Control Panel\Desktop", "MenuShowDelay"));   // estava ausente: volta ausente
        }

        [Fact]
        public void RefreshReReadsBootFlags()
        {
            TestEnv.Standin("bcd.txt", "disabledynamictick yes");
            Assert.True((bool)TestEnv.Call("tweaks.refresh")["ok"]);
            Assert.Equal(TweakState.Applied, Find("dynamic_tick_off").State);
            TestEnv.Standin("bcd.txt");
            TestEnv.Call("tweaks.refresh");
            Assert.Equal(TweakState.NotApplied, Find("dynamic_tick_off").State);
        }

        [Fact]
        public void RefreshCountsNaPartialAndApplied()
        {
            bool on = true;
            var onOff = new Tweak();
            onOff.Ops.Add(new FuncOp(() => on ? OpState.On : OpState.Off, () => { }, () => { }));
            onOff.Refresh(); Assert.Equal(TweakState.Applied, onOff.State);
            on = false; onOff.Refresh(); Assert.Equal(TweakState.NotApplied, onOff.State);
            var t = new Tweak();
            t.Ops.Add(new FuncOp(() => OpState.NA, () => { }, () => { }));
            t.Refresh(); Assert.Equal(TweakState.NA, t.State);
            t.Ops.Add(new FuncOp(() => OpState.Applied, () => { }, () => { }));
            t.Refresh(); Assert.Equal(TweakState.Applied, t.State);
            t.Ops.Add(new FuncOp(() => OpState.NotApplied, () => { }, () => { }));
            t.Refresh(); Assert.Equal(TweakState.Partial, t.State);
            t.Ops.Add(new FuncOp(() => { throw new Exception("x"); }, () => { }, () => { }));
            t.Refresh(); Assert.Equal(TweakState.Partial, t.State);
        }

        [Fact]
        public void RevertWithoutBackupUsesDefaultOrDeletes()
        {
            Reg.Set("HKLM", @"SOFTWARE\HippoTest\Sem", "a", 5, RegistryValueKind.DWord);
            Reg.Set("HKLM", @"SOFTWARE\HippoTest\Sem", "b", 5, RegistryValueKind.DWord);
            new RegOp("HKLM", @"SOFTWARE\HippoTest\Sem", "a", 1, RegistryValueKind.DWord, 9).Revert();
            new RegOp("HKLM", @"SOFTWARE\HippoTest\Sem", "b", 1, RegistryValueKind.DWord).Revert();
            Assert.Equal(9, Reg.Get("HKLM", @"SOFTWARE\HippoTest\Sem", "a"));
            Assert.Null(Reg.Get("HKLM", @"SOFTWARE\HippoTest\Sem", "b"));
        }

        [Fact]
        public void WindowedGamesRevertKeepsTheOtherDirectXKeys()
        {
            const string Dx = @"Software\Microsoft\DirectX\UserGpuPreferences", Name = "DirectXUserGlobalSettings";
            Reg.Set("HKCU", Dx, Name, "AutoHDREnable=1;", RegistryValueKind.String);
            try
            {
                Assert.True(Find("windowed_games").Apply());
                Assert.True(Find("dx_vrr").Apply());
                Assert.True(Find("windowed_games").Revert());
                Assert.Equal("AutoHDREnable=1;VRROptimizeEnable=0;", Reg.GetStr("HKCU", Dx, Name));
            }
            finally { Find("dx_vrr").Revert(); Reg.Delete("HKCU", Dx, Name); }
        }

        [Fact]
        public void AllowedByLevelWithoutLicence()
        {
            Assert.True(Commands.Allowed(new Tweak { Level = 2 }));
            Assert.False(Commands.Allowed(new Tweak { Level = 3 }));
            Assert.False(Commands.Allowed(new Tweak { Level = 4 }));
        }

        [Fact]
        public void BitLockerBlocksBootTweaks()
        {
            TestEnv.Standin("bcd.txt");
            Probe.Reset();
            SysInfo.BitLockerOn = true;
            try
            {
                var t = Find("dynamic_tick_off");
                Assert.False(t.Apply());
                Assert.Contains("BitLocker", t.LastError);
                Assert.Null(Probe.BcdFlag("disabledynamictick"));
            }
            finally { SysInfo.BitLockerOn = false; }
        }

        [Fact]
        public void PlanTweakCreatesActivatesAndRemovesOurPlan()
        {
            const string high = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
            TestEnv.Standin("plans.txt", "381b4222-f694-41f0-9685-ff5bb260df2e Balanced", "*" + high + " High performance");
            var t = Find("hippo_plan");
            Assert.True(t.Apply());
            string ours = Plans.FindOurs();
            Assert.NotNull(ours);
            Assert.Equal(TweakState.Applied, t.State);
            Assert.True(t.Revert());
            Assert.Null(Plans.FindOurs());
            Assert.Equal(TweakState.NotApplied, t.State);
            Assert.Contains("*" + high + " High performance", System.IO.File.ReadAllLines(System.IO.Path.Combine(TestEnv.Root, "standin", "plans.txt")));   // o plano de antes volta
        }

        [Fact]
        public void GameTweaksComeFromBuildForWithTheirNames()
        {
            Assert.Equal(new[] { "fn_gpu", "fn_io", "fn_fso", "fn_cpu", "fn_qos" }, Fortnite.Tweaks.Take(5).Select(t => t.Id).ToArray());
            Assert.Equal("Prioridade de rede pro Valorant (QoS)", Valorant.Tweaks.First(t => t.Id == "vl_qos").Name);
            Assert.Contains("o Valorant", Valorant.Tweaks.First(t => t.Id == "vl_cpu").Name);
            Assert.Equal(TweakState.NA, Fortnite.Tweaks.First(t => t.Id == "fn_gpu").State);   // sem o .exe instalado
        }
    }
}
