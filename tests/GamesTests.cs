using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixnero;
using Microsoft.Win32;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // Jogos: Fortnite, Valorant, os jogos do usuário e as ferramentas de conexão
    public class GamesTests
    {
        public GamesTests()
        {
            TestEnv.Init();
            // as regiões apontam pra esta máquina: nenhum teste sai pra internet
            foreach (var r in FnNet.Regions.Concat(Valorant.Regions)) { r.Hosts = new[] { "localhost" }; r.BestHost = null; }
            Settings.Set("net.probe", "127.0.0.1");
        }

        // o formulário volta do painel como JSON
        static Dictionary<string, object> Settings_(object o) { var js = new System.Web.Script.Serialization.JavaScriptSerializer(); return js.Deserialize<Dictionary<string, object>>(js.Serialize(o)); }

        const string FnIni = "; comentário do jogo\r\n[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nbMotionBlur=True\r\nPreferredFullscreenMode=1\r\nChaveNova=42\r\n[D3DRHIPreference]\r\nPreferredRHI=dx11\r\n";

        static void FortniteConfig()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fortnite.ConfigPath));
            if (File.Exists(Fortnite.ConfigPath)) File.SetAttributes(Fortnite.ConfigPath, FileAttributes.Normal);
            File.WriteAllText(Fortnite.ConfigPath, FnIni);
            if (File.Exists(Fortnite.BackupPath)) File.Delete(Fortnite.BackupPath);
        }

        static string ValorantConfig()
        {
            string dir = Path.Combine(Valorant.ConfigRoot, "conta1");
            Directory.CreateDirectory(dir);
            string gus = Path.Combine(dir, @"Windows\GameUserSettings.ini");
            foreach (var f in new[] { gus, gus + ".ixnero-backup", Path.Combine(dir, "RiotUserSettings.ini") }) if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
            File.WriteAllText(gus, "[ScalabilityGroups]\r\nsg.ShadingQuality=3\r\n[/Script/ShooterGame.ShooterGameUserSettings]\r\nbUseVSync=True\r\nFullscreenMode=2\r\nResolutionSizeX=1920\r\nResolutionSizeY=1080\r\n");
            File.WriteAllText(Path.Combine(dir, "RiotUserSettings.ini"), "[Settings]\r\nEAresStringSettingName::PreferredGamePods=gp-live.rclusterprod-sae1-1\r\n");
            return gus;
        }

        [Fact]
        public void FortniteGetAuditsTheConfig()
        {
            FortniteConfig();
            var d = (Dictionary<string, object>)Data("fn.get");
            Assert.True((bool)d["config"]);
            var titles = ((List<CfgIssue>)d["issues"]).Select(i => i.Title).ToList();
            Assert.Contains("VSync ligado", titles);
            Assert.Contains("Janela sem borda", titles);
            Assert.NotEmpty((List<Dictionary<string, object>>)d["tweaks"]);
        }

        [Fact]
        public void FortniteSaveKeepsBackupReadOnlyAndUnknownKeys()
        {
            FortniteConfig();
            Data("fn.readonly", A("on", true));
            var s = Settings_(Data("fn.preset", A("which", 0)));
            Assert.True((bool)s["Perf"]);
            Data("fn.save", A("settings", s));
            Assert.True(Fortnite.ReadOnly);
            Assert.Equal(FnIni, File.ReadAllText(Fortnite.BackupPath));
            string saved = File.ReadAllText(Fortnite.ConfigPath);
            Assert.Contains("; comentário do jogo", saved);
            Assert.Contains("ChaveNova=42", saved);
            Assert.Contains("PreferredFeatureLevel=es31", saved);
            Data("fn.restore");
            Assert.Equal(FnIni, File.ReadAllText(Fortnite.ConfigPath));
            Data("fn.readonly", A("on", false));
            Assert.False(Fortnite.ReadOnly);
        }

        [Fact]
        public void FortniteFixClearsTheAudit()
        {
            FortniteConfig();
            Data("fn.fix");
            var c = Fortnite.Read();
            Assert.False(c.VSync); Assert.False(c.MotionBlur); Assert.Equal(0, c.Window); Assert.True(c.MouseAccelOff);
            Assert.DoesNotContain(Fortnite.Audit(c), i => i.Title == "VSync ligado" || i.Title.StartsWith("Janela"));
        }

        [Fact]
        public void EasyAntiCheatProblemAndFix()
        {
            const string key = @"SYSTEM\CurrentControlSet\Services\EasyAntiCheat";
            Reg.Set("HKLM", key, "Start", 4, RegistryValueKind.DWord);
            Assert.Equal("Easy Anti-Cheat desativado", ((Dictionary<string, object>)Data("fn.get"))["eac"]);
            Data("fn.eacfix");
            Assert.Equal(3, Reg.Get("HKLM", key, "Start"));
        }

        [Fact]
        public void LaunchWithoutProOpensWithoutBoost()
        {
            string path = Environment.GetEnvironmentVariable("PATH");   // o "navegador" dos testes recebe o link da Epic
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnv.Repo, "tests", "browser") + ":" + path);
            try { Data("fn.launch", A("boost", true)); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.False(Booster.Active);
            var r = TestEnv.Call("vl.launch", A("boost", true));
            Assert.False((bool)r["ok"]);
            Assert.Contains("Riot Client", (string)r["error"]);
        }

        [Fact]
        public void ValorantGetSaveCompetitiveAndRestore()
        {
            string gus = ValorantConfig();
            var d = (Dictionary<string, object>)Data("vl.get");
            Assert.Equal("Brasil", d["pod"]);
            Assert.Contains(((List<CfgIssue>)d["issues"]), i => i.Title == "VSync ligado");
            var comp = Settings_(Data("vl.competitive"));
            Assert.Equal(0, comp["Quality"]); Assert.Equal(1920, comp["ResX"]);
            Assert.Equal(1, Data("vl.save", A("settings", comp)));
            var after = Valorant.Read();
            Assert.False(after.VSync); Assert.Equal(0, after.Window); Assert.Empty(Valorant.Audit(after));
            Data("vl.readonly", A("on", true));
            Assert.True(Valorant.ReadOnly);
            Data("vl.readonly", A("on", false));
            Assert.Equal(1, Data("vl.restore"));
            Assert.Contains("bUseVSync=True", File.ReadAllText(gus));
        }

        [Fact]
        public void VanguardDisabledServiceIsFixed()
        {
            const string svc = @"SYSTEM\CurrentControlSet\Services\";
            Reg.Set("HKLM", svc + "vgc", "Start", 4, RegistryValueKind.DWord);
            Reg.Set("HKLM", svc + "vgk", "Start", 1, RegistryValueKind.DWord);
            var checks = (List<Dictionary<string, object>>)((Dictionary<string, object>)Data("vl.get"))["vanguard"];
            int i = checks.FindIndex(c => (string)c["fixText"] == "Religar");
            Assert.True(i >= 0);
            Data("vl.vgfix", A("index", i));
            Assert.Equal(3, Reg.Get("HKLM", svc + "vgc", "Start"));
            Assert.False((bool)TestEnv.Call("vl.vgfix", A("index", 99))["ok"]);
        }

        [Fact]
        public void KillRiotCountsWhatItClosed()
        {
            var p = Sleeper("RiotClientServices");
            try
            {
                Thread.Sleep(200);
                Assert.Equal(1, Data("vl.killriot"));
                Assert.True(p.WaitForExit(2000));
            }
            finally { if (!p.HasExited) p.Kill(); }
        }

        [Fact]
        public void RegionTestQualityTraceAndLiveAgainstThisMachine()
        {
            var sent = new List<string>();
            var old = Bridge.Send;
            Bridge.Send = s => { lock (sent) sent.Add(s); };
            try
            {
                var d = (Dictionary<string, object>)Data("net.test", A("game", "fn"));
                Assert.All((List<Dictionary<string, object>>)d["regions"], r => Assert.True((int)r["ms"] > 0));
                Assert.NotNull(d["best"]);
                lock (sent) Assert.Contains(sent, s => s.Contains("\"evt\":\"regions\""));
                Assert.NotNull(((Dictionary<string, object>)Data("net.regions", A("game", "fn")))["best"]);
                var q = (ConnQuality)Data("net.quality", A("game", "fn", "region", "br"));
                Assert.Equal(0, q.Lost);
                Assert.Equal(3, q.Level);
                var t = (Dictionary<string, object>)Data("net.trace", A("region", "br"));
                Assert.True(((List<Hop>)t["hops"]).Last().Final);
                Assert.Equal(3, t["level"]);
                Data("net.live", A("region", "br", "on", true));
                Thread.Sleep(1500);
                Data("net.live", A("region", "br", "on", false));
                lock (sent) Assert.Contains(sent, s => s.Contains("\"evt\":\"live\""));
                Assert.False((bool)TestEnv.Call("net.quality", A("game", "fn", "region", "marte"))["ok"]);
            }
            finally { Bridge.Send = old; }
        }

        [Fact]
        public void OwnGamesAreFollowedByTheBoost()
        {
            string exe = Path.Combine(TestEnv.Root, "tmp", "hippo-meujogo");
            Data("games.add", A("path", exe + ".exe"));
            Assert.Contains(exe + ".exe", (List<string>)Data("games.list"));
            var p = Sleeper("hippo-meujogo");
            try { Thread.Sleep(2200); Assert.Equal("hippo-meujogo", Booster.RunningGame()); }
            finally { p.Kill(); }
            Data("games.remove", A("path", exe + ".exe"));
            Assert.Empty((List<string>)Data("games.list"));
        }

        [Fact]
        public void JudgeAndVerdictLevels()
        {
            Func<int, int[], ConnQuality> judge = (lost, s) => { var q = new ConnQuality { Sent = s.Length + lost, Lost = lost }; FnNet.Judge(q, s.ToList()); return q; };
            Assert.Equal("Sem resposta", judge(5, new int[0]).Verdict);
            Assert.Equal("Perda de pacote", judge(3, new[] { 20, 20, 20 }).Verdict);
            Assert.Equal(3, judge(0, new[] { 20, 22, 21 }).Level);
            Assert.Equal("Boa", judge(0, new[] { 60, 65, 62 }).Verdict);
            Assert.Equal("Instável", judge(0, new[] { 30, 80, 30 }).Verdict);
            Assert.Equal("Alta", judge(0, new[] { 150, 152, 151 }).Verdict);

            int level;
            Hop H(int ttl, int avg, bool final = false) { return new Hop { Ttl = ttl, Avg = avg, Best = avg, Final = final }; }
            FnNet.Verdict(new List<Hop> { H(1, -1) }, out level); Assert.Equal(0, level);
            FnNet.Verdict(new List<Hop> { H(1, 1), H(2, 20) }, out level); Assert.Equal(1, level);
            FnNet.Verdict(new List<Hop> { H(1, 9), H(2, 20, true) }, out level); Assert.Equal(1, level);
            Assert.Contains("salto", FnNet.Verdict(new List<Hop> { H(1, 1), H(2, 60), H(3, 61, true) }, out level)); Assert.Equal(1, level);
            FnNet.Verdict(new List<Hop> { H(1, 1), H(2, 20, true) }, out level); Assert.Equal(3, level);
            FnNet.Verdict(new List<Hop> { H(1, 1), H(2, 30), H(3, 60, true) }, out level); Assert.Equal(2, level);
        }

        [Fact]
        public void CrosshairCodes()
        {
            Assert.Equal("0;P;c;5;h;0;0t;2;0l;4;0o;2;0a;1;0f;0;1b;0", VlCrosshair.Presets[0].Code);
            Assert.Equal("0;P;c;5;h;0;d;1;z;3;a;1;0b;0;1b;0", VlCrosshair.Presets[1].Code);
            Assert.Equal("0;P;o;1;0t;2;0l;4;0o;2;0a;1;0f;0;1b;0", new VlCrosshair { Outline = true }.Code);
        }

        [Fact]
        public void PodRegionFromRiotSettings()
        {
            string gus = ValorantConfig();
            string riot = Path.Combine(Path.GetDirectoryName(gus), "RiotUserSettings.ini");
            foreach (var (pod, want) in new[] { ("rclusterprod-use2-1", "nac"), ("rclusterprod-apse2-1", "oce"), ("rclusterprod-euw3-1", "eu"), ("outra-coisa", null) })
            {
                File.WriteAllText(riot, "[Settings]\r\nEAresStringSettingName::PreferredGamePods=gp." + pod + "\r\n");
                Assert.Equal(want, Valorant.LastPodRegion());
            }
        }

        [Fact]
        public void IniKeepsCommentsAndUnknownKeys()
        {
            string f = Path.Combine(TestEnv.Root, "tmp", "t.ini");
            File.WriteAllText(f, "; topo\r\n[A]\r\nx=1\r\n# outro\r\ny=2\r\n[B]\r\nz=3");
            var ini = IniFile.Load(f);
            ini.Set("A", "x", "9"); ini.Set("A", "n", "5"); ini.Set("C", "k", "v");
            ini.Save();
            var back = IniFile.Load(f);
            Assert.Equal("9", back.Get("A", "x")); Assert.Equal("5", back.Get("A", "n")); Assert.Equal("2", back.Get("A", "y"));
            Assert.Equal("3", back.Get("B", "z")); Assert.Equal("v", back.Get("C", "k")); Assert.Null(back.Get("B", "x"));
            string text = File.ReadAllText(f);
            Assert.Contains("; topo", text); Assert.Contains("# outro", text);
            Assert.True(text.IndexOf("n=5") < text.IndexOf("[B]"));
        }
    }
}
