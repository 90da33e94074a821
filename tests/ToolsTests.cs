using Ixnero;
using Xunit;

namespace Hippo.Tests
{
    // O que passa pelas ferramentas do Windows (stubs/bin): tarefas, boot, DNS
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
        public void DnsAutomationFlushesTheCache()
        {
            string log = System.IO.Path.Combine(TestEnv.Root, "standin", "dns-flushes.txt");
            int before = System.IO.File.Exists(log) ? System.IO.File.ReadAllLines(log).Length : 0;
            Assert.Equal("cache limpo", TestEnv.Data("auto.run", TestEnv.A("id", "dns")));
            Assert.Equal(before + 1, System.IO.File.ReadAllLines(log).Length);
        }
    }
}
