/*
 * Holds the result of a connection quality measurement: ping statistics, a level and verdict text,
 * and a loss percentage derived from the counters.
 */
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace Ixnero
{
    public class ConnQuality
    {
        public string Region, Host;
        public int Avg, Min, Max, Jitter, Sent, Lost, Level;
        public string Verdict, Tip;
        /// <summary>
        /// Returns 0 with no pings sent; 3 lost of 50 gives 6.
        /// </summary>
        public double LossPct { get { return Sent == 0 ? 0 : Lost * 100.0 / Sent; } }
    }
}
