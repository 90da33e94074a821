/*
 * Holds plain data for game-server regions and route hops, with volatile fields for values shared
 * between threads and a loss percentage derived from the hop counters.
 */
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace Ixnero
{
    public class FnRegion
    {
        public string Id, Name, City;
        public string[] Hosts;
        /// <summary>
        /// Volatile, so a thread reading these fields sees the latest value written by another
        /// thread.
        /// </summary>
        public volatile int Ms;
        public volatile bool Testing;
        public string BestHost;
    }

    public class Hop
    {
        public int Ttl;
        public string Ip, Host;
        public int Sent, Lost;
        public int Avg = -1, Best = -1;
        public bool Final;
        /// <summary>
        /// Zero when nothing was sent, avoiding division by zero; 2 lost out of 20 gives 10.
        /// </summary>
        public double LossPct { get { return Sent == 0 ? 0 : Lost * 100.0 / Sent; } }
    }
}
