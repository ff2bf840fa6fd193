/*
 * Checks reachability by ICMP echo. PingTest sends one ping with a one-second timeout and turns
 * any failure or exception into false. PingTestList runs that check over a list of DeviceAlive
 * entries in parallel, writing each result into its own entry.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DeviceManager.Interface
{
    public class DeviceAlive
    {
        public string strIP;
        public bool bAlive;
        public int nIP4;
    }

    public class PingTester
    {
        public static bool PingTest(string strIP)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(strIP, 1000).Status == IPStatus.Success;
                }
            }
            catch (Exception) // no answer, or not an address
            {
                return false;
            }
        }

        /// <summary>Pings every address at once and fills bAlive.</summary>
        public void PingTestList(List<DeviceAlive> ips)
        {
            Parallel.ForEach(ips, ip => ip.bAlive = PingTest(ip.strIP));
        }
    }
}
