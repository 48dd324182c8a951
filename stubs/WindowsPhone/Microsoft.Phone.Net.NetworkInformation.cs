// Stand-in for the Windows Phone platform: Microsoft.Phone.Net.NetworkInformation (name resolution over .NET's DNS; the network is Wi-Fi).
using System;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        Wireless80211 = 71
    }

    public enum NetworkInterfaceSubType
    {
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
        internal NameResolutionResult(IPEndPoint[] endPoints)
        {
            this.IPEndPoints = endPoints;
            this.NetworkInterface = new NetworkInterfaceInfo(NetworkInterfaceType.Wireless80211, NetworkInterfaceSubType.WiFi);
        }

        public IPEndPoint[] IPEndPoints { get; private set; }

        public NetworkInterfaceInfo NetworkInterface { get; private set; }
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
                try
                {
                    IPAddress[] addrs = Dns.GetHostAddresses(endPoint.Host);
                    eps = Array.ConvertAll(addrs, a => new IPEndPoint(a, endPoint.Port));
                }
                catch (Exception)
                {
                    eps = new IPEndPoint[0];
                }
                // The context argument is dropped here, and a failed lookup gives an empty array
                // with no error code; on the phone the result carries the context as AsyncState
                // and a NetworkErrorCode.
                callback(new NameResolutionResult(eps));
            });
        }
    }
}
