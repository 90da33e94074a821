using Ixnero;
using Microsoft.Win32;
using Xunit;

namespace Hippo.Tests
{
    // As regras em que os ajustes se apoiam: registro e backup
    public class CoreTests
    {
        public CoreTests() { TestEnv.Init(); }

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
    }
}
