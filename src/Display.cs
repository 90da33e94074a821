using System;
using System.Runtime.InteropServices;

namespace Ixnero
{
    /// <summary>Taxa de atualização do monitor principal. Uma leitura só (EnumDisplaySettings) serve aos dois nomes.</summary>
    public static class Insights
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ChangeDisplaySettings(ref DEVMODE dm, int flags);

        const int ENUM_CURRENT_SETTINGS = -1, DM_DISPLAYFREQUENCY = 0x400000, CDS_UPDATEREGISTRY = 1;
        public static int CurHz, MaxHz;

        static DEVMODE New() { return new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) }; }

        /// <summary>Lê o Hz atual e o maior que o monitor aceita na resolução atual (0 quando não dá pra ler).</summary>
        public static void RefreshHz()
        {
            try
            {
                var cur = New();
                if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref cur)) { CurHz = MaxHz = 0; return; }
                int max = cur.dmDisplayFrequency;
                var m = New();
                for (int i = 0; EnumDisplaySettings(null, i, ref m); i++)
                    if (m.dmPelsWidth == cur.dmPelsWidth && m.dmPelsHeight == cur.dmPelsHeight && m.dmDisplayFrequency > max) max = m.dmDisplayFrequency;
                CurHz = cur.dmDisplayFrequency; MaxHz = max;
            }
            catch { CurHz = MaxHz = 0; }
        }

        /// <summary>Sobe o monitor pro Hz máximo. Devolve o erro, ou null quando deu certo.</summary>
        public static string SetMaxHz()
        {
            try
            {
                RefreshHz();
                if (MaxHz <= 0) return "Não deu pra ler as taxas do monitor.";
                var dm = New();
                if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)) return "Não deu pra ler o modo do monitor.";
                dm.dmDisplayFrequency = MaxHz; dm.dmFields = DM_DISPLAYFREQUENCY;
                int r = ChangeDisplaySettings(ref dm, CDS_UPDATEREGISTRY);
                if (r != 0) return "O Windows recusou " + MaxHz + " Hz (código " + r + ").";
                RefreshHz();
                Log.Write("Monitor em " + CurHz + " Hz");
                return null;
            }
            catch (Exception e) { return "Não deu pra mudar o Hz: " + e.Message; }
        }

        /// <summary>Integridade da memória (HVCI) ligada.</summary>
        public static bool HvciOn()
        {
            return Reg.GetInt("HKLM", @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0) == 1;
        }
    }

    public static class Display
    {
        public static int RefreshRate() { Insights.RefreshHz(); return Insights.CurHz; }
    }
}
