using System;
using System.IO;
using Ixnero;
using Microsoft.Win32;
using Xunit;

namespace Hippo.Tests
{
    // As regras em que os ajustes se apoiam: registro, backup, preferências, Shell, modelos
    public class CoreTests
    {
        public CoreTests() { TestEnv.Init(); }

        [Fact]
        public void RegGetSetDeleteRoundTrip()
        {
            Assert.Null(Reg.Get("HKCU", @"Software\HippoTest\A", "v"));
            Reg.Set("HKCU", @"Software\HippoTest\A", "v", 7, RegistryValueKind.DWord);
            Assert.Equal(7, Reg.Get("HKCU", @"Software\HippoTest\A", "v"));
            Reg.Delete("HKCU", @"Software\HippoTest\A", "v");
            Assert.Null(Reg.Get("HKCU", @"Software\HippoTest\A", "v"));
            Reg.Delete("HKCU", @"Software\HippoTest\Nada", "v");   // chave ausente: nada a fazer
        }

        [Fact]
        public void RegOpRevertRestoresOriginalThroughBackup()
        {
            Reg.Set("HKLM", @"SOFTWARE\HippoTest", "Throttle", 10, RegistryValueKind.DWord);
            var op = new RegOp("HKLM", @"SOFTWARE\HippoTest", "Throttle", 0, RegistryValueKind.DWord, 99);
            Assert.Equal(OpState.NotApplied, op.Detect());
            op.Apply();
            Assert.Equal(OpState.Applied, op.Detect());
            op.Revert();
            Assert.Equal(10, Reg.Get("HKLM", @"SOFTWARE\HippoTest", "Throttle"));   // o original, não o padrão
        }

        [Fact]
        public void RegOpRevertRemovesKeysItCreated()
        {
            var op = new RegOp("HKCU", @"Software\HippoTest\Novo\Fundo", "x", "1", RegistryValueKind.String);
            op.Apply();
            Assert.True(Reg.KeyExists("HKCU", @"Software\HippoTest\Novo\Fundo"));
            op.Revert();
            Assert.Null(Reg.Get("HKCU", @"Software\HippoTest\Novo\Fundo", "x"));
            Assert.False(Reg.KeyExists("HKCU", @"Software\HippoTest\Novo"));
        }

        [Fact]
        public void SettingsSurviveAReload()
        {
            Settings.Set("teste.chave", "a=b");
            Settings.SetBool("teste.flag", true);
            typeof(Settings).GetField("map", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Equal("a=b", Settings.Get("teste.chave", ""));
            Assert.True(Settings.GetBool("teste.flag", false));
            Assert.False(Settings.GetBool("teste.ausente", false));
        }

        [Fact]
        public void ShellRunOfMissingFileFailsWithoutThrowing()
        {
            var r = Shell.Run("nao-existe-" + Guid.NewGuid().ToString("N") + ".exe", "/x", 2000);
            Assert.False(r.Ok);
            Assert.NotEmpty(r.Output);
            Assert.True(Shell.Run("sh", "-c \"echo oi; exit 3\"", 5000, false).Code == 3);
        }

        [Fact]
        public void ProcRuleParsesWhatItSerializes()
        {
            var r = new ProcRule { Exe = "cs2.exe", Priority = 3, Cpu = 1, IoHigh = true };
            var back = ProcRule.Parse(r.Serialize());
            Assert.Equal("cs2", back.Name);
            Assert.Equal(3, back.Priority);
            Assert.True(back.IoHigh);
            Assert.False(back.NoEco);
            Assert.DoesNotContain(";", new ProcRule { Exe = "a;b.exe" }.Serialize());
            Assert.Null(ProcRule.Parse(""));
            Assert.Null(ProcRule.Parse("x.exe|abc|0|0|0"));
        }

        [Fact]
        public void OnOffCountAsAppliedInRefresh()
        {
            bool on = true;
            var t = new Tweak { Id = "t_onoff" };
            t.Ops.Add(new FuncOp(() => on ? OpState.On : OpState.Off, () => { }, () => { }));
            t.Refresh();
            Assert.Equal(TweakState.Applied, t.State);
            on = false; t.Refresh();
            Assert.Equal(TweakState.NotApplied, t.State);
        }
    }
}
