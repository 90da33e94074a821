using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Ixnero
{
    /// <summary>A lista de ajustes do Windows (aba Otimizações).</summary>
    public static class Catalog
    {
        const string Tcpip = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
        const string NetProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        const string WifiSub = "19cbb8fa-5279-450e-9fac-8a3d5fedd0c1", WifiSave = "12bbebe6-58d6-4636-95bb-3217ef867c1a";
        const string MemMgmt = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", Mouse = @"Control Panel\Mouse";

        static List<Tweak> all;
        static readonly object L = new object();
        public static List<Tweak> All { get { lock (L) { if (all == null) { all = Build(); foreach (var t in all) t.Refresh(); } return all; } } }

        static Tweak T(string id, string cat, int level, string name, string desc, params Op[] ops)
        {
            var t = new Tweak { Id = id, Cat = cat, Level = level, Name = name, Desc = desc };
            t.Ops.AddRange(ops);
            return t;
        }
        static RegOp Dw(string hive, string path, string name, int v, object def) { return new RegOp(hive, path, name, v, RegistryValueKind.DWord, def); }
        static RegOp Sz(string hive, string path, string name, string v, object def) { return new RegOp(hive, path, name, v, RegistryValueKind.String, def); }

        static List<Tweak> Build()
        {
            var l = new List<Tweak>();
            // ---------- rede (FnNet.PingTweaks) ----------
            l.Add(T("net_throttle", "LAT", 1, "Sem limite de rede pra multimídia", "O Windows segura pacotes de rede enquanto toca som ou vídeo. Desligar tira esse freio do jogo.",
                Dw("HKLM", NetProfile, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), 10)));
            l.Add(T("nagle_off", "LAT", 2, "Algoritmo de Nagle desligado", "Pacotes pequenos saem na hora, sem esperar juntar. Menos atraso em jogo online.",
                Dyn.Group(Dyn.Nagle)));
            var nic = T("nic_power", "LAT", 2, "Placa de rede sem economia de energia", "A placa não cochila nem reduz velocidade pra economizar: evita picos de ping.",
                Dyn.Group(Dyn.NicPower));
            nic.LaptopSkip = true; l.Add(nic);
            l.Add(T("int_moderation_off", "LAT", 3, "Moderação de interrupções desligada", "A placa avisa cada pacote na hora em vez de juntar vários. Menos latência, um pouco mais de CPU.",
                Dyn.Group(Dyn.InterruptModeration)));
            l.Add(T("lso_off", "LAT", 3, "Large Send Offload desligado", "A placa para de juntar envios grandes, que atrasam os pacotes do jogo.",
                Dyn.Group(() => Dyn.NicProps(new[] { "*LsoV2IPv4", "*LsoV2IPv6" }, "0", "1"))));
            l.Add(T("flow_control_off", "LAT", 3, "Controle de fluxo desligado", "Sem pausas pedidas pelo roteador no meio da partida.",
                Dyn.Group(() => Dyn.NicProps(new[] { "*FlowControl" }, "0", "3"))));
            l.Add(T("wol_off", "LAT", 2, "Wake-on-LAN desligado", "A placa para de vigiar pacotes pra ligar o PC: menos trabalho e nada acordando o PC sozinho.",
                Dyn.Group(() => Dyn.NicProps(new[] { "*WakeOnMagicPacket", "*WakeOnPattern" }, "0", "1"))));
            l.Add(T("rsc_off", "LAT", 3, "Agrupamento de recebimento (RSC) desligado", "Os pacotes que chegam não esperam ser agrupados: o jogo recebe antes.",
                Dyn.Group(() => Dyn.NicProps(new[] { "*RscIPv4", "*RscIPv6" }, "0", "1"))));
            l.Add(T("pkt_coalescing_off", "LAT", 3, "Agrupamento de pacotes desligado", "A placa entrega cada pacote sem segurar pra juntar com outros.",
                Dyn.Group(() => Dyn.NicProps(new[] { "*PacketCoalescing" }, "0", "1"))));
            l.Add(T("delivery_p2p_off", "LAT", 1, "Windows Update sem enviar pra outros PCs", "O Windows para de usar sua internet pra mandar atualização pra PCs de fora.",
                Dw("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0, null)));
            l.Add(T("tcp_ports", "LAT", 2, "Mais portas TCP e liberação rápida", "Mais portas livres e portas fechadas voltam em 30 s: evita erro de conexão com muita coisa aberta.",
                Dw("HKLM", Tcpip, "MaxUserPort", 65534, null), Dw("HKLM", Tcpip, "TcpTimedWaitDelay", 30, null)));
            var ndu = T("ndu_off", "LAT", 3, "Monitor de uso de rede (NDU) desligado", "O serviço que conta o uso de dados por app é conhecido por vazar memória e pesar na rede.",
                new SvcOp("Ndu", 4, 2));
            ndu.Reboot = true; l.Add(ndu);
            var wifi = T("wifi_power", "LAT", 2, "Wi-Fi no desempenho máximo", "O adaptador sem fio não economiza energia na tomada: menos oscilação de ping.",
                new PowerOp(WifiSub, WifiSave, 0, 2));
            wifi.LaptopSkip = true; l.Add(wifi);
            var v4 = T("ipv4_pref", "LAT", 4, "Preferir IPv4 ao IPv6", "Conexões saem primeiro por IPv4, que em muitas operadoras tem rota melhor até os servidores de jogo.",
                Dw("HKLM", @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 0x20, null));
            v4.Reboot = true; v4.Risk = 1; l.Add(v4);

            // ---------- dispositivos, boot, placa de vídeo ----------
            var usb = T("usb_power", "PWR", 2, "USB sem suspensão seletiva", "Mouse, teclado e headset USB não entram em economia: some o engasgo do primeiro clique.",
                Dyn.Group(Dyn.UsbPower));
            usb.LaptopSkip = true; usb.Reboot = true; l.Add(usb);
            var win = T("windowed_games", "GPU", 2, "Otimizações para jogos em janela", "Jogo em janela ou sem borda usa o modo de apresentação moderno: menos input lag, igual à tela cheia.",
                Dyn.WindowedGames());
            win.MinBuild = 22000; l.Add(win);
            l.Add(T("dx_vrr", "GPU", 3, "Sem a otimização de VRR do Windows", "Tira a camada do Windows que mexe na taxa variável em jogos antigos: evita tremida em monitor G-Sync/FreeSync.",
                Dyn.DxKey("VRROptimizeEnable", "0")));
            var tick = T("dynamic_tick_off", "BOOT", 4, "Tick dinâmico desligado", "O relógio do Windows não para pra economizar energia: timer mais estável em jogo.",
                Dyn.BcdFlag("disabledynamictick"));
            tick.Reboot = true; tick.BitLockerSkip = true; tick.Risk = 3; l.Add(tick);
            var clock = T("platform_clock", "BOOT", 3, "Relógio da plataforma no padrão", "Tira o 'useplatformclock' que outros otimizadores ligam: ele deixa o timer mais lento.",
                Dyn.PlatformClockDefault());
            clock.Reboot = true; clock.BitLockerSkip = true; l.Add(clock);
            var hpet = T("hpet_off", "BOOT", 4, "HPET desligado no Gerenciador de Dispositivos", "Desativa o timer de eventos de alta precisão: em alguns PCs dá menos latência, em outros piora. Teste.",
                Dyn.HpetDevice());
            hpet.Risk = 2; l.Add(hpet);
            l.Add(T("nvidia_telemetry_off", "GPU", 2, "Telemetria da NVIDIA desligada", "As tarefas agendadas que mandam dados de uso pra NVIDIA param de rodar.",
                Dyn.NvidiaTelemetry()));
            var hags = T("hags_on", "GPU", 3, "Agendamento de GPU acelerado por hardware", "A própria placa organiza a fila de quadros: menos latência e CPU livre. Precisa de driver recente.",
                Dyn.RegIfKey("HKLM", @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1));
            hags.Reboot = true; l.Add(hags);
            var mit = T("mitigations_off", "SEC", 4, "Proteções Spectre e Meltdown desligadas", "Em processador antigo devolve desempenho perdido com as correções de segurança.",
                Dyn.DwordBits("HKLM", MemMgmt, "FeatureSettingsOverride", 3), Dyn.DwordBits("HKLM", MemMgmt, "FeatureSettingsOverrideMask", 3));
            mit.Risk = 3; mit.Reboot = true; mit.Warn = "Deixa o PC vulnerável a ataques de Spectre/Meltdown. Só num PC usado pra jogar."; l.Add(mit);

            // ---------- mouse, teclado, menus ----------
            var mouse = T("mouse_accel_off", "INPUT", 1, "Aceleração do mouse desligada", "A mira anda o mesmo tanto que a sua mão, em qualquer velocidade.",
                Sz("HKCU", Mouse, "MouseSpeed", "0", "1"), Sz("HKCU", Mouse, "MouseThreshold1", "0", "6"), Sz("HKCU", Mouse, "MouseThreshold2", "0", "10"),
                Sz("HKCU", Mouse, "MouseSensitivity", "10", null));
            mouse.After = () => { Dyn.ApplyMouse(); Dyn.ApplyMouseSpeed(); }; l.Add(mouse);
            var kb = T("keyboard_fast", "INPUT", 2, "Teclado com resposta rápida", "Menor atraso antes de repetir a tecla e repetição na velocidade máxima.",
                Sz("HKCU", @"Control Panel\Keyboard", "KeyboardDelay", "0", "1"), Sz("HKCU", @"Control Panel\Keyboard", "KeyboardSpeed", "31", null));
            kb.After = Dyn.ApplyKeyboard; l.Add(kb);
            var menu = T("menu_delay", "DEF", 1, "Menus sem atraso", "Os menus do Windows abrem na hora, sem a espera de 0,4 s.",
                Sz("HKCU", @"Control Panel\Desktop", "MenuShowDelay", "0", "400"));
            menu.After = Dyn.ApplyMenuDelay; l.Add(menu);

            // ---------- energia ----------
            var plan = T("hippo_plan", "PWR", 2, "Plano de energia Hippo Ultimate", "Uma cópia do Desempenho Máximo do Windows, ativa: processador sem frear e sem cochilo.",
                new FuncOp(Plans.Detect, Plans.Apply, Plans.Revert));
            plan.LaptopSkip = true; l.Add(plan);
            return l;
        }
    }

    /// <summary>Os ajustes comuns de cada jogo e os jogos que o usuário adicionou.</summary>
    public static class GameOpt
    {
        /// <summary>Caminhos dos .exe adicionados pelo usuário (setting "games", separados por '|').</summary>
        public static List<string> Games
        {
            get { return Settings.Get("games", string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }
            set { Settings.Set("games", string.Join("|", value.Distinct(StringComparer.OrdinalIgnoreCase))); }
        }

        public static List<Tweak> BuildFor(string prefix, string exeName, string exePath, bool net)
        {
            var list = new List<Tweak>();
            var gpu = new Tweak { Id = prefix + "_gpu", Cat = "game", Level = 0, Risk = 1, Name = "Placa de vídeo dedicada para o jogo",
                Desc = "O Windows sempre abre o jogo na GPU de alto desempenho, nunca na integrada." };
            var fso = new Tweak { Id = prefix + "_fso", Cat = "game", Level = 0, Risk = 1, Name = "Tela cheia de verdade para o jogo",
                Desc = "Desliga as otimizações de tela cheia do Windows no jogo: menos input lag em tela cheia." };
            if (!string.IsNullOrEmpty(exePath))
            {
                gpu.Ops.Add(new RegOp("HKCU", @"Software\Microsoft\DirectX\UserGpuPreferences", exePath, "GpuPreference=2;", RegistryValueKind.String, null));
                fso.Ops.Add(new RegOp("HKCU", @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", exePath, "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", RegistryValueKind.String, null));
            }
            list.Add(gpu); list.Add(fso);
            var cpu = new Tweak { Id = prefix + "_cpu", Cat = "game", Level = 0, Risk = 1, Name = "Prioridade alta de CPU para o jogo",
                Desc = "Toda vez que o jogo abre, o Windows já dá prioridade alta pra ele no processador." };
            cpu.Ops.Add(new RegOp("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + exeName + @"\PerfOptions", "CpuPriorityClass", 3, RegistryValueKind.DWord, null));
            list.Add(cpu);
            if (net)
            {
                var qos = new Tweak { Id = prefix + "_qos", Cat = "game", Level = 0, Risk = 1, Name = "Prioridade de rede para o jogo (QoS)",
                    Desc = "Os pacotes do jogo saem marcados como tempo real (DSCP 46): o roteador que respeita QoS passa eles na frente." };
                string key = @"SOFTWARE\Policies\Microsoft\Windows\QoS\Hippo " + prefix;
                qos.Ops.Add(new RegOp("HKLM", key, "Version", "1.0", RegistryValueKind.String, null));
                qos.Ops.Add(new RegOp("HKLM", key, "Application Name", exeName, RegistryValueKind.String, null));
                foreach (string n in new[] { "Protocol", "Local Port", "Local IP", "Local IP Prefix Length", "Remote Port", "Remote IP", "Remote IP Prefix Length" })
                    qos.Ops.Add(new RegOp("HKLM", key, n, "*", RegistryValueKind.String, null));
                qos.Ops.Add(new RegOp("HKLM", key, "DSCP Value", "46", RegistryValueKind.String, null));
                qos.Ops.Add(new RegOp("HKLM", key, "Throttle Rate", "-1", RegistryValueKind.String, null));
                list.Add(qos);
            }
            return list;
        }
    }

    /// <summary>O plano de energia "Hippo Ultimate": cópia do Desempenho Máximo do Windows.</summary>
    public static class Plans
    {
        public const string OurName = "Hippo Ultimate";
        const string Ultimate = "e9a42b02-d5df-448d-aa00-03f14749eb61", Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
        static readonly Regex Line = new Regex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+\((.+?)\)\s*(\*)?");

        static IEnumerable<Match> List()
        {
            var r = Shell.Run(Shell.Sys("powercfg.exe"), "/list", 15000, false);
            return (r.Output ?? string.Empty).Split('\n').Select(x => Line.Match(x)).Where(m => m.Success);
        }

        /// <summary>O GUID do nosso plano, ou null quando ele não existe.</summary>
        public static string FindOurs()
        {
            var m = List().FirstOrDefault(x => x.Groups[2].Value.Trim() == OurName);
            return m == null ? null : m.Groups[1].Value.ToLowerInvariant();
        }

        public static OpState Detect()
        {
            var ours = List().FirstOrDefault(x => x.Groups[2].Value.Trim() == OurName);
            return ours != null && ours.Groups[3].Success ? OpState.Applied : OpState.NotApplied;
        }

        public static void Apply()
        {
            string g = FindOurs();
            if (g == null)
            {
                var r = Shell.Run(Shell.Sys("powercfg.exe"), "/duplicatescheme " + Ultimate, 15000);
                var m = Line.Match(r.Output ?? string.Empty);
                if (!r.Ok || !m.Success) throw new Exception("O Windows não deixou criar o plano de energia: " + (r.Output ?? string.Empty).Trim());
                g = m.Groups[1].Value;
                Shell.Run(Shell.Sys("powercfg.exe"), "/changename " + g + " \"" + OurName + "\"", 15000);
            }
            var cur = List().FirstOrDefault(x => x.Groups[3].Success && x.Groups[2].Value.Trim() != OurName);
            if (cur != null) Backup.Keep("PLAN|active", cur.Groups[1].Value);
            if (!Shell.Run(Shell.Sys("powercfg.exe"), "/setactive " + g, 15000).Ok) throw new Exception("O Windows não deixou ativar o plano " + OurName + ".");
        }

        public static void Revert()
        {
            string g = FindOurs();
            if (g == null) return;
            string prev;
            Shell.Run(Shell.Sys("powercfg.exe"), "/setactive " + (Backup.TryGet("PLAN|active", out prev) ? prev : Balanced), 15000);
            Backup.Remove("PLAN|active");
            Shell.Run(Shell.Sys("powercfg.exe"), "/delete " + g, 15000);
        }
    }
}
