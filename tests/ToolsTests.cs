using System.Linq;
using Ixnero;
using Xunit;

namespace Hippo.Tests
{
    // O que passa pelas ferramentas do Windows (stubs/bin): tarefas, boot, energia, Loja, DNS
    public class ToolsTests
    {
        public ToolsTests() { TestEnv.Init(); }

        const string Task = @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator";

        [Fact]
        public void TaskOpDisablesAndRevertsATask()
        {
            TestEnv.Standin("tasks.txt", "1 " + Task);
            Probe.Reset();
            var op = new TaskOp(Task);
            Assert.Equal(OpState.NotApplied, op.Detect());
            op.Apply();
            Assert.Equal(OpState.Applied, op.Detect());
            op.Revert();
            Assert.Equal(OpState.NotApplied, op.Detect());
            Assert.Equal(OpState.NA, new TaskOp(@"\Nao\Existe").Detect());
        }

        [Fact]
        public void BcdFlagSetAndClearedIsWhatProbeReads()
        {
            TestEnv.Standin("bcd.txt");
            Probe.Reset();
            var op = Dyn.BcdFlag("disabledynamictick");
            Assert.Null(Probe.BcdFlag("disabledynamictick"));
            op.Apply();
            Assert.True(Probe.BcdFlag("disabledynamictick"));
            op.Revert();
            Assert.Equal(OpState.NotApplied, op.Detect());
        }

        [Fact]
        public void ThrottleStateFollowsPowercfg()
        {
            const string exe = @"C:\Games\Fortnite\FortniteClient-Win64-Shipping.exe";
            Assert.Equal(OpState.Off, Fortnite.ThrottleState(exe));
            Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling disable /path \"" + exe + "\"");
            Assert.Equal(OpState.On, Fortnite.ThrottleState(exe));
            Shell.Run(Shell.Sys("powercfg.exe"), "/powerthrottling reset /path \"" + exe + "\"");
            Assert.Equal(OpState.Off, Fortnite.ThrottleState(exe));
        }

        [Fact]
        public void DebloatListsAndRemovesStorePackages()
        {
            TestEnv.Standin("packages.txt", "Microsoft.BingNews", "Clipchamp.Clipchamp", "Microsoft.WindowsCalculator");
            Debloat.Refresh();
            var news = Debloat.Apps.First(a => a.Package == "Microsoft.BingNews");
            Assert.True(news.Installed);
            Assert.False(Debloat.Apps.First(a => a.Package == "Microsoft.Copilot").Installed);
            Debloat.Remove(new[] { news });
            Debloat.Refresh();
            Assert.False(news.Installed);
            Assert.True(Debloat.Apps.First(a => a.Package == "Clipchamp.Clipchamp").Installed);
        }

        [Fact]
        public void FlushDnsSucceeds()
        {
            NetTools.FlushDns();
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(TestEnv.Root, "standin", "dns-flushes.txt")));
        }
    }
}
