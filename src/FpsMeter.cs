using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace Ixnero
{
    /// <summary>FPS do jogo pelos eventos de Present do DirectX (ETW, igual ao PresentMon). Precisa de
    /// Windows e administrador; onde o ETW não existe, Supported é falso e nenhuma chamada lança.</summary>
    public static class FpsMeter
    {
        public class Stats { public int Frames; public double Avg, Low1; }

        static readonly Guid Dxgi = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");   // Microsoft-Windows-DXGI, Present_Start = 42
        static readonly object L = new object();
        static readonly List<double> frames = new List<double>();   // instante de cada quadro (ms)
        static HashSet<int> pids = new HashSet<int>();
        static object session;      // TraceEventSession, só tocado pelos métodos de ETW
        static bool? supported;

        public static string LastError;
        public static bool Running { get { return session != null; } }

        public static bool Supported
        {
            get
            {
                if (supported == null)
                {
                    try { supported = Environment.OSVersion.Platform == PlatformID.Win32NT && Elevated(); }
                    catch { supported = false; }
                }
                return supported.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Elevated() { return TraceEventSession.IsElevated() == true; }

        public static void Track(int[] ids) { lock (L) pids = new HashSet<int>(ids ?? new int[0]); }

        public static bool Start()
        {
            if (Running) return true;
            if (!Supported) { LastError = "Medidor de FPS indisponível neste sistema."; return false; }
            try { lock (L) frames.Clear(); StartEtw(); LastError = null; return true; }
            catch (Exception e) { LastError = e.Message; session = null; return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartEtw()
        {
            var s = new TraceEventSession("HippoOptimizer-Fps");
            s.EnableProvider(Dxgi, TraceEventLevel.Informational, ulong.MaxValue);
            s.Source.AllEvents += e =>
            {
                if (e.ProviderGuid != Dxgi || (int)e.ID != 42) return;
                lock (L) { if (pids.Contains(e.ProcessID) && frames.Count < 2000000) frames.Add(e.TimeStampRelativeMSec); }
            };
            session = s;
            new Thread(() => { try { s.Source.Process(); } catch (Exception e) { LastError = e.Message; } }) { IsBackground = true, Name = "fps" }.Start();
        }

        public static void Stop()
        {
            if (session == null) return;
            try { StopEtw(); } catch { }
            session = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StopEtw() { ((TraceEventSession)session).Dispose(); }

        /// <summary>Quadros dos últimos <paramref name="seconds"/> segundos (0 = desde o Start): média e 1% low.</summary>
        public static Stats Read(int seconds)
        {
            var r = new Stats();
            double[] t;
            lock (L) t = frames.ToArray();
            if (t.Length < 2) return r;
            int from = 0;
            if (seconds > 0) { double since = t[t.Length - 1] - seconds * 1000.0; while (from < t.Length - 1 && t[from] < since) from++; }
            var gaps = new List<double>();
            for (int i = from + 1; i < t.Length; i++) if (t[i] > t[i - 1]) gaps.Add(t[i] - t[i - 1]);
            if (gaps.Count == 0) return r;
            r.Frames = gaps.Count + 1;
            r.Avg = 1000.0 / gaps.Average();
            var worst = gaps.OrderByDescending(x => x).Take(Math.Max(1, gaps.Count / 100)).ToList();
            r.Low1 = 1000.0 / worst.Average();
            return r;
        }
    }
}
