using System;
using System.Drawing;

namespace Ixnero
{
    // On/Off (ajustes de jogo) são os mesmos valores de Applied/NotApplied, pra o Tweak.Refresh contar certo
    public enum OpState { NA, Applied, NotApplied, On = Applied, Off = NotApplied }

    public enum TweakState { NA, Applied, NotApplied, Partial }

    /// <summary>Regra de processo do Lasso. Serializada como "exe|prioridade|cpu|io|eco" (sem ';').</summary>
    public class ProcRule
    {
        public string Exe;
        public int Priority;     // 0 padrão, 1 baixa, 5 abaixo, 2 normal, 6 acima, 3 alta
        public int Cpu;          // 0 todos, 1 só núcleos P, 2 sem o núcleo 0
        public bool IoHigh, NoEco;
        public string Name { get { return Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Exe.Substring(0, Exe.Length - 4) : Exe; } }

        public static ProcRule Parse(string s)
        {
            var p = (s ?? string.Empty).Split('|');
            if (p.Length < 5 || p[0].Trim().Length == 0) return null;
            int pr, cpu;
            if (!int.TryParse(p[1], out pr) || !int.TryParse(p[2], out cpu)) return null;
            return new ProcRule { Exe = p[0].Trim(), Priority = pr, Cpu = cpu, IoHigh = p[3] == "1", NoEco = p[4] == "1" };
        }

        public string Serialize()
        {
            return (Exe ?? string.Empty).Replace(";", "") + "|" + Priority + "|" + Cpu + "|" + (IoHigh ? "1" : "0") + "|" + (NoEco ? "1" : "0");
        }
    }

    /// <summary>Resumo de uma partida (GameSession).</summary>
    public class SessionReport
    {
        public string Game, Key, Verdict, Tip;
        public DateTime Start;
        public int Minutes, CpuAvg, CoreMax, GpuAvg, RamMax, Samples;
        public int FpsAvg = -1, FpsLow = -1;
    }

    /// <summary>App da Microsoft Store que o Debloat pode remover.</summary>
    public class BloatApp
    {
        public string Package, Name, Note;
        public bool Installed, Selected;
    }

    public class DiscordUser
    {
        public string Id, Username, GlobalName, Avatar;
        public Image AvatarImage;
    }

    public enum MemberStatus { Member, NotMember, BadToken, Offline, Error }
}
