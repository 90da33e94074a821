/*
 * Holds video settings and crosshair data, and turns a crosshair's fields into a
 * semicolon-separated code string. Code builds that string from the current field values each time
 * it is read. Rgb gives a preview color for a color index. Presets holds six ready crosshairs, and
 * any field a preset leaves unset keeps its class default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Ixnero
{
    /// <summary>Um pacote de configs de vídeo do Valorant.</summary>
    public class VlSettings
    {
        /// <summary>
        /// All fields default to zero or false, except Letterbox and Extras, which start true.
        /// </summary>
        public int Quality;
        public int ResX, ResY;
        public int Window;
        public bool VSync, RiotFile;
        public int Accounts;
        public bool Letterbox = true;
        public bool Extras = true;
    }

    /// <summary>Um crosshair do Valorant.</summary>
    public class VlCrosshair
    {
        public string Name, Note;
        public int Color;              // 0 Branco 1 Verde 2 Verde-amarelado 3 Amarelo-verde 4 Amarelo 5 Ciano 6 Rosa 7 Vermelho
        public bool Outline, Dot;
        public bool Inner = true;
        public int DotSize = 2;
        public int Thick = 2, Len = 4, Offset = 2; // linhas interiores (espessura/comprimento/deslocamento)

        /// <summary>String de crosshair da Riot.</summary>
        public string Code
        {
            get
            {
                // Segments are appended in a fixed order. Example: the first preset (Color 5, no
                // outline, no dot, Inner true, Thick 2, Len 4, Offset 2) yields
                // "0;P;c;5;h;0;0t;2;0l;4;0o;2;0a;1;0f;0;1b;0".
                var s = new System.Text.StringBuilder("0;P;");
                // The color segment is written only for a nonzero index, so white (0) adds nothing
                // here.
                if (Color != 0) s.Append("c;").Append(Color).Append(';');
                s.Append(Outline ? "o;1;" : "h;0;");
                if (Dot) s.Append("d;1;z;").Append(DotSize).Append(";a;1;");
                // With Inner false, the thickness, length and offset values are ignored and only
                // "0b;0;" is written.
                if (Inner)
                    s.Append("0t;").Append(Thick).Append(";0l;").Append(Len)
                     .Append(";0o;").Append(Offset).Append(";0a;1;0f;0;");
                else
                    s.Append("0b;0;");
                s.Append("1b;0"); // grupo externo desligado
                return s.ToString();
            }
        }

        /// <summary>Cor visual (prévia) de um índice de crosshair Riot.</summary>
        public static Color Rgb(int c)
        {
            // Any index outside 1 to 7, including 0 and negative values, falls to white.
            switch (c)
            {
                case 1: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 2: return System.Drawing.Color.FromArgb(127, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(223, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 5: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 7: return System.Drawing.Color.FromArgb(255, 0, 0);
                default: return System.Drawing.Color.White;
            }
        }

        /// <summary>Seis presets diferentes (cor/tamanho/dot/contorno).</summary>
        public static readonly List<VlCrosshair> Presets = new List<VlCrosshair>
        {
            new VlCrosshair { Name="Clássica pequena",     Note="Ciano, sem contorno",          Color=5, Len=4, Offset=2 },
            new VlCrosshair { Name="Só o ponto",           Note="Ciano, foco total na cabeça",  Color=5, Inner=false, Dot=true, DotSize=3 },
            new VlCrosshair { Name="Cruz fina",            Note="Verde, 1 px de espessura",     Color=1, Thick=1, Len=3, Offset=2 },
            new VlCrosshair { Name="Amarela com contorno", Note="Aparece em qualquer mapa",     Color=4, Outline=true, Len=4, Offset=2 },
            new VlCrosshair { Name="Branca com ponto",     Note="Limpa e discreta",             Color=0, Dot=true, DotSize=2, Len=3, Offset=3 },
            new VlCrosshair { Name="Rosa estática",        Note="Contraste alto, sem erro de tiro", Color=6, Len=5, Offset=1 },
        };
    }
}
