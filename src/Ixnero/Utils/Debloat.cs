/*
 * Keeps a catalogue of preinstalled Store packages, marks which ones are present, and uninstalls
 * the ones the caller passes, all through PowerShell via Shell. Refresh sets each entry's
 * Installed flag from one listing of installed package names and clears Selected for absent ones;
 * Remove runs one uninstall command per package and updates the same flags. Both methods change
 * the shared BloatApp objects in Apps in place, so any view built on those objects sees the new
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixnero
{
    // Bloatware: os apps que vêm instalados de fábrica que ninguém usa e que roubam CPU, RAM
    // e disco em segundo plano.
    //
    // Nota: alguns desses voltam via atualização ou ao abrir o Microsoft Store.
    public static class Debloat
    {
        // (pacote, nome amigável, se vale a pena algum aviso)
        public static readonly List<BloatApp> Apps = new List<BloatApp>
        {
            new BloatApp { Package = "MicrosoftWindows.Client.WebExperience", Name = "Widgets (Notícias e Interesses)", Note = "volta pela Loja: Windows Web Experience Pack" },
            new BloatApp { Package = "Microsoft.BingNews",           Name = "Notícias (Bing)" },
            new BloatApp { Package = "Microsoft.BingWeather",        Name = "Clima (Bing)" },
            new BloatApp { Package = "Microsoft.BingSearch",         Name = "Pesquisa Bing" },
            new BloatApp { Package = "Microsoft.GetHelp",            Name = "Obter Ajuda" },
            new BloatApp { Package = "Microsoft.Getstarted",         Name = "Dicas" },
            new BloatApp { Package = "Microsoft.MicrosoftSolitaireCollection", Name = "Paciência" },
            new BloatApp { Package = "Microsoft.People",             Name = "Pessoas" },
            new BloatApp { Package = "Microsoft.WindowsFeedbackHub", Name = "Hub de Comentários" },
            new BloatApp { Package = "Microsoft.WindowsMaps",        Name = "Mapas" },
            new BloatApp { Package = "Microsoft.MixedReality.Portal", Name = "Portal de Realidade Misturada" },
            new BloatApp { Package = "Microsoft.SkypeApp",           Name = "Skype", Note = "se ainda usa pra chamada, deixe" },
            new BloatApp { Package = "Microsoft.MicrosoftOfficeHub", Name = "Microsoft 365 (Office Hub)" },
            new BloatApp { Package = "Microsoft.Todos",              Name = "Microsoft To Do", Note = "lista de tarefas sincronizada" },
            new BloatApp { Package = "Clipchamp.Clipchamp",          Name = "Clipchamp" },
            new BloatApp { Package = "Microsoft.549981C3F5F10",      Name = "Cortana" },
            new BloatApp { Package = "MicrosoftTeams",               Name = "Teams (pessoal)", Note = "se usa pra trabalho/escola, deixe" },
            new BloatApp { Package = "MSTeams",                      Name = "Teams (novo)", Note = "se usa pra trabalho/escola, deixe" },
            new BloatApp { Package = "Microsoft.PowerAutomateDesktop", Name = "Power Automate" },
            new BloatApp { Package = "Microsoft.ZuneVideo",          Name = "Filmes e TV" },
            new BloatApp { Package = "Microsoft.Microsoft3DViewer",  Name = "Visualizador 3D" },
            new BloatApp { Package = "Microsoft.MSPaint",            Name = "Paint 3D" },
            new BloatApp { Package = "Microsoft.Wallet",             Name = "Carteira" },
            new BloatApp { Package = "Microsoft.OutlookForWindows",  Name = "Outlook (novo)", Note = "é o app de e-mail do Windows 11" },
            new BloatApp { Package = "Microsoft.Windows.DevHome",    Name = "Dev Home" },
            new BloatApp { Package = "Microsoft.Copilot",            Name = "Copilot" },
            new BloatApp { Package = "Microsoft.YourPhone",          Name = "Vincular ao Celular", Note = "usa pra ver notificações do celular no PC" },
            new BloatApp { Package = "Microsoft.ZuneMusic",           Name = "Media Player", Note = "é o player de música/vídeo padrão do Windows 11" },
            new BloatApp { Package = "king.com.CandyCrushSaga",      Name = "Candy Crush Saga" },
            new BloatApp { Package = "king.com.CandyCrushSodaSaga",  Name = "Candy Crush Soda" },
            new BloatApp { Package = "Disney.37853FC22B2CE",         Name = "Disney+" },
            new BloatApp { Package = "SpotifyAB.SpotifyMusic",       Name = "Spotify (versão da Loja)", Note = "só remove se tiver vindo da Loja" },
            new BloatApp { Package = "Facebook.Facebook",            Name = "Facebook" },
            new BloatApp { Package = "BytedancePte.Ltd.TikTok",      Name = "TikTok" },
            new BloatApp { Package = "Facebook.InstagramBeta",       Name = "Instagram" },
            new BloatApp { Package = "7EE7776C.LinkedInforWindows",  Name = "LinkedIn" },
            new BloatApp { Package = "AmazonVideo.PrimeVideo",       Name = "Prime Video" },
            new BloatApp { Package = "MicrosoftCorporationII.MicrosoftFamily", Name = "Família Microsoft" },
            new BloatApp { Package = "Microsoft.BingFinance",        Name = "Finanças (Bing)" },
            new BloatApp { Package = "Microsoft.BingSports",         Name = "Esportes (Bing)" },
            new BloatApp { Package = "Microsoft.Messaging",          Name = "Mensagens (antigo)" },
            new BloatApp { Package = "Microsoft.OneConnect",         Name = "Wi-Fi pago e celular" },
            new BloatApp { Package = "Microsoft.Print3D",            Name = "Impressão 3D" },
            new BloatApp { Package = "MicrosoftWindows.CrossDevice", Name = "Experiência entre dispositivos", Note = "faz parte do Vincular ao Celular" },

            new BloatApp { Package = "MicrosoftCorporationII.QuickAssist", Name = "Assistência Rápida", Note = "suporte remoto da Microsoft (a gente usa AnyDesk)" },
            new BloatApp { Package = "Microsoft.windowscommunicationsapps", Name = "Email e Calendário (antigo)", Note = "se ainda usa o Email antigo do Windows, deixe" },
            new BloatApp { Package = "Microsoft.Office.OneNote",    Name = "OneNote (Loja)", Note = "se usa pra anotações, deixe" },
            new BloatApp { Package = "Microsoft.MicrosoftStickyNotes", Name = "Notas Autoadesivas", Note = "se usa os post-its na tela, deixe" },
            new BloatApp { Package = "Microsoft.WindowsAlarms",     Name = "Alarmes e Relógio", Note = "timer e despertador do Windows" },
            new BloatApp { Package = "Microsoft.WindowsSoundRecorder", Name = "Gravador de Som" },
            new BloatApp { Package = "Microsoft.GamingApp",         Name = "App Xbox", Note = "se joga Game Pass no PC, deixe" },
            new BloatApp { Package = "Microsoft.XboxApp",           Name = "Xbox Console Companion (antigo)" },
            new BloatApp { Package = "Microsoft.XboxGamingOverlay", Name = "Xbox Game Bar", Note = "Win+G e gravação de clipes do Windows somem" },
            new BloatApp { Package = "Microsoft.MicrosoftJournal",  Name = "Journal" },
            new BloatApp { Package = "Microsoft.Windows.Ai.Copilot.Provider", Name = "Copilot (integração)" },
        };

        /// <summary>
        /// Re-reads the installed packages and updates every entry in Apps in place.
        /// </summary>
        public static void Refresh()
        {
            // Prints one package Name per line; only these short names are compared, not full
            // package identities.
            var r = Shell.PowerShell("Get-AppxPackage | ForEach-Object { $_.Name }", 60000);
            // Splits on CR and LF, drops empty lines and trims each name; matching ignores case,
            // so "microsoft.bingnews" matches "Microsoft.BingNews", but only whole names match. A
            // null Output gives an empty set and marks every entry not installed.
            var instalados = new HashSet<string>((r.Output ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            foreach (var a in Apps)
            {
                // Entries absent from the listing become not installed, even if they were marked
                // installed before.
                a.Installed = instalados.Contains(a.Package);
                // Clears Selected for absent packages, so a selection built from the flags holds
                // only installed ones.
                if (!a.Installed) a.Selected = false;
            }
        }

        /// <summary>
        /// Uninstalls each given app with its own PowerShell run and returns how many runs reported
        /// success; an empty sequence returns 0.
        /// </summary>
        public static int Remove(IEnumerable<BloatApp> apps)
        {
            int n = 0;
            // Copied with ToList first so the sequence is enumerated once, even if it is a query
            // over the Selected flags this loop changes.
            foreach (var a in apps.ToList())
            {
                // Single quotes are stripped from the package name before it goes inside the
                // single-quoted -Name argument, so the name cannot end the quoted text early. If
                // the package is absent, Get-AppxPackage yields nothing and nothing is piped to
                // Remove-AppxPackage.
                var r = Shell.PowerShell("Get-AppxPackage -Name '" + a.Package.Replace("'", string.Empty) + "' | Remove-AppxPackage -ErrorAction SilentlyContinue", 120000);
                // Installed follows the run result alone, without listing packages again: a
                // successful run marks the app removed, a failed one marks it still installed.
                a.Installed = !r.Ok;
                // Selection is cleared for every app, whether removal succeeded or not.
                a.Selected = false;
                // Only runs reported as successful count toward the returned total.
                if (r.Ok) n++;
                // Logs each attempt with the package name and the run's code, success or not.
                Log.Write("Debloat: " + a.Package + " " + r.Code);
            }
            return n;
        }
    }
}
