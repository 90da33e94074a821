using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Ixnero;
using Microsoft.Win32;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // Sistema: inicialização, Debloat e os testes de especialista
    public class SystemTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public SystemTests() { TestEnv.Init(); }

        [Fact]
        public void StartupListsRunEntriesAndSwitchesThemOff()
        {
            Reg.Set("HKCU", Run, "Spotify", "\"C:\\Users\\eu\\AppData\\Roaming\\Spotify\\Spotify.exe\" /minimized", RegistryValueKind.String);
            Reg.Set("HKLM", Run, "RtkAudUService", "C:\\Windows\\System32\\RtkAudUService64.exe -background", RegistryValueKind.String);
            var list = (List<Dictionary<string, object>>)Data("startup.list");
            var sp = list.First(e => (string)e["name"] == "Spotify");
            Assert.Equal("Usuário", sp["location"]);
            Assert.True((bool)sp["enabled"]);
            Assert.Contains(list, e => (string)e["name"] == "RtkAudUService" && (string)e["location"] == "Todos os usuários" && (bool)e["essential"]);
            Data("startup.set", A("location", "Usuário", "name", "Spotify", "enabled", false));
            var blob = (byte[])Reg.Get("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "Spotify");
            Assert.Equal(12, blob.Length);
            Assert.Equal(3, blob[0]);
            Assert.NotEqual(0L, BitConverter.ToInt64(blob, 4));   // quando foi desligado, como o Gerenciador de Tarefas grava
            Assert.False((bool)((List<Dictionary<string, object>>)Data("startup.list")).First(e => (string)e["name"] == "Spotify")["enabled"]);
            Data("startup.set", A("location", "Usuário", "name", "Spotify", "enabled", true));
            Assert.Equal(2, ((byte[])Reg.Get("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "Spotify"))[0]);
            Assert.False((bool)TestEnv.Call("startup.set", A("location", "Usuário", "name", "Nada", "enabled", false))["ok"]);
        }

        [Fact]
        public void ExeFromAndEssentialRules()
        {
            Assert.Equal(@"C:\Program Files\App\app.exe", StartupMgr.ExeFrom("\"C:\\Program Files\\App\\app.exe\" --tray"));
            Assert.Equal(@"C:\Apps\tool.exe", StartupMgr.ExeFrom(@"C:\Apps\tool.exe -silent"));
            Assert.Equal("rundll32", StartupMgr.ExeFrom("rundll32 shell32.dll,Control_RunDLL"));
            Assert.True(StartupMgr.IsEssential(new StartupEntry { Name = "Logitech G HUB", Command = "x" }));
            Assert.True(StartupMgr.IsEssential(new StartupEntry { Name = "qualquer", Publisher = "NVIDIA Corporation", Command = "y" }));
        }

        [Fact]
        public void DebloatListAndRemoveJob()
        {
            TestEnv.Standin("packages.txt", "Microsoft.BingWeather", "Microsoft.GetHelp");
            var copilot = Debloat.Apps.First(a => a.Package == "Microsoft.Copilot");
            copilot.Selected = true;
            var apps = (List<BloatApp>)Data("debloat.list");
            Assert.False(copilot.Selected);   // não instalado: desmarcado
            Assert.True(apps.First(a => a.Package == "Microsoft.BingWeather").Installed);
            Data("debloat.remove", A("packages", new[] { "Microsoft.BingWeather", "Microsoft.GetHelp" }));
            while (Job.Busy) Thread.Sleep(20);
            Assert.Equal(2, Job.Current.Steps.Count(s => s.State == 2));
            Debloat.Refresh();
            Assert.DoesNotContain(Debloat.Apps, a => a.Installed);
            Assert.False((bool)TestEnv.Call("debloat.remove", A("packages", new string[0]))["ok"]);
        }

        [Fact]
        public void LatencyMeasuresThisMachine()
        {
            var r = (Expert.Latency)Data("expert.latency", A("seconds", 1));
            Assert.True(r.Samples >= 50);
            Assert.True(r.Level == 3 ? r.P99 <= 700 && r.Max <= 2000 : r.Level == 2 ? r.P99 <= 1500 && r.Spikes <= 3 : r.Level == 1);
        }

        [Fact]
        public void BufferbloatAgainstThisMachineGivesAGrade()
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:47811/");
            l.Start();
            new Thread(() =>
            {
                var chunk = new byte[65536];
                while (l.IsListening)
                {
                    try
                    {
                        var c = l.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => { try { for (int i = 0; i < 200; i++) c.Response.OutputStream.Write(chunk, 0, chunk.Length); c.Response.Close(); } catch { } });
                    }
                    catch { return; }
                }
            }) { IsBackground = true }.Start();
            Settings.Set("bloat.ping", "127.0.0.1");
            Settings.Set("bloat.url", "http://127.0.0.1:47811/down");
            try
            {
                var r = (Expert.Bloat)Data("expert.bloat");
                Assert.NotNull(r.Grade);
                Assert.True(r.Idle >= 0 && r.Mbps > 0);
            }
            finally { l.Close(); }
        }
    }
}
