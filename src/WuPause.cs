/*
 * Pauses and resumes Windows Update through pause start and end timestamps, stored as UTC text
 * under the update settings key in HKLM, and reads the current pause end back. Pause extends any
 * pause still in force, capped at 35 days from now, and Resume deletes all six values.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Ixnero
{
    public static class WuPause
    {
        const string Key = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        /// <summary>
        /// Writes UTC in a fixed form ending in Z, whatever the machine's culture.
        /// </summary>
        static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns local time only for a future end. A missing, unreadable or past value gives
        /// null.
        /// </summary>
        public static DateTime? PausedUntil()
        {
            try
            {
                var v = Reg.GetStr("HKLM", Key, "PauseUpdatesExpiryTime");
                if (!string.IsNullOrEmpty(v) && DateTime.TryParse(v, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                {
                    var local = t.ToLocalTime();
                    if (local > DateTime.Now) return local;
                }
            }
            catch { }
            return null;
        }

        public static void Pause(int days)
        {
            // Clamps the request to between 1 and 35 days, so 50 becomes 35 and 0 becomes 1.
            days = Math.Max(1, Math.Min(35, days));
            var now = DateTime.UtcNow;
            var physical = PausedUntil();            // o que a máquina manda agora
            var start = now;
            // Adds the days to the current pause end. For example, 10 days left plus a 30-day
            // request gives 40 days, which the cap cuts to 35.
            var end = (physical.HasValue ? physical.Value.ToUniversalTime() : now).AddDays(days);
            if (end > now.AddDays(35)) end = now.AddDays(35);   // teto de 35 dias
            // During an active pause, only missing start values are written, so an existing start
            // time is kept.
            foreach (var k in Starts)
                if (!physical.HasValue || Reg.Get("HKLM", Key, k) == null)
                    Reg.Set("HKLM", Key, k, Iso(start), RegistryValueKind.String);
            foreach (var k in Ends)
                Reg.Set("HKLM", Key, k, Iso(end), RegistryValueKind.String);
            Log.Write("Windows Update pausado até " + end.ToLocalTime().ToString("dd/MM HH:mm"));
        }

        public static void Resume()
        {
            foreach (var k in Starts) Reg.Delete("HKLM", Key, k);
            foreach (var k in Ends) Reg.Delete("HKLM", Key, k);
            Log.Write("Windows Update retomado");
        }

        static readonly string[] Starts = { "PauseUpdatesStartTime", "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime" };
        static readonly string[] Ends = { "PauseUpdatesExpiryTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesEndTime" };
    }
}
