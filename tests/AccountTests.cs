using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Ixnero;
using Xunit;
using static Hippo.Tests.TestEnv;

namespace Hippo.Tests
{
    // o substituto do Discord e do servidor de licenças (stubs/Services), no ar durante os testes da Conta:
    // em 47820 um membro do servidor do Hippo, em 47822 alguém de fora dele
    public class ServicesFixture : IDisposable
    {
        readonly Process[] ps;
        public ServicesFixture() { ps = new[] { Start("47820 jogador YOUR_DISCORD_GUILD_ID"), Start("47822 visitante") }; }
        static Process Start(string args)
        {
            string exe = Path.Combine(TestEnv.Repo, "stubs", "Services", "bin", "Debug", "net48", "HippoServices.exe");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            if (p.StandardOutput.ReadLine() == null) throw new InvalidOperationException("stubs/Services não subiu: " + p.StandardError.ReadToEnd());
            return p;
        }
        public void Dispose() { foreach (var p in ps) try { p.Kill(); } catch { } }
    }

    // Conta: login do Discord pelo substituto de stubs/Services e a licença, que continua valendo
    public class AccountTests : IClassFixture<ServicesFixture>, IDisposable
    {
        readonly string path;

        public AccountTests()
        {
            TestEnv.Init();
            Settings.Set("discord.url", "http://127.0.0.1:47820");
            Settings.Set("cloud.url", "http://127.0.0.1:47820");
            path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnv.Repo, "tests", "browser") + ":" + path);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); }

        // o login espera o navegador até 10 min: no teste, desiste em 20 s
        static Dictionary<string, object> Login()
        {
            using (new Timer(_ => TestEnv.Call("account.cancel"), null, 20000, Timeout.Infinite))
                return (Dictionary<string, object>)Data("account.login");
        }

        static string Error(string cmd, Dictionary<string, object> args = null)
        {
            var r = TestEnv.Call(cmd, args);
            Assert.False((bool)r["ok"]);
            return (string)r["error"];
        }

        [Fact]
        public void LoginShowsTheUserSurvivesARestartAndLogoutForgets()
        {
            var u = Login();
            Assert.Equal("jogador", u["name"]);
            var acc = (Dictionary<string, object>)Data("account.get");
            Assert.Equal(u["id"], ((Dictionary<string, object>)acc["user"])["id"]);
            Assert.Equal(19, ((string)acc["hwid"]).Length);
            Discord.User = null; Discord.Token = null;   // "reinício"
            Assert.True(Discord.LoadSaved());
            Assert.Equal("jogador", Discord.User.Username);
            Data("account.logout");
            Assert.Null(((Dictionary<string, object>)Data("account.get"))["user"]);
            Assert.False(Discord.LoadSaved());
        }

        [Fact]
        public void LoginOutsideTheHippoServerIsRefusedWithoutAUser()
        {
            Settings.Set("discord.url", "http://127.0.0.1:47822");
            using (new Timer(_ => TestEnv.Call("account.cancel"), null, 20000, Timeout.Infinite))
                Assert.Equal("Entre no servidor do Hippo no Discord e tente de novo.", Error("account.login"));
            Assert.Null(((Dictionary<string, object>)Data("account.get"))["user"]);
        }

        [Fact]
        public void LoginCanBeCancelled()
        {
            Settings.Set("discord.url", "http://127.0.0.1:47821");   // ninguém responde: o login fica esperando
            string err = null;
            var t = new Thread(() => err = Error("account.login"));
            t.Start();
            Thread.Sleep(500);
            Data("account.cancel");
            Assert.True(t.Join(5000));
            Assert.Equal("Login cancelado.", err);
        }

        [Fact]
        public void NoKeyIsAcceptedAndThePlanStaysFree()
        {
            Assert.Equal("Cole a sua key.", Error("license.activate", A("key", " ")));
            Assert.Contains("formato inválido", Error("license.activate", A("key", "IXNERO-abc!")));
            Assert.Contains("formato inválido", Error("license.activate", A("key", "HIPPO-1234")));
            var blob = new byte[68]; blob[0] = 1;
            Assert.Contains("não é válida para este PC", Error("license.activate", A("key", License.Prefix + License.B64Url(blob))));
            const string hippo = "HIPPO-ACDEF-HJKMN-PRTWX-Y3467";
            Assert.Contains("Discord", Error("license.activate", A("key", hippo)));   // sem login não dá pra conferir
            Login();
            try { Assert.Equal("Key não encontrada.", Error("license.activate", A("key", hippo))); }   // o servidor recusa
            finally { Data("account.logout"); }
            Assert.Null(License.Stored());
            Assert.False(Lic.Pro);
            Assert.Equal("none", ((Dictionary<string, object>)Data("license.recheck"))["status"]);
            Assert.Equal("free", ((Dictionary<string, object>)Data("license.remove"))["plan"]);
        }

        // um servidor de licenças que dá sempre a mesma resposta, com um usuário do Discord conectado
        static System.Net.HttpListener LicenceServer(int code)
        {
            var l = new System.Net.HttpListener();
            l.Prefixes.Add("http://127.0.0.1:47823/");
            l.Start();
            new Thread(() =>
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes("{\"status\":\"active\"}");
                try { while (true) { var ctx = l.GetContext(); ctx.Response.StatusCode = code; ctx.Response.OutputStream.Write(b, 0, b.Length); ctx.Response.Close(); } }
                catch { }
            }) { IsBackground = true }.Start();
            Settings.Set("cloud.url", "http://127.0.0.1:47823");
            Discord.User = new DiscordUser { Id = "1", Username = "x" }; Discord.Token = "t";
            return l;
        }

        [Fact]
        public void OnlyA200AnswerMakesAKeyActive()
        {
            var l = LicenceServer(403);
            try { Assert.Equal("Key não aceita.", Error("license.activate", A("key", "HIPPO-ACDEF-HJKMN-PRTWX-Y3467"))); }
            finally { l.Close(); Discord.User = null; Discord.Token = null; }
            Assert.Null(License.Stored());
            Assert.False(Lic.Pro);
        }

        [Fact]
        public void CachedAnswerIsRefusedForAnotherKeyOrAnotherPc()
        {
            const string key = "HIPPO-ACDEF-HJKMN-PRTWX-Y3467";
            var hwid = typeof(Hwid).GetField("cached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string pc = Hwid.Get();
            var l = LicenceServer(200);
            try
            {
                Assert.True(Cloud.Check(key, true, false).Ok);   // a resposta fica guardada
                Assert.True(Cloud.Cached(key).Ok);
                Assert.Null(Cloud.Cached("HIPPO-ACDEF-HJKMN-PRTWX-Y3468"));
                hwid.SetValue(null, "ACDE-FHJK-MNPR-TWXY");   // o mesmo arquivo em outro PC
                Assert.Null(Cloud.Cached(key));
            }
            finally { hwid.SetValue(null, pc); l.Close(); Discord.User = null; Discord.Token = null; File.Delete(Path.Combine(Paths.User, "licenca.cache")); }
        }

        [Fact]
        public void LicenseCheckFormatsAndRefusals()
        {
            // um par de chaves só do teste: o app nunca aceita estas keys (a chave pública dele é outra)
            var d = BigInteger.Parse("4242424242424242424242424242");
            BigInteger qx, qy; Ecc.PublicFromPrivate(d, out qx, out qy);
            const string pc = "ACDE-FHJK-MNPR-TWXY";
            Assert.True(License.Check(License.Create(pc, 0, 0, d), pc, qx, qy).Valid);
            var life = License.Check(License.CreateUntil(pc, null, 3, d), pc, qx, qy);
            Assert.True(life.Valid && life.Lifetime && life.Flags == 3);
            Assert.Contains("venceu", License.Check(License.CreateUntil(pc, DateTime.UtcNow.AddHours(-2), 0, d), pc, qx, qy).Error);
            Assert.Contains("não é válida para este PC", License.Check(License.Create(pc, 30, 0, d), "ACDE-FHJK-MNPR-TWXA", qx, qy).Error);
            Assert.False(License.Check(License.Create(pc, 30, 0, d)).Valid);   // com a chave pública do app
            Assert.Equal("HIPPO-ACDEF-HJKMN-PRTWX-Y3467", License.NormalizeHippo(" hippo acdef-hjkmn prtwx y3467 "));
            Assert.Equal("", License.NormalizeHippo("HIPPO-ACDEF"));
            Assert.Equal("HIPPO-ACDEF-•••••-•••••-Y3467", License.Masked("HIPPO-ACDEF-HJKMN-PRTWX-Y3467"));
            Assert.Equal("IXNERO-abcdef•••wxyz", License.Masked("IXNERO-abcdefghijklmnopqrstuvwxyz"));
            Assert.Equal("ACDE-FHJK-MNPR-TWXY", Hwid.Normalize("acde fhjk-mnpr.twxy"));
            Assert.False(Hwid.LooksValid("ACDE-FHJK"));
        }

        [Fact]
        public void RecheckKeepsACachedLicenceThroughItsGraceWhileOffline()
        {
            const string hippo = "HIPPO-ACDEF-HJKMN-PRTWX-Y3467";
            License.Save(hippo);
            Settings.Set("cloud.url", "http://127.0.0.1:1");   // servidor fora do ar
            Discord.User = new DiscordUser { Id = "1", Username = "x" }; Discord.Token = "t";
            try
            {
                var cached = new CloudCheck { Status = CloudStatus.Active, Ok = true, GraceUntil = DateTime.UtcNow.AddDays(1), Expires = DateTime.UtcNow.AddDays(20) };
                Lic.State = cached;
                Assert.Same(cached, Lic.Recheck());
                Assert.True(Lic.Pro);
                Assert.Equal("active", Lic.View()["status"]);
                cached.GraceUntil = DateTime.UtcNow.AddMinutes(-1);   // a carência acabou
                Assert.Equal(CloudStatus.Offline, Lic.Recheck().Status);
                Assert.False(Lic.Pro);
                Assert.Equal("offline", Lic.View()["status"]);
                Lic.State = null;
                Assert.Equal("checking", Lic.View()["status"]);
            }
            finally { Lic.State = null; License.Remove(); Discord.User = null; Discord.Token = null; }
            Assert.Equal("none", Lic.View()["status"]);
            Assert.Equal("free", Lic.View()["plan"]);
        }
    }
}
