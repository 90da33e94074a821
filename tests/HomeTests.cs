using System;
using System.Collections.Generic;
using Ixnero;
using Microsoft.Win32;
using Xunit;

namespace Hippo.Tests
{
    // Início e Ajustes, pela Bridge como o painel chama
    public class HomeTests
    {
        public HomeTests() { TestEnv.Init(); }

        static Dictionary<string, object> Data(Dictionary<string, object> r)
        {
            Assert.True((bool)r["ok"], r.ContainsKey("error") ? (string)r["error"] : "");
            return r["data"] as Dictionary<string, object>;
        }

        [Fact]
        public void AppInfoTellsVersionAndFreePlan()
        {
            var d = Data(TestEnv.Call("app.info"));
            Assert.Equal("4.5.1", d["version"]);
            Assert.False((bool)((Dictionary<string, object>)d["license"])["pro"]);
        }

        [Fact]
        public void LiveGetSamplesProcessesAndHistory()
        {
            TestEnv.Call("live.get", new Dictionary<string, object> { { "full", true } });
            System.Threading.Thread.Sleep(2500);
            var d = Data(TestEnv.Call("live.get", new Dictionary<string, object> { { "full", true } }));
            Assert.True((int)d["procCount"] > 0);
            Assert.NotEmpty((float[])d["cpuHist"]);
            Assert.NotEmpty((List<Procs.Item>)d["top"]);
        }

        [Fact]
        public void StatsResetMovesTheBaseline()
        {
            Stats.EnsureBaseline(new Snap { Procs = 1, When = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
            var before = Data(TestEnv.Call("stats.get"));
            Assert.Equal(1, ((Dictionary<string, object>)before["base"])["procs"]);
            TestEnv.Call("stats.reset");
            var after = (Dictionary<string, object>)Data(TestEnv.Call("stats.get"))["base"];
            Assert.True((int)after["procs"] > 1);
        }

        [Fact]
        public void WindowsUpdatePauseWritesAndResumeRemoves()
        {
            const string key = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
            var r = TestEnv.Call("wu.pause", new Dictionary<string, object> { { "days", 3 } });
            Assert.True((bool)r["ok"]);
            Assert.NotNull(Reg.Get("HKLM", key, "PauseUpdatesExpiryTime"));
            Assert.NotNull(Data(TestEnv.Call("wu.get"))["until"]);
            TestEnv.Call("wu.resume");
            Assert.Null(Reg.Get("HKLM", key, "PauseUpdatesExpiryTime"));
            Assert.Null(Reg.Get("HKLM", key, "PauseUpdatesStartTime"));
            Assert.Null(Data(TestEnv.Call("wu.get"))["until"]);
        }

        [Fact]
        public void SettingsSetIsReadBackAndUnknownKeyRefused()
        {
            Assert.True((bool)TestEnv.Call("settings.set", new Dictionary<string, object> { { "key", "notify.tips" }, { "value", false } })["ok"]);
            Assert.False((bool)Data(TestEnv.Call("settings.get"))["notify.tips"]);
            var bad = TestEnv.Call("settings.set", new Dictionary<string, object> { { "key", "licenca.pro" }, { "value", true } });
            Assert.False((bool)bad["ok"]);
            Assert.Contains("desconhecido", (string)bad["error"]);
        }

        [Fact]
        public void AppExitClosesTheWindow()
        {
            var w = new MainWindow(true);
            var h = w.Handle;
            Assert.True((bool)TestEnv.Call("app.exit")["ok"]);
            for (int i = 0; i < 20 && !w.IsDisposed; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.True(w.IsDisposed);
        }
    }
}
