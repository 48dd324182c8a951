// Stand-in for the Windows Phone platform: Microsoft.Phone.Net.NetworkInformation (name resolution over .NET's DNS; the network is Wi-Fi).
using System;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None = 0,
        Unknown = 1,
        Ethernet = 6,
        Wireless80211 = 71,
        MobileBroadbandGsm = 145,
        MobileBroadbandCdma = 146
    }

    public enum NetworkInterfaceSubType
    {
        Unknown = 0,
        Cellular_GPRS = 1,
        Cellular_1XRTT = 2,
        Cellular_EVDO = 3,
        Cellular_EDGE = 4,
        Cellular_3G = 5,
        Cellular_HSPA = 6,
        Cellular_EVDV = 7,
        Desktop_PassThru = 8,
        WiFi = 9
    }

    public sealed class NetworkInterfaceInfo
    {
        internal NetworkInterfaceInfo(NetworkInterfaceType type, NetworkInterfaceSubType subtype)
        {
            this.InterfaceType = type;
            this.InterfaceSubtype = subtype;
            }

        public NetworkInterfaceType InterfaceType { get; private set; }

        public NetworkInterfaceSubType InterfaceSubtype { get; private set; }
    }

    public sealed class NameResolutionResult
    {
        internal NameResolutionResult(DnsEndPoint hostName, IPEndPoint[] endPoints, object context)
        {
            this.HostName = hostName;
            this.IPEndPoints = endPoints;
                this.NetworkInterface = new NetworkInterfaceInfo(NetworkInterfaceType.Wireless80211, NetworkInterfaceSubType.WiFi);
        }

        public DnsEndPoint HostName { get; private set; }

        public IPEndPoint[] IPEndPoints { get; private set; }

        public NetworkInterfaceInfo NetworkInterface { get; private set; }

        public System.Net.Sockets.SocketError NetworkErrorCode { get; internal set; }
    }

    public delegate void NameResolutionCallback(NameResolutionResult result);

    public static class DeviceNetworkInformation
    {
        // Resolves on a worker thread and calls back there (as on the phone).
        public static void ResolveHostNameAsync(DnsEndPoint endPoint, NameResolutionCallback callback, object context)
        {
            Task.Run(delegate
            {
                IPEndPoint[] eps;
                System.Net.Sockets.SocketError err = System.Net.Sockets.SocketError.Success;
                try
                {
                    IPAddress[] addrs = Dns.GetHostAddresses(endPoint.Host);
                    eps = Array.ConvertAll(addrs, a => new IPEndPoint(a, endPoint.Port));
                }
                catch (Exception)
                {
                    eps = new IPEndPoint[0];
                    err = System.Net.Sockets.SocketError.HostNotFound;
                }
                NameResolutionResult r = new NameResolutionResult(endPoint, eps, context);
                r.NetworkErrorCode = err;
                callback(r);
            });
        }
    }
}
