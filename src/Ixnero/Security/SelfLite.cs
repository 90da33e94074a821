using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Ixnero
{
    // Quando a janela do Ixnero Optimizer está escondida ou há jogo rodando, o app entra no
    // modo leve: prioridade abaixo do normal e limitação de energia do Windows. Quando aparece e
    // não há jogo, volta a ser o app normal. O toggle roda nas transições; com a janela escondida
    // a memória é recompactada a cada 5 minutos.
    public static class SelfLite
    {
        /// <summary>
        /// ControlMask selects execution-speed throttling. StateMask with the same bit turns it on,
        /// and 0 explicitly turns it off.
        /// </summary>
        const int ProcessPowerThrottling = 4;
        const uint EXECUTION_SPEED = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        struct PowerThrottling
        {
            public uint Version, ControlMask, StateMask;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PowerThrottling info, uint size);
        [DllImport("psapi.dll")]
        static extern bool EmptyWorkingSet(IntPtr h);

        /// <summary>
        /// -1 matches neither want value, so the first Tick always applies a mode.
        /// </summary>
        static int mode = -1;                 // -1 desconhecido, 0 normal, 1 lite
        public static volatile bool WindowHidden;
        /// <summary>
        /// A MaxValue trimAt means no trim is pending. A MinValue lastTrim makes the first hidden
        /// Tick trim immediately.
        /// </summary>
        static DateTime trimAt = DateTime.MaxValue, lastTrim = DateTime.MinValue;

        public static bool Lite { get { return mode == 1; } }

        /// <summary>
        /// A later call pushes the single pending trim back; Tick performs it.
        /// </summary>
        public static void TrimSoon()
        {
            trimAt = DateTime.UtcNow.AddSeconds(3);
        }

        public static void Trim()
        {
            try
            {
                // The large object heap is compacted only during the next full collection; the
                // setting then resets itself.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                // Finalizers finish before pages are dropped, so their memory is freed first.
                GC.WaitForPendingFinalizers();
                using (var me = Process.GetCurrentProcess())
                {
                    EmptyWorkingSet(me.Handle); // tira páginas inativas do working set
                }
                lastTrim = DateTime.UtcNow;
            }
            catch { }
        }

        /// <summary>
        /// Trims only happen here, so their timing depends on how often this is called.
        /// </summary>
        public static void Tick()
        {
            var now = DateTime.UtcNow;
            if (now >= trimAt)
            {
                // Cleared before trimming, so a scheduled trim runs once.
                trimAt = DateTime.MaxValue;
                Trim();
            }
            else if (WindowHidden && (now - lastTrim).TotalMinutes >= 5)
                Trim();

            int want = (WindowHidden || Booster.RunningGame() != null) ? 1 : 0;
            // Priority and throttling change only on transitions. mode is set before the calls, so
            // a failed call is not retried until the next transition.
            if (want == mode) return;
            mode = want;
            try
            {
                using (var me = Process.GetCurrentProcess())
                {
                    me.PriorityClass = want == 1 ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;
                    var pt = new PowerThrottling { Version = 1, ControlMask = EXECUTION_SPEED, StateMask = want == 1 ? EXECUTION_SPEED : 0 };
                    try
                    {
                        // The size must be the marshaled struct size (three uints, 12 bytes).
                        SetProcessInformation(me.Handle, ProcessPowerThrottling, ref pt, (uint)Marshal.SizeOf(typeof(PowerThrottling)));
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
