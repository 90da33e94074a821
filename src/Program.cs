using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ixnero
{
    static class Program
    {
        static int ticking;
        static System.Threading.Timer ticker;

        [STAThread]
        static void Main(string[] args)
        {
            bool hidden = args.Any(x => x.Equals("--tray", StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log.Write("Erro na interface: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("Erro não tratado: " + e.ExceptionObject);
            Log.Write("Hippo Optimizer " + Updater.Ver + " iniciando" + (hidden ? " (bandeja)" : string.Empty));

            SysInfo.LoadStatic();
            Bg.Run(SysInfo.LoadSlow);
            Booster.AutoRam = Settings.GetBool("autoram", false);
            Guarded("MemTools.RecoverFrozen", MemTools.RecoverFrozen);
            Guarded("Discord.LoadSaved", () => Discord.LoadSaved());
            Guarded("Lic.Boot", Lic.Boot);
            Booster.AutoGame = Lic.Pro && Settings.GetBool("autogame", false);   // "Boost quando o jogo abrir" é do PRO
            Guarded("Automations.Boot", Automations.Boot);
            Commands.Register();
            Bg.Run(() => Stats.EnsureBaseline(null));
            ticker = new System.Threading.Timer(_ => Tick(), null, 2000, 2000);
            Application.Run(new MainWindow(hidden));
            ticker.Dispose();
        }

        // um relógio só pra tudo que roda em segundo plano
        static void Tick()
        {
            if (Interlocked.CompareExchange(ref ticking, 1, 0) != 0) return;
            try
            {
                Guarded("Booster.GameTick", Booster.GameTick);
                Guarded("Booster.AutoTick", Booster.AutoTick);
                Guarded("Automations.Tick", Automations.Tick);
                Guarded("Lasso.Tick", Lasso.Tick);
                Guarded("GameSession.Tick", GameSession.Tick);
                Guarded("SelfLite.Tick", SelfLite.Tick);
            }
            finally { Interlocked.Exchange(ref ticking, 0); }
        }

        static void Guarded(string what, Action a)
        {
            try { a(); } catch (Exception e) { Log.Write(what + ": " + e.Message); }
        }
    }
}
