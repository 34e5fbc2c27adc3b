/*
 * Picks an IPv4 address for this machine from interfaces that are up and have a gateway, skipping
 * loopback. A DNS-eligible address assigned by DHCP is returned at once. Otherwise the first
 * DNS-eligible non-DHCP address wins, then the first non-eligible one, or an empty string if
 * nothing qualifies.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DatabaseHelper.Helper
{
    class Util
    {
        public static string GetLocalIPv4(NetworkInterfaceType _type)
        {
            UnicastIPAddressInformation mostSuitableIp = null;
            foreach(NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if(network.OperationalStatus == OperationalStatus.Up)
                {
                    var properties = network.GetIPProperties();
                    if(properties.GatewayAddresses.Count > 0)
                    {
                        foreach(UnicastIPAddressInformation address in properties.UnicastAddresses)
                        {
                            if(address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if(!IPAddress.IsLoopback(address.Address))
                                {
                                    if(!address.IsDnsEligible)
                                    {
                                        if (mostSuitableIp == null)
                                            mostSuitableIp = address;
                                        continue;
                                    }

                                    if(address.PrefixOrigin != PrefixOrigin.Dhcp)
                                    {
                                        // A DNS-eligible candidate replaces a non-eligible one but
                                        // not an earlier eligible one. For example, non-eligible
                                        // A, then static eligible B, then static eligible C leaves
                                        // B.
                                        if (mostSuitableIp == null || !mostSuitableIp.IsDnsEligible)
                                            mostSuitableIp = address;
                                    }
                                    else
                                    {
                                        return address.Address.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return mostSuitableIp != null ? mostSuitableIp.Address.ToString() : "";
        }
    }
}
